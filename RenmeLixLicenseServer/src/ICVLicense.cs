/*
 * Declares a license object that tracks which TCP clients hold it and checks a license file path,
 * a tool or a product code against it, reporting the outcome through ResultCode, LastErrorString,
 * Instances and LicensesLeft.
 */
using System.Runtime.InteropServices;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// The fixed GUID gives the interface a stable identity for COM interop.
    /// </summary>
    [GuidAttribute("93fa7327-3615-446c-be7d-939736fa75b0")]
    public interface ICVLicense
    {
        // Methods
        int AddClient(ICVTCPClient Client);

        int RemoveClient(ICVTCPClient Client);

        bool HasClient(ICVTCPClient Client);

        bool Validate(string Path);

        bool ValidateTool(string Path, ICVServerTool tool);

        bool ValidateProduct(int productCode);

        void Release();

        // Properties
        string ComputerName
        {
            get;
        }

        string UserName
        {
            get;
        }

        int ProductCode
        {
            get;
        }

        string LastErrorString
        {
            get;
        }

        int Instances
        {
            get;
        }

        bool IsValid
        {
            get;
        }

        ecv_LicenseResult ResultCode
        {
            get;
        }

        string LicenseFileName
        {
            get;
        }

        int LicensesLeft { get; }
    }
}
