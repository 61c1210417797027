namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method that handles server events
    /// </summary>
    public delegate void ClientDisconnectedEventHandler(object sender, CVClientEventArgs e);
}
