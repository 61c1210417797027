using System;
using System.IO;
using RenmeLix.LicenseServer;

namespace RenmeLix.LicenseServerController
{
	/// <summary>
	/// Checks the license file on this machine, the one the license server will serve, through
	/// CVLicenseFile.
	/// </summary>
	public class FixedLicenseClient
	{
		private string _sLicFile;
		private CVLicenseFile _LFile = null;
		private ValidationStatus _status;

		public FixedLicenseClient(string sLicFile)
		{
			_sLicFile = sLicFile;
			_status = new ValidationStatus((int)ecv_LicenseMask.None);
		}

		/// <summary>
		/// The status of the last GetLicense.
		/// </summary>
		public ICVLicenseStatus LicenseStatus
		{
			get { return _status; }
		}

		/// <summary>
		/// The ID of the license loaded by GetLicense, or 0.
		/// </summary>
		public int LicenseID
		{
			get { return _LFile == null ? 0 : _LFile.LicenseID; }
		}

		public bool GetLicense(ecv_LicenseMask mask)
		{
			_status = new ValidationStatus((int)mask, (int)LoadLicense());
			if (_status.IsValid)
			{
				bool bExpires = _LFile.EffectiveEndDate != DateTime.MinValue;
				_status.SetLicenseDetails(bExpires ? ecv_LicenseDuration.TimeLimited : ecv_LicenseDuration.FullNonExpiring,
					typeof(FixedLicenseClient).Assembly.GetName().Version.ToString(2),
					bExpires ? (_LFile.EffectiveEndDate - DateTime.Today).Days : 0, _LFile.LicenseCounter);
			}
			return _status.IsValid;
		}

		/// <summary>
		/// A tool needs a valid license that enables its module.
		/// </summary>
		public ICVLicenseStatus GetLicense(ICVServerTool tool)
		{
			ecv_LicenseResult result = LoadLicense();
			if (result == ecv_LicenseResult.PP_SUCCESS && !_LFile.IsModuleEnabled(((ecv_LicenseModule)tool.LicenseModule).ToString()))
			{
				result = ecv_LicenseResult.ERR_TOOL_NO_LICENSE;
			}
			_status = new ValidationStatus(tool.CLSID, (int)result);
			return _status;
		}

		public void ReleaseLicense(ecv_LicenseMask mask)
		{
			_LFile = null;
		}

		public void ReleaseLicense(Guid toolID)
		{
			_LFile = null;
		}

		private ecv_LicenseResult LoadLicense()
		{
			_LFile = new CVLicenseFile();
			if (!File.Exists(_sLicFile))
			{
				return ecv_LicenseResult.ERR_CANNOT_OPEN_FILE;
			}
			if (!_LFile.LoadFile(_sLicFile))
			{
				// The file is there, but has not been activated.
				return ecv_LicenseResult.ERR_MUST_ACTIVATE_LOCAL;
			}
			return _LFile.Validate() ? ecv_LicenseResult.PP_SUCCESS : ecv_LicenseResult.ERR_SOFT_EXPIRATION;
		}
	}
}
