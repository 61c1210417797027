namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method that handles license events
    /// </summary>
    public delegate void LicenseRequestedEventHandler(object sender, CVLicenseEventArgs e);
}
