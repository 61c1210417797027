/*
 * Describes the 360 Indicators tool to the server: a fixed GUID and display name, a flag saying it
 * needs a license, and AdvancedTools as its license module.
 */
namespace RenmeLix.LicenseServer
{
    public class Indicators360ServerTool : ICVServerTool
    {
        public const string ClassID = "A9872368-7D56-4BFA-896D-B5AF943A9E5E";

        public System.Guid CLSID
        {
            get
            {
                return new System.Guid(ClassID);
            }
        }

        public string Name
        {
            get
            {
                return "360 Indicators Tool";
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
                // Returns the same module code as PublisherServerTool.
                return (int)ecv_LicenseModule.AdvancedTools;
            }
        }

        public bool VerifySecretNumber(long iSecret)
        {
            // Ignores iSecret and accepts every value.
            return true;
        }
    }
}
