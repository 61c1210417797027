namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// License duration
    /// </summary>
    public enum ecv_LicenseDuration
    {
        /// <summary>
        /// Unlicensed
        /// </summary>
        Unlicensed,
        /// <summary>
        /// Lifetime
        /// </summary>
        FullNonExpiring,
        /// <summary>
        /// Subscription
        /// </summary>
        Subscription,
        /// <summary>
        /// limited time license
        /// </summary>
        TimeLimited
    }
}
