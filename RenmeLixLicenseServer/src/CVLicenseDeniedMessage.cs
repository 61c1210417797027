/*
 * Builds and reads a LicenseDenied message. The denial reason is stored by its enum name in the
 * base class's named values under "Reason".
 */
using System;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// A LicenseDenied message with the reason for the denial, carried as the value "Reason".
    /// </summary>
    public class CVLicenseDeniedMessage : CVLicenseInfoMessage
    {
        public CVLicenseDeniedMessage(NetMessage message)
            : base(message)
        {
        }

        public CVLicenseDeniedMessage(string computerName, string userName, int productCode, ecv_LicenseDeniedReason reason)
            : base(ecv_LicenseMessage.LicenseDenied, computerName, userName, productCode)
        {
            // The name is stored rather than the number, so the Reason getter depends on the enum
            // names staying the same.
            SetValue("Reason", reason.ToString());
        }

        public CVLicenseDeniedMessage(string computerName, string userName, Guid toolID, ecv_LicenseDeniedReason reason)
            : base(ecv_LicenseMessage.LicenseDenied, computerName, userName, toolID)
        {
            SetValue("Reason", reason.ToString());
        }

        public ecv_LicenseDeniedReason Reason
        {
            get
            {
                // Enum.Parse throws when "Reason" was never set, because GetValue then returns
                // null, or when the stored name is not a member of the enum.
                return (ecv_LicenseDeniedReason)Enum.Parse(typeof(ecv_LicenseDeniedReason), GetValue("Reason"));
            }
        }
    }
}
