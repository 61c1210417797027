/*
 * Describes the Allocator 5 tool to the server: a fixed GUID and display name, a flag saying it
 * needs a license, and its license module, Allocator5.
 */
namespace RenmeLix.LicenseServer
{
    public class Allocator5ServerTool : ICVServerTool
    {
        public const string ClassID = "254955AB-492D-43DF-9E12-E05ACE7B7BAC";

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
                return "Allocator 5";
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
                return (int)ecv_LicenseModule.Allocator5;
            }
        }

        public bool VerifySecretNumber(long iSecret)
        {
            // Ignores iSecret and accepts every value.
            return true;
        }
    }
}
