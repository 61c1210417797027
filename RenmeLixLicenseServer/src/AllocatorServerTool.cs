/*
 * Describes the "Allocator" tool to the license server. It has a fixed class GUID and a display
 * name, and it requires a license from the AdvancedTools module.
 */
namespace RenmeLix.LicenseServer
{
    public class AllocatorServerTool : ICVServerTool
    {
        public const string ClassID = "B0C2E76A-3629-4BBE-B41D-57AD3EC9FF13";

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
                return "Allocator";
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
