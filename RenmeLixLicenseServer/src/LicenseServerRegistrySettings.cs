using System;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// The license server's settings, kept by LicenseRegistry
    /// </summary>
    public class LicenseServerRegistrySettings
    {
        public int ServerPort { get; set; }

        /// <summary>Path of the license file</summary>
        public string File { get; set; }

        public string LogFile { get; set; }

        /// <summary>Log size while none was stored: the smallest the settings dialog accepts</summary>
        public const int DefaultMaxLogLength = 10;

        /// <summary>Largest size of the log file, in KB</summary>
        public int MaxLogLength { get; set; } = DefaultMaxLogLength;

        public bool RecycleService { get; set; }

        public DayOfWeek RecycleDay { get; set; }

        /// <summary>Days between recycles: 1 is daily, 7 a week</summary>
        public int RecycleRecurrence { get; set; }

        /// <summary>Time of day as hours * 100 + minutes</summary>
        public int RecycleTime { get; set; }
    }
}
