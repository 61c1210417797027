using System;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Exception that is thrown when an error occurs while operating on a CVLicense.
    /// </summary>
    public class CVLicenseException : Exception
    {
        public CVLicenseException() { }
        public CVLicenseException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying failure as InnerException so the cause and its stack trace stay
        /// with the license error.
        /// </summary>
        public CVLicenseException(string message, Exception innerException) : base(message, innerException) { }
    }
}
