namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method that handles license file events
    /// </summary>
    public delegate void LicenseFileChangedEventHandler(object sender, CVLicenseFileEventArgs e);
}
