/*
 * Lists the reasons a license request can be refused.
 */
namespace RenmeLix.LicenseServer
{
    public enum ecv_LicenseDeniedReason
    {
        AllCheckedOut,
        InternalServerError,
        ClientNotAuthorized,
        ToolLicenseNotFound,
        WrongVersion
    }
}
