/*
 * Maps a license result code to a short text that a person can read. The int is cast to
 * ecv_LicenseResult and matched against a fixed list of cases, and an int that matches no case
 * gets a generic text that includes the number.
 */
namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Short texts for the license results
    /// </summary>
    public static class CVLicenseCodes
    {
        /// <summary>
        /// A short text for an ecv_LicenseResult; a code with no text gives one that starts with
        /// "Unknown".
        /// </summary>
        public static string GetFriendlyMessage(int code)
        {
            // Any int can be cast to the enum, even one that is not defined in it. Such a value
            // matches no case and falls to the default.
            switch ((ecv_LicenseResult)code)
            {
                // Only these first two cases describe the license's general outcome; each ERR_
                // case names one specific cause.
                case ecv_LicenseResult.PP_SUCCESS: return "The license is valid.";
                case ecv_LicenseResult.PP_FAILURE: return "The license is not valid.";
                case ecv_LicenseResult.ERR_CANNOT_WRITE_FILE: return "The license file could not be written.";
                case ecv_LicenseResult.ERR_CANNOT_OPEN_FILE: return "The license file could not be opened.";
                case ecv_LicenseResult.ERR_CANNOT_CREATE_FILE: return "The license file could not be created.";
                case ecv_LicenseResult.ERR_SOFT_EXPIRATION: return "The license has expired.";
                case ecv_LicenseResult.ERR_WRONG_LF_VERSION: return "The license file is of the wrong version.";
                case ecv_LicenseResult.ERR_CORRUPT_LICENSE_FILE: return "The license file is corrupt.";
                case ecv_LicenseResult.ERR_DEMO_HAS_EXPIRED: return "The trial has expired.";
                // This text is for locally held software keys. ERR_NO_LICENSES_AVAILABLE below
                // covers seats that are all checked out on the server.
                case ecv_LicenseResult.ERR_NO_MORE_SOFTWARE_KEYS_AVAILABLE: return "No more licenses are available.";
                case ecv_LicenseResult.ERR_MISSING_REGKEY: return "The registry key is missing.";
                case ecv_LicenseResult.ERR_DIRECTORY_MISSING: return "The license directory is missing.";
                case ecv_LicenseResult.ERR_MUST_ACTIVATE_LOCAL: return "The license must be activated.";
                case ecv_LicenseResult.ERR_FILE_HAS_BEEN_MOVED: return "The license file has been moved.";
                case ecv_LicenseResult.ERR_SINGLE_USER_LICENSE_FULL: return "The single user license is in use.";
                case ecv_LicenseResult.ERR_USB_KEY_NOT_FOUND: return "The USB key was not found.";
                case ecv_LicenseResult.ERR_INCORRECT_USB_KEY: return "The USB key is not the right one.";
                case ecv_LicenseResult.ERR_LICENSE_SERVER_NOT_FOUND: return "The license server was not found.";
                case ecv_LicenseResult.ERR_LICENSE_SERVER_REFUSED_CONNECTION: return "The license server refused the connection.";
                case ecv_LicenseResult.ERR_NO_LICENSES_AVAILABLE: return "All licenses are checked out.";
                case ecv_LicenseResult.ERR_LICENSE_SERVER_INTERNAL_ERROR: return "The license server had an internal error.";
                case ecv_LicenseResult.ERR_LICENSE_SERVER_INVALID_LICENSE: return "The license server has no valid license.";
                case ecv_LicenseResult.ERR_TOOL_NO_LICENSE: return "No valid license for the tool was found.";
                // The text speaks of the server's version, although the enum member is named for
                // the assembly version.
                case ecv_LicenseResult.ERR_WRONG_ASSEMBLY_VERSION: return "The license server's version does not match.";
                case ecv_LicenseResult.ERR_TRIAL_LICENSE: return "A trial license is in use.";
                case ecv_LicenseResult.ERR_LICENSE_SERVER_WRONG_PRODUCT: return "The license server's license does not include the product.";
                case ecv_LicenseResult.ERR_USER_STDOUT_ONLY: return "The license result is for the user only.";
                // A code of -1 that matches no case gives "Unknown license result -1.".
                default: return "Unknown license result " + code + ".";
            }
        }
    }
}
