namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Event data for a message received from, or sent to, a client
    /// </summary>
    public class CVMessageReceivedEventArgs : CVClientEventArgs
    {
        private NetMessage _Message;

        public CVMessageReceivedEventArgs(ICVTCPClient client, NetMessage message)
            : base(client)
        {
            _Message = message;
        }

        public NetMessage Message
        {
            get
            {
                return _Message;
            }
        }
    }
}
