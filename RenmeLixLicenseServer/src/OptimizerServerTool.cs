/*
 * A license-server tool with a fixed identity: the name Optimizer, a GUID parsed from ClassID, and
 * a license that must enable the AdvancedTools module.
 */
namespace RenmeLix.LicenseServer
{
    public class OptimizerServerTool : ICVServerTool
    {
        public const string ClassID = "6ED564CC-8F5F-4509-83BC-0A473A923F37";

        public System.Guid CLSID
        {
            get
            {
                // A new Guid is parsed from the ClassID string on each read, so every read returns
                // an equal value.
                return new System.Guid(ClassID);
            }
        }

        public string Name
        {
            get
            {
                return "Optimizer";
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
                // The enum is returned as an int; FixedLicenseClient casts it back and checks that
                // the license file enables a module with that enum member's name.
                return (int)ecv_LicenseModule.AdvancedTools;
            }
        }

        public bool VerifySecretNumber(long iSecret)
        {
            return true;
        }
    }
}
