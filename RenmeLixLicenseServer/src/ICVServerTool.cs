/*
 * Declares what the server needs to know about a tool: its name and GUID, whether it needs a
 * license, its license module, and a secret-number check.
 */
using System.Runtime.InteropServices;

namespace RenmeLix.LicenseServer
{
    [GuidAttribute("6479fae7-d6c2-4c96-9202-927327a2e88c")]
    public interface ICVServerTool
    {
        string Name
        {
            get;
        }

        System.Guid CLSID
        {
            get;
        }

        bool VerifySecretNumber(long iSecret);

        bool RequiresLicense
        {
            get;
        }

        int LicenseModule
        {
            get;
        }
    }
}
