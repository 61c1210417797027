// Stand-in for System.ServiceProcess.ServiceController, the Windows service manager's client,
// which Mono leaves unimplemented on Linux. A service is installed as on Windows, by its ImagePath
// under HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\<name>; Mono's mono-service hosts it,
// with its pid in the lock file /tmp/<exe name>.lock. The Task Scheduler stand-in is always at hand,
// so that service always reads as running.
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : System.ComponentModel.Component
    {
        private const string TaskSchedulerName = "Task Scheduler";

        private string _sServiceName;
        private ServiceControllerStatus _status;

        public ServiceController(string name)
        {
            _sServiceName = name;
            Refresh();
        }

        /// <summary>
        /// The service's state when last refreshed; reading it throws for a service that is not
        /// installed.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (_sServiceName != TaskSchedulerName && ImagePath == null)
                {
                    throw new InvalidOperationException("Service " + _sServiceName + " was not found on computer '.'.");
                }
                return _status;
            }
        }

        public void Refresh()
        {
            _status = (_sServiceName == TaskSchedulerName || ProcessId() != 0) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("An instance of the service is already running.");
            }
            Process.Start(new ProcessStartInfo("mono-service",
                "-l:" + LockFile + " -d:" + Path.GetDirectoryName(ImagePath) + " " + ImagePath) { UseShellExecute = false }).WaitForExit();
            _status = ServiceControllerStatus.StartPending;
        }

        public void Stop()
        {
            int iPid = ProcessId();
            if (Status != ServiceControllerStatus.Running || iPid == 0)
            {
                throw new InvalidOperationException("The service has not been started.");
            }
            Process.Start(new ProcessStartInfo("kill", "-TERM " + iPid) { UseShellExecute = false }).WaitForExit();
            _status = ServiceControllerStatus.StopPending;
        }

        private string ImagePath
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _sServiceName))
                {
                    return key == null ? null : (string)key.GetValue("ImagePath");
                }
            }
        }

        private string LockFile
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), Path.GetFileName(ImagePath) + ".lock");
            }
        }

        /// <summary>
        /// The pid in the service's lock file while that process lives, else 0.
        /// </summary>
        private int ProcessId()
        {
            try
            {
                int iPid = Convert.ToInt32(File.ReadAllText(LockFile).Trim());
                return Process.GetProcessById(iPid).HasExited ? 0 : iPid;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
