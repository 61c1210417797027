/*
 * Describes the "LandFrag" tool to the license server. It has a fixed class GUID and a display
 * name, and it requires a license from the AdvancedTools module.
 */
namespace RenmeLix.LicenseServer
{
    public class LandFragServerTool : ICVServerTool
    {
        public const string ClassID = "CD1E4C0B-97A6-4E5A-8276-91AF745B3719";

        public System.Guid CLSID
        {
            get
            {
                // The string constant is parsed on every read, so each call returns a new but
                // equal Guid.
                return new System.Guid(ClassID);
            }
        }

        public string Name
        {
            get
            {
                return "LandFrag";
            }
        }

        public bool RequiresLicense
        {
            get
            {
                return true;
            }
        }

        public int LicenseModule
        {
            get
            {
                return (int)ecv_LicenseModule.AdvancedTools;
            }
        }

        public bool VerifySecretNumber(long iSecret)
        {
            return true;
        }
    }
}
