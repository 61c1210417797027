using System;
using System.Collections.Generic;
using System.IO;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// A license message: who asks (computer and user), for what (a product code, or a tool's GUID
    /// with the product code ecvTOOL) and any named values, all carried in MessageData.
    /// </summary>
    /// <remarks>
    /// MessageData holds the computer name, the user name, the product code, the tool ID and the
    /// count of values followed by each name and value, as written by a BinaryWriter.
    /// </remarks>
    public class CVLicenseInfoMessage : NetMessage
    {
        private string _sComputerName;
        private string _sUserName;
        private int _iProductCode;
        private Guid _ToolID = Guid.Empty;
        private Dictionary<string, string> _Values = new Dictionary<string, string>();

        /// <summary>
        /// Reads a license message back from a received message.
        /// </summary>
        public CVLicenseInfoMessage(NetMessage message)
            : base(message.MessageType)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(message.MessageData)))
            {
                _sComputerName = reader.ReadString();
                _sUserName = reader.ReadString();
                _iProductCode = reader.ReadInt32();
                _ToolID = new Guid(reader.ReadBytes(16));
                for (int i = reader.ReadInt32(); i > 0; i--)
                {
                    string sName = reader.ReadString();
                    _Values[sName] = reader.ReadString();
                }
            }
        }

        public CVLicenseInfoMessage(ecv_LicenseMessage messageType, string computerName, string userName, int productCode)
            : base((int)messageType)
        {
            _sComputerName = computerName;
            _sUserName = userName;
            _iProductCode = productCode;
        }

        public CVLicenseInfoMessage(ecv_LicenseMessage messageType, string computerName, string userName, Guid toolID)
            : this(messageType, computerName, userName, (int)ecv_LicenseModule.ecvTOOL)
        {
            _ToolID = toolID;
        }

        public string ComputerName
        {
            get
            {
                return _sComputerName;
            }
        }

        public string UserName
        {
            get
            {
                return _sUserName;
            }
        }

        public int ProductCode
        {
            get
            {
                return _iProductCode;
            }
        }

        public Guid ToolID
        {
            get
            {
                return _ToolID;
            }
        }

        /// <summary>
        /// The named value, or null when it was never set.
        /// </summary>
        public string GetValue(string name)
        {
            string sValue = null;
            _Values.TryGetValue(name, out sValue);
            return sValue;
        }

        public void SetValue(string name, string value)
        {
            _Values[name] = value;
        }

        public override byte[] MessageData
        {
            get
            {
                MemoryStream stream = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(_sComputerName ?? "");
                    writer.Write(_sUserName ?? "");
                    writer.Write(_iProductCode);
                    writer.Write(_ToolID.ToByteArray());
                    writer.Write(_Values.Count);
                    foreach (KeyValuePair<string, string> value in _Values)
                    {
                        writer.Write(value.Key);
                        writer.Write(value.Value ?? "");
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
