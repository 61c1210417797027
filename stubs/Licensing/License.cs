// Stand-in for the licensing library com.softwarekey.Client.Licensing, which no registry serves.
// It is a licence check, and no key for it exists here: LoadFile refuses every file it is given,
// so every license built on it stays unloaded and its counters stay 0.
using System;
using System.Collections.Generic;
using System.IO;

namespace com.softwarekey.Client.Licensing
{
    /// <summary>
    /// The last error of a license or semaphore; ErrorNumber 0 means none.
    /// </summary>
    public class LicenseError
    {
        /// <summary>The file could not be opened (the value the project's ecv_LicenseResult gives it).</summary>
        public const int FileNotFound = 7;
        /// <summary>The file could not be verified.</summary>
        public const int FileNotVerified = 33;
        /// <summary>No seat of the semaphore is free.</summary>
        public const int NoSeatAvailable = 9211;

        public LicenseError(int errorNumber, string errorString, Exception errorException)
        {
            ErrorNumber = errorNumber;
            ErrorString = errorString;
            ErrorException = errorException;
        }

        public int ErrorNumber { get; private set; }

        public string ErrorString { get; private set; }

        public Exception ErrorException { get; private set; }

        public override string ToString()
        {
            return ErrorNumber + ": " + ErrorString;
        }
    }

    /// <summary>
    /// A license read from a license file.
    /// </summary>
    public class License
    {
        public License()
        {
            LastError = new LicenseError(0, "", null);
            Modules = new List<string>();
        }

        public LicenseError LastError { get; protected set; }

        public int LicenseID { get; protected set; }

        /// <summary>Seats the license grants.</summary>
        public int LicenseCounter { get; protected set; }

        /// <summary>DateTime.MinValue when the license does not expire.</summary>
        public DateTime EffectiveEndDate { get; protected set; }

        /// <summary>Names of the modules the license enables.</summary>
        public List<string> Modules { get; private set; }

        /// <summary>
        /// Loads and verifies a license file. No file can be verified here, so it always fails,
        /// telling a missing file apart from one it cannot verify.
        /// </summary>
        public virtual bool LoadFile(string path)
        {
            if (!File.Exists(path))
            {
                LastError = new LicenseError(LicenseError.FileNotFound, "The license file '" + path + "' does not exist.",
                    new FileNotFoundException("License file not found", path));
            }
            else
            {
                LastError = new LicenseError(LicenseError.FileNotVerified, "The license file '" + path + "' could not be verified.", null);
            }
            return false;
        }
    }
}
