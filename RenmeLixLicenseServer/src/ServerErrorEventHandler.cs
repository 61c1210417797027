namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method that handles server events
    /// </summary>
    public delegate void ServerErrorEventHandler(object sender, ExceptionEventArgs e);
}
