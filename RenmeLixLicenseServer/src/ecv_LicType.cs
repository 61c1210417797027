namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Type of license
    /// </summary>
    public enum ecv_LicType
    {
        /// <summary>
        /// Locked to one workstation. If a license is this type, it must not present an IP address. It IS possible for a server to even handle multiple applications.
        /// </summary>
        SingleSeat,
        /// <summary>
        /// Networked client
        /// </summary>
        NetworkClient,
        /// <summary>
        /// Networked server
        /// </summary>
        NetworkServer,
        /// <summary>
        /// Unlicensed trial
        /// </summary>
        Trial,
        /// <summary>
        /// Values are implicit: SingleSeat is 0, the default, and Unknown is 4. Reordering shifts
        /// every later value.
        /// </summary>
        Unknown
    }
}
