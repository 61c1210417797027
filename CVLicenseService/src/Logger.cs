using System;
using System.IO;
using System.Text;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Writes the service's log: each line with its date and time, to the log file in the
    /// settings, kept under the largest size set there.
    /// </summary>
    public class Logger
    {
        private static Logger _current = null;
        private static object _logLock = new object();

        private string _sLogFile;
        private long _lMaxLength;

        /// <summary>
        /// Reads the log file and its largest size (KB) from the settings; Log writes there from
        /// then on.
        /// </summary>
        public Logger()
        {
            LicenseServerRegistrySettings settings = LicenseRegistry.ReadLicenseServerSetting();
            _sLogFile = settings.LogFile;
            _lMaxLength = settings.MaxLogLength * 1024L;
            _current = this;
        }

        /// <summary>
        /// Writes a line to the log; nothing is written before a Logger is made.
        /// </summary>
        public static void Log(string text)
        {
            Logger logger = _current;
            if (logger == null || String.IsNullOrEmpty(logger._sLogFile))
            {
                return;
            }
            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine;
            lock (_logLock)
            {
                try
                {
                    logger.Write(sLine);
                }
                catch (Exception)
                {
                    // The log must never stop the server.
                }
            }
        }

        private void Write(string sLine)
        {
            FileInfo file = new FileInfo(_sLogFile);
            if (_lMaxLength > 0 && file.Exists && file.Length + Encoding.UTF8.GetByteCount(sLine) > _lMaxLength)
            {
                // Drop the oldest lines, keeping the newest half of the allowed size.
                string sText = File.ReadAllText(_sLogFile);
                int iStart = sText.IndexOf('\n', Math.Max(0, sText.Length - (int)(_lMaxLength / 2)));
                File.WriteAllText(_sLogFile, iStart < 0 ? "" : sText.Substring(iStart + 1));
            }
            File.AppendAllText(_sLogFile, sLine);
        }
    }
}
