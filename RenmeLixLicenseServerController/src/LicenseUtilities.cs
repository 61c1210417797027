/*
 * Converts clock times to and from a packed hhmm integer, loads license texts from an embedded
 * string resource, and turns a numeric license result into a status object. The ValidationStatus
 * constructors record a product code or tool ID and, unless the result is -1, call SetResult.
 * SetResult maps each known result to a validity flag, a title and a message taken from the
 * resource, then reconciles that message with the text from CVLicenseCodes.GetFriendlyMessage.
 * SetLicenseDetails may be called afterwards to add a seat count and an expiration sentence.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Win32;
using RenmeLix.LicenseServer;
using TaskService = TaskScheduler.TaskScheduler; // need to alias this to disambiguate name from namespace.

namespace RenmeLix.LicenseServerController
{
	public class Utility
	{
	
		/// <summary>
		/// Splits a packed hhmm value: the quotient by 100 goes to hours and the remainder to
		/// minutes, so 1745 gives 17 and 45.
		/// </summary>
		public static void ParseTime_From24HourValue(int timeVal, ref int hours, ref int minutes)
		{
			hours = Math.DivRem(timeVal, 100, out minutes);
		}

		/// <summary>
		/// Packs a time as hour * 100 + minute, so 17:45 gives 1745 and 00:05 gives 5; seconds are
		/// dropped and the result ranges from 0 to 2359.
		/// </summary>
		public static int TimeTo24HourValue(DateTime timeVal)
		{
			int hourVal = timeVal.Hour * 100;
			int minutesVal = timeVal.Minute;

			return ( hourVal + minutesVal );
		}

	}

	/// <summary>
	/// The license texts, from the string resource LicenseStrings.
	/// </summary>
	public class LicenseUtilities
	{
		/// <summary>
		/// The base name must match the embedded LicenseStrings resource in this assembly;
		/// GetString(key) looks a key up for the current UI culture.
		/// </summary>
		private static ResourceManager _resources = new ResourceManager("RenmeLix.LicenseServerController.LicenseStrings", typeof(LicenseUtilities).Assembly);

		/// <summary>
		/// The text of a key. A missing key throws when bRequired is set, else gives an empty text.
		/// </summary>
		public static string LoadString(string key, bool bRequired)
		{
			string sText = _resources.GetString(key);
			if (sText == null && bRequired)
				throw new MissingManifestResourceException("No license text '" + key + "'.");
			return sText ?? "";
		}

		/// <summary>
		/// The text of a key with its {0}, {1}, ... filled from args.
		/// </summary>
		public static string CreateString(string key, string[] args)
		{
			// A missing key gives an empty format, so the result is empty whatever args holds; a
			// placeholder index at or beyond args.Length throws FormatException.
			return String.Format(LoadString(key, false), args);
		}
	}

	/// <summary>
	/// Read-only view of a license check result, implemented by ValidationStatus.
	/// </summary>
	public interface ICVLicenseStatus
	{
		bool IsValid { get; }
		string Message { get; }
		string UserMessage { get; }
		string UserReason { get; }
		string Title { get; }
		bool CallSupport { get; }
		ecv_LicenseResult ResultCode { get; }
		Guid ToolID { get; }
		int ProductCode { get; }
		int NumberOfSeats { get; }
		string ExpirationInformation { get; }
	}

	/// <summary>
	/// Holds one license check result; text fields stay at their initial values until SetResult
	/// runs.
	/// </summary>
	public class ValidationStatus : ICVLicenseStatus
	{
		protected bool		_valid;
		/// <summary>
		/// -1 means no result has been set; in that state _valid is false and _title and
		/// _enabledMsg are null.
		/// </summary>
		protected int		_result;
		protected int		_ProductCode;
		protected Guid		_ToolID;
		protected string	_title;
		protected string	_enabledMsg;
		protected string	_defaultMessage;

		protected string	_cvMessage = "";
		/// <summary>
		/// Only ERR_SOFT_EXPIRATION and ERR_NO_MORE_SOFTWARE_KEYS_AVAILABLE clear this.
		/// </summary>
		protected bool		_callSupport = true;

		private int			_numSeats;
		private string		_expirationMsg;
		private int			_daysRemaining;

		public ValidationStatus(int ProductCode, Guid ToolID, int Result)
		{
			// -1 seats until SetLicenseDetails supplies a count.
			_numSeats = -1;
			_expirationMsg = "";
			
			_ProductCode = ProductCode;
			_ToolID = ToolID;

			// -1 is the "no result" marker, so SetResult and its resource lookups are skipped.
			if (Result != -1)
			{
				SetResult(Result);
			} 
			else
			{
				// not initialized
				_result = -1;
			}
		}

		public ValidationStatus(int ProductCode) : this(ProductCode, -1)
		{
		}

		/// <summary>
		/// _ToolID is not assigned here and keeps Guid.Empty.
		/// </summary>
		public ValidationStatus(int ProductCode, int Result)
		{
			_numSeats = -1;
			_expirationMsg = "";

			_ProductCode = ProductCode;

			if (Result != -1)
			{
				SetResult(Result);
			} 
			else
			{
				// not initialized
				_result = -1;
			}
		}

		/// <summary>
		/// The caller's message replaces SetResult's text only for results 0, 1, 2 or above 200,
		/// and only when it is non-empty; for example, 150 with "x" keeps the resource text, while
		/// 250 with "x" gives Message "x".
		/// </summary>
		public ValidationStatus(int ProductCode, int Result, string message) : this(ProductCode, Result)
		{
			// This Constructor will override the error message codes
			if (Result <= 200 && Result != 0 && Result != 1 && Result != 2)
				return;

			if (!String.IsNullOrEmpty(message))
				_cvMessage = message;
		}

		public ValidationStatus(Guid ToolID) : this(ToolID, -1)
		{
		}

		/// <summary>
		/// _ProductCode -1 marks a status that belongs to a tool rather than a product.
		/// </summary>
		public ValidationStatus(Guid ToolID, int Result) 
		{
			_numSeats = -1;
			_expirationMsg = "";

			_ToolID = ToolID;
			_ProductCode = -1;

			if (Result != -1)
			{
				SetResult(Result);
			} 
			else
			{
				// not initialized
				_result = -1;
			}
		}

		/// <summary>
		/// Builds the expiration sentence, for example TimeLimited with 3 days gives "Your license
		/// expires in 3 days.", Subscription with -1 gives "Your technical support expired 1 day
		/// ago.", and 0 gives "expired today".
		/// </summary>
		public void SetLicenseDetails(ecv_LicenseDuration licenseDuration, string productVersion, int daysRemaining, int numSeats)
		{
			_daysRemaining = daysRemaining;
			_numSeats = numSeats;
			_expirationMsg = "";

			bool bIsExpired = false;

			// A non-expiring license ignores daysRemaining and reports only the version.
			if (licenseDuration == ecv_LicenseDuration.FullNonExpiring)
			{
				_expirationMsg = "Your license is valid for version " + productVersion + ".";
				return;
			}

			string msg = "";
			bIsExpired = false;

			if (daysRemaining == 0)
			{
				msg = "today";
				bIsExpired = true;
			}
			else if (daysRemaining > 0)
			{
				msg = daysRemaining.ToString() + " day";
				if (daysRemaining > 1)
					msg += "s";
			}
			else
			{
				// A negative count is shown as its absolute value; the string compare with "1"
				// picks the singular.
				msg = System.Math.Abs(daysRemaining).ToString();
				if (msg == "1")
					msg += " day ago";
				else
					msg += " days ago";

				bIsExpired = true;
			}

			if (bIsExpired)
			{
				// {0} is filled with the kind of term by the string.Format calls below.
				msg = "Your {0} expired " + msg + ".";
			}
			else
			{
				msg = "Your {0} expires in " + msg + ".";
			}

			// Other durations store days and seats but leave _expirationMsg empty.
			if (licenseDuration == ecv_LicenseDuration.TimeLimited)
			{
				_expirationMsg = string.Format(msg, "license");

			}
			else if (licenseDuration == ecv_LicenseDuration.Subscription)
			{
				_expirationMsg = string.Format(msg, "technical support");
			}

		}
		
		
		/// <summary>
		/// Stores the code and sets validity, title and message; the friendly-text reconciliation
		/// at the end must run after the switch, because it reads the _cvMessage the switch chose.
		/// </summary>
		private void SetResult(int result)
		{
			_result = result;

			// Every code starts with the not-enabled text; only success and trial clear it, so
			// UserMessage for all other codes begins with it.
			_enabledMsg = GetResource("err_lic_extension_not_enabled");

			switch (_result)
			{
				case (int) ecv_LicenseResult.ERR_CANNOT_CREATE_FILE:
					_cvMessage = GetResource("err_lic_directory_readonly");
					break;
				case (int) ecv_LicenseResult.ERR_MISSING_REGKEY:
					_cvMessage = GetResource("err_lic_directory_not_found");
					break;
				case (int) ecv_LicenseResult.PP_SUCCESS:
					_valid = true;
					_enabledMsg = "";
					break;
				case (int) ecv_LicenseResult.ERR_TRIAL_LICENSE:
					_valid = true; // trial is a valid status, so return that it's valid.
					_enabledMsg = ""; 

					_title = LicenseUtilities.LoadString("str_lic_trial_warning_title", false); 
					// The trial message's first placeholder is filled with the literal "-2".
					_cvMessage = LicenseUtilities.CreateString("str_lic_trial_warning", new string[] { "-2" });
					break;
				case (int) ecv_LicenseResult.ERR_CANNOT_OPEN_FILE:
					_title = GetResource("err_lic_file_missing_title");
					_cvMessage = GetResource("err_lic_file_missing_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_DIRECTORY_MISSING:
					_title = GetResource("err_lic_directory_missing_title");
					_cvMessage = GetResource("err_lic_directory_missing_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_FILE_HAS_BEEN_MOVED:
					_title = GetResource("err_lic_file_missing_title");
					_cvMessage = GetResource("err_lic_file_moved_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_SINGLE_USER_LICENSE_FULL:
					_title = GetResource("err_lic_no_seat_available_title");
					_cvMessage = GetResource("err_lic_no_seat_available_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_USB_KEY_NOT_FOUND:
					_title = GetResource("err_lic_usb_key_title");
					_cvMessage = GetResource("err_lic_no_usb_key_found_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_INCORRECT_USB_KEY:
					_title = GetResource("err_lic_usb_key_title");
					_cvMessage = GetResource("err_lic_incorrect_usb_key_found_message");	
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_LICENSE_SERVER_NOT_FOUND:
					_title = GetResource("err_lic_server_title");
					_cvMessage = GetResource("err_lic_server_not_found");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_LICENSE_SERVER_REFUSED_CONNECTION:
					_title = GetResource("err_lic_server_title");
					_cvMessage = GetResource("err_lic_server_refused");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_NO_LICENSES_AVAILABLE:
					_title = GetResource("err_lic_no_seats_available_title");
					_cvMessage = GetResource("err_lic_no_seats_available_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_LICENSE_SERVER_INTERNAL_ERROR:
					_title = GetResource("err_server_title");
					_cvMessage = GetResource("err_lic_server_internal");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_LICENSE_SERVER_INVALID_LICENSE:
					_title = GetResource("err_server_title");
					_cvMessage = GetResource("err_lic_server_invalid_license");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_TOOL_NO_LICENSE:
					_title = GetResource("err_too_title");
					_cvMessage = GetResource("err_tool_no_license");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_LICENSE_SERVER_WRONG_PRODUCT:
					_title = GetResource("err_lic_server_invalid_license");
					_cvMessage = GetResource("err_lic_file_invalid_product");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_WRONG_ASSEMBLY_VERSION:
					_title = GetResource("err_lic_server_wrong_version_title");
					_cvMessage = GetResource("err_lic_server_wrong_version");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_WRONG_LF_VERSION:
					_title = GetResource("err_lic_invalid_version_title");
					_cvMessage = GetResource("err_lic_invalid_version");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_DEMO_HAS_EXPIRED:
					_title = LicenseUtilities.LoadString("str_lic_trial_warning_title", false); 
					_cvMessage = LicenseUtilities.LoadString("err_lic_trial_expiration", false);
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_CANNOT_WRITE_FILE:
					_title = GetResource("err_lic_file_cannot_write_title");
					_cvMessage = GetResource("err_lic_file_cannot_write_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.PP_FAILURE:
					_title = GetResource("err_lic_file_invalid_title");
					_cvMessage = GetResource("err_lic_file_invalid_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_CORRUPT_LICENSE_FILE:
					_title = GetResource("err_lic_file_invalid_title");
					_cvMessage = GetResource("err_lic_file_invalid_message");
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_SOFT_EXPIRATION:
					_title = GetResource("err_lic_expiration_title");
					_cvMessage = GetResource("err_lic_expiration_message");
					_callSupport = false;
					_valid = false;
					break;
				case (int) ecv_LicenseResult.ERR_NO_MORE_SOFTWARE_KEYS_AVAILABLE:
					_title = GetResource("err_lic_no_seats_available_title");
					_cvMessage = GetResource("err_lic_no_seats_available_message");
					_callSupport = false;
					_valid = false;
					break;
				// Unlisted codes, and also ERR_CANNOT_CREATE_FILE and ERR_MISSING_REGKEY, leave
				// _title null; here _cvMessage stays "" until the reconciliation below.
				default:
					_valid = false;
					break;
			}

			// set the default message
			_defaultMessage = CVLicenseCodes.GetFriendlyMessage(_result);
			// If the friendly text is empty or starts with "unknown" in any case, the default
			// takes the resource message; otherwise an empty resource message takes the friendly
			// text, so an unlisted code with friendly text "Timeout" ends with Message "Timeout".
			if (String.IsNullOrEmpty(_defaultMessage) || _defaultMessage.ToLower().StartsWith("unknown"))
				_defaultMessage = _cvMessage;
			else if (String.IsNullOrEmpty(_cvMessage))
				_cvMessage = _defaultMessage;
		}

		/// <summary>
		/// Missing keys give "" rather than throwing.
		/// </summary>
		public string GetResource(string resourceKey)
		{
			return LicenseUtilities.LoadString(resourceKey, false);
		}

		public string Message { get { return _cvMessage; }}
		public string Title { get {return _title;}}
		public string EnabledMessage { get{return _enabledMsg;}}
		public string UserMessage 
		{
			get
			{
				// On success EnabledMessage is "", so the result starts with a newline; with no
				// result set it is null, which concatenation treats as empty.
				return this.EnabledMessage + Environment.NewLine + this.Message;
			}
		}
		public string UserReason
		{
			get
			{
				string usrReason = this.Message;
				// Only an exactly empty Message falls back; a null Message, as when no result was
				// set, is returned as null.
				if (usrReason == "")
					usrReason = _defaultMessage;
				return usrReason;
			}
		}
		/// <summary>
		/// Gives (ecv_LicenseResult)-1 when no result was set, which may match no named member.
		/// </summary>
		public ecv_LicenseResult ResultCode {get{return (ecv_LicenseResult) _result;}}
		public bool IsValid { get { return _valid; }}
		public bool CallSupport{ get { return _callSupport; }}
		public int ProductCode { get { return _ProductCode; }}
		public Guid ToolID { get { return _ToolID; } }
		public int NumberOfSeats {get{ return _numSeats; }}
		public string ExpirationInformation {get {return _expirationMsg; }}
	}
}
