namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method that handles license events
    /// </summary>
    public delegate void LicenseDeniedEventHandler(object sender, CVLicenseEventArgs e);
}
