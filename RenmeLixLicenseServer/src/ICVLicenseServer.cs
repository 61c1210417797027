/*
 * Declares the server contract: StartListen opens a port, StopListen and Shutdown end service, and
 * events report client connections and disconnections, received messages, license requests,
 * grants, denials and releases, license file changes and errors.
 */
using System.Runtime.InteropServices;

namespace RenmeLix.LicenseServer
{
    [GuidAttribute("fbc6ee2a-5df4-48a4-95cc-bf3eeedd74da")]
    public interface ICVLicenseServer
    {
        // Events

        event ClientConnectedEventHandler ClientConnected;

        event ClientDisconnectedEventHandler ClientDisconnected;

        event MessageReceivedEventHandler MessageReceived;

        event LicenseGrantedEventHandler LicenseGranted;

        event LicenseDeniedEventHandler LicenseDenied;

        event LicenseReleasedEventHandler LicenseReleased;

        event LicenseFileChangedEventHandler LicenseFileChanged;

        event LicenseRequestedEventHandler LicenseRequested;

        event ServerErrorEventHandler ServerError;

        // Methods
        void StartListen(int Port);

        void StopListen();

        void Shutdown();
    }
}
