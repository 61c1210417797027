/*
 * Describes the Analysis Publisher tool: a fixed GUID and name, a required license from the
 * AdvancedTools module, and a secret-number check that, unlike the other tools' checks, accepts
 * just one value.
 */
namespace RenmeLix.LicenseServer
{
    public class PublisherServerTool : ICVServerTool
    {
        public const string ClassID = "CF4CDDFD-7A0B-4C04-91B5-1070289B02C2";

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
                return "Analysis Publisher";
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
            // Subtracts the three constants from iSecret and passes only when nothing remains, so
            // iSecret must equal their sum.
            return iSecret - 8982034L - 9283498230491L - 78574895L == 0L;
        }
    }
}
