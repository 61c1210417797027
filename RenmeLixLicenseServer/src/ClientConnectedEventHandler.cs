namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method that handles server events
    /// </summary>
    public delegate void ClientConnectedEventHandler(object sender, CVClientEventArgs e);
}
