namespace RenmeLix.LicenseServer
{
    public enum ecv_LicenseModule
    {
        None,
        AdvancedTools,
        Allocator5 = 4
    }
}
