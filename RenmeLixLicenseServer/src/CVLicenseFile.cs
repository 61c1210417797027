using System;
using com.softwarekey.Client.Licensing;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// The customer's license file, read through the licensing library.
    /// </summary>
    public class CVLicenseFile : License
    {
        private string _sLicenseFileName = null;
        private bool _bLoaded = false;

        /// <summary>
        /// The path last given to LoadFile, kept even when loading failed.
        /// </summary>
        public string LicenseFileName
        {
            get
            {
                return _sLicenseFileName;
            }
        }

        public override bool LoadFile(string path)
        {
            _sLicenseFileName = path;
            _bLoaded = base.LoadFile(path);
            return _bLoaded;
        }

        /// <summary>
        /// A loaded license is valid until its end date, if it has one.
        /// </summary>
        public bool Validate()
        {
            return _bLoaded && (EffectiveEndDate == DateTime.MinValue || EffectiveEndDate >= DateTime.Today);
        }

        public bool IsModuleEnabled(string moduleName)
        {
            return Modules.Exists(m => String.Compare(m, moduleName, true) == 0);
        }
    }
}
