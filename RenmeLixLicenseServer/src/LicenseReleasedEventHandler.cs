namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method that handles license events
    /// </summary>
    public delegate void LicenseReleasedEventHandler(object sender, CVLicenseEventArgs e);
}
