using System;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Event data for a change in the seats left on a license file
    /// </summary>
    public class CVLicenseFileEventArgs : EventArgs
    {
        private string _sLicenseFileName;
        private int _iLicensesLeft;

        public CVLicenseFileEventArgs(string licenseFileName, int licensesLeft)
        {
            _sLicenseFileName = licenseFileName;
            _iLicensesLeft = licensesLeft;
        }

        public string LicenseFileName
        {
            get
            {
                return _sLicenseFileName;
            }
        }

        public int LicensesLeft
        {
            get
            {
                return _iLicensesLeft;
            }
        }
    }
}
