/*
 * Loads and stores LicenseServerRegistrySettings as named values under one HKEY_LOCAL_MACHINE key.
 * Numbers and flags are stored as DWORDs, and the paths are stored as strings.
 */
using System;
using Microsoft.Win32;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Reads and saves the license server's settings under HKEY_LOCAL_MACHINE\SOFTWARE, where the
    /// service reads them.
    /// </summary>
    public static class LicenseRegistry
    {
        public const string LicenseServerKey = @"SOFTWARE\RenmeLix\License Server";

        /// <summary>
        /// The stored settings; a value never stored reads as 0, null or false, the log size as
        /// LicenseServerRegistrySettings.DefaultMaxLogLength.
        /// </summary>
        public static LicenseServerRegistrySettings ReadLicenseServerSetting()
        {
            // The key is opened read-only. If the key is missing, every setting takes its default.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LicenseServerKey))
            {
                if (key == null)
                {
                    return new LicenseServerRegistrySettings();
                }
                return new LicenseServerRegistrySettings()
                {
                    ServerPort = Convert.ToInt32(key.GetValue("ServerPort", 0)),
                    File = (string)key.GetValue("File"),
                    LogFile = (string)key.GetValue("LogFile"),
                    MaxLogLength = Convert.ToInt32(key.GetValue("MaxLogLength", LicenseServerRegistrySettings.DefaultMaxLogLength)),
                    RecycleService = Convert.ToInt32(key.GetValue("RecycleService", 0)) != 0,
                    RecycleDay = (DayOfWeek)Convert.ToInt32(key.GetValue("RecycleDay", 0)),
                    RecycleRecurrence = Convert.ToInt32(key.GetValue("RecycleRecurrence", 0)),
                    RecycleTime = Convert.ToInt32(key.GetValue("RecycleTime", 0))
                };
            }
        }

        public static void SaveLicenseInfo_NetworkServer(LicenseServerRegistrySettings settings)
        {
            // CreateSubKey opens the key for writing, or creates it if needed; writing under
            // HKEY_LOCAL_MACHINE usually needs administrator rights.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LicenseServerKey))
            {
                key.SetValue("ServerPort", settings.ServerPort, RegistryValueKind.DWord);
                // A null path is saved as an empty string, so it reads back as "" rather than
                // null. Logger treats both the same through IsNullOrEmpty.
                key.SetValue("File", settings.File ?? "");
                key.SetValue("LogFile", settings.LogFile ?? "");
                // The value is stored in KB, as set; Logger multiplies it by 1024 to get bytes.
                key.SetValue("MaxLogLength", settings.MaxLogLength, RegistryValueKind.DWord);
                key.SetValue("RecycleService", settings.RecycleService ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("RecycleDay", (int)settings.RecycleDay, RegistryValueKind.DWord);
                key.SetValue("RecycleRecurrence", settings.RecycleRecurrence, RegistryValueKind.DWord);
                key.SetValue("RecycleTime", settings.RecycleTime, RegistryValueKind.DWord);
            }
        }
    }
}
