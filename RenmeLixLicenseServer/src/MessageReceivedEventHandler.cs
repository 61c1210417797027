namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method to handle message received events
    /// </summary>
    public delegate void MessageReceivedEventHandler(object sender, CVMessageReceivedEventArgs e);
}
