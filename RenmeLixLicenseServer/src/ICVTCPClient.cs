/*
 * Declares a TCP connection to one peer, with local and remote end-point details, sending of text,
 * raw bytes or NetMessage objects, polling through Available and Receive, and separate keys for
 * encrypting outgoing and decrypting incoming data.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace RenmeLix.LicenseServer
{
    [GuidAttribute("0e85fd07-f6f7-48e2-a32b-80909ed8a94d")]
    public interface ICVTCPClient
    {
        bool CheckConnection();

        void Disconnect();

        bool IsValid { get; }

        string RemoteHostName
        {
            get;
        }

        IPAddress RemoteAddress
        {
            get;
        }

        int RemotePort
        {
            get;
        }

        IPEndPoint RemoteEndPoint
        {
            get;
        }

        // Local end point information
        string LocalHostName
        {
            get;
        }

        IPAddress LocalAddress
        {
            get;
        }

        int LocalPort
        {
            get;
        }

        IPEndPoint LocalEndPoint
        {
            get;
        }

        // Methods
        void Send(string Text);

        void Send(byte[] Data);

        void Send(NetMessage Message);

        int Available
        {
            get;
        }

        byte[] Receive();

        int Receive(byte[] Buffer, int Size);

        NetMessage ReceiveMessage();

        /// <summary>
        /// The encryption and decryption keys are set by separate calls, so each direction can use
        /// its own key.
        /// </summary>
        void SetEncKey(byte[] key);

        void SetDecKey(byte[] key);
    }
}
