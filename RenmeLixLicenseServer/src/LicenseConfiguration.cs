using System;
using System.IO;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Where the license server keeps its floating seats
    /// </summary>
    public static class LicenseConfiguration
    {
        public static readonly string NetworkSemaphoreDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenmeLix", "LicenseServer", "Seats");

        public const string NetworkSemaphorePrefix = "RenmeLixLicenseServer";
    }
}
