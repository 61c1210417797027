namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Encapsulates a method to handle message sent events
    /// </summary>
    public delegate void MessageSentEventHandler(object sender, CVMessageReceivedEventArgs e);
}
