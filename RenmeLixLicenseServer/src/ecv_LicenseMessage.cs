namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Enumerates messages that can be sent via the network
    /// </summary>
    public enum ecv_LicenseMessage
    {
        /// <summary>
        /// Numbering starts at 1, so 0 matches no member and Reconnect is 11.
        /// </summary>
        None = 1,
        KeepAlive,
        KeepAliveAck,
        Text,
        LicenseRequest,
        LicenseAck,
        LicenseDenied,
        Disconnect,
        LicenseRelease,
        DESKey,
        Reconnect
    }
}
