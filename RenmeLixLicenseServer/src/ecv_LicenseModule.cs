namespace RenmeLix.LicenseServer
{
    public enum ecv_LicenseModule
    {
        /// <summary>
        /// Product code of a tool license request; the tool itself is named by its GUID.
        /// </summary>
        ecvTOOL = -1,
        None,
        AdvancedTools,
        Allocator5 = 4
    }
}
