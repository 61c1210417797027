using System;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Event data for a client that connected or disconnected
    /// </summary>
    public class CVClientEventArgs : EventArgs
    {
        private ICVTCPClient _Client;

        public CVClientEventArgs(ICVTCPClient client)
        {
            _Client = client;
        }

        public ICVTCPClient Client
        {
            get
            {
                return _Client;
            }
        }
    }
}
