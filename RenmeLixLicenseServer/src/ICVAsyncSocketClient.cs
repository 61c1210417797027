/*
 * Extends the TCP client contract with event-driven receiving and sending, a native handle, and
 * ping state kept in LastPing and WaitingForPingback; implementers must also be disposable.
 */
using System;

namespace RenmeLix.LicenseServer
{
    public interface ICVAsyncSocketClient : ICVTCPClient, IDisposable
    {
        event MessageReceivedEventHandler MessageReceived;

        event MessageSentEventHandler MessageSent;

        event ClientDisconnectedEventHandler Disconnected;

        // Methods
        void BeginReceiveMessages();

        void SendMessage(RenmeLix.LicenseServer.NetMessage message);

        System.IntPtr Handle
        {
            get;
        }

        System.DateTime LastPing { get; set; }

        bool WaitingForPingback { get; set; }
    }
}
