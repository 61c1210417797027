using System;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Event data for a license that was requested, granted, denied or released
    /// </summary>
    public class CVLicenseEventArgs : CVClientEventArgs
    {
        private ICVLicense _License;
        private Guid _ToolID;

        /// <summary>
        /// A product license; ToolID stays Guid.Empty.
        /// </summary>
        public CVLicenseEventArgs(ICVLicense license, ICVTCPClient client)
            : this(license, client, Guid.Empty)
        {
        }

        public CVLicenseEventArgs(ICVLicense license, ICVTCPClient client, Guid toolID)
            : base(client)
        {
            _License = license;
            _ToolID = toolID;
        }

        public ICVLicense License
        {
            get
            {
                return _License;
            }
        }

        public Guid ToolID
        {
            get
            {
                return _ToolID;
            }
        }
    }
}
