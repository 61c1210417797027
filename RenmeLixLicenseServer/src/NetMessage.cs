namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// A message sent over the network: its type (an ecv_LicenseMessage) and its bytes.
    /// </summary>
    public class NetMessage
    {
        private int _iMessageType;
        private byte[] _MessageData;

        public NetMessage(int messageType)
            : this(messageType, new byte[0])
        {
        }

        public NetMessage(int messageType, byte[] messageData)
        {
            _iMessageType = messageType;
            _MessageData = messageData;
        }

        public int MessageType
        {
            get
            {
                return _iMessageType;
            }
        }

        public virtual byte[] MessageData
        {
            get
            {
                return _MessageData;
            }
        }
    }
}
