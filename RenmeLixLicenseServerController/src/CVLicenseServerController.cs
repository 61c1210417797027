/*
 * Provides a desktop window for controlling the license server's Windows service: starting,
 * stopping and restarting it, editing its registry settings, and keeping a Task Scheduler job that
 * periodically runs a batch file next to the executable. OnLoad binds a ServiceController, reads
 * settings with GetSettings and opens the settings dialog when they are incomplete. Every start
 * goes through SaveSettings, then a license check, then ServiceController.Start and WaitForStatus.
 * The scheduled job is then created or updated, or else deleted, according to _recycleService.
 * Stopping only disables the job. The private fields act as the working copy of the registry
 * settings that the dialog, SaveSettings and the scheduler code all read and write.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

using RenmeLix.LicenseServer;

namespace RenmeLix.LicenseServerController {
    /// <summary>
    /// The form is both the UI and the controller, and every service and scheduler call runs on the
    /// UI thread. Long waits stay responsive only through the Application.DoEvents pumping in
    /// WaitForStatus.
    /// </summary>
    public class CVLicenseServerController : System.Windows.Forms.Form {

        /// <summary>
        /// Remains null until OnLoad creates it. Every status and control method dereferences it,
        /// so they assume OnLoad got past that point.
        /// </summary>
        private ServiceController _Controller = null;
        /// <summary>
        /// A value of 0 means no port has been configured, and GetSettings reports the settings as
        /// incomplete in that case.
        /// </summary>
        private int _iPort = 0;
        /// <summary>
        /// The license file path is read from the registry and passed to the license client. This
        /// form never edits it, but SaveSettings writes it back unchanged.
        /// </summary>
        private string _sLicFile;
        private string _sLogFile;
        /// <summary>
        /// Holds the log size limit. It is only relayed between the registry and the settings
        /// dialog.
        /// </summary>
        private int _iMaxLogLength;
        /// <summary>
        /// Selects whether StartService registers the scheduled job or deletes it. StartService
        /// sets it to false in memory when registration fails, and the registry keeps the old value
        /// until the next SaveSettings.
        /// </summary>
        private bool _recycleService = false;
        /// <summary>
        /// Gives the weekday the job first fires on. For weekly runs it also gives the single bit
        /// set in the trigger's day mask.
        /// </summary>
        private DayOfWeek _recycleDay;
        /// <summary>
        /// Holds a 24-hour time value that Utility.ParseTime_From24HourValue splits into hour and
        /// minute.
        /// </summary>
        private int _recycleTime;
        /// <summary>
        /// Holds the interval in days: 1 gives a daily trigger, and any other value gives a weekly
        /// trigger every value / 7 weeks.
        /// </summary>
        private int _recycleRecurrence;
        /// <summary>
        /// Names a relative file that is resolved against the executable's directory when the job's
        /// action path is built.
        /// </summary>
        private string _recycleBatFile = "recycleService.bat";
        /// <summary>
        /// Serves as the scheduled job's name in the root folder. The lookups compare it without
        /// regard to case, so differently cased existing jobs are reused, deleted or disabled too.
        /// </summary>
        private string _recycleName = "RenmeLixLicenseServiceRecycler";
        private string _recycleStateLbl = "Service is recycled every ";

        //this is the full path to the license updater
        private string updaterModulePath;

        public CVLicenseServerController() {
            InitializeComponent();

            //need the full path to the updater module.  It will always be in the same directory as this executable
            updaterModulePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if( updaterModulePath != null )
                updaterModulePath += "\\LicenseServerUpdater.exe";
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment, and the Task Scheduler COM objects in this
        /// class are also created on this thread.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.Run(new CVLicenseServerController());
        }

        #region UI
        /// <summary>
        /// Builds the label from the recurrence in whole weeks. Recurrence 1 gives 0 weeks and
        /// "day.", 7 gives "week.", and 14 gives "2 weeks.". Integer division means 10 would also
        /// show "week.".
        /// </summary>
        private void ShowRecycleState() {
            if (_recycleService) {
                int weeks = _recycleRecurrence / 7;
                string sState = _recycleStateLbl;

                if (weeks == 0)
                    sState += "day.";
                else if (weeks == 1)
                    sState += "week.";
                else
                    sState += weeks.ToString() + " weeks.";

                lblRecycleState.Text = sState;
                lblRecycleState.Visible = true;
            }
            else
                lblRecycleState.Visible = false;
        }

        /// <summary>
        /// Disables every start, stop and restart control first, then enables only the ones that
        /// make sense for the current state. Paused and Stopped allow Start, Running allows Stop
        /// and Restart, and the pending states leave everything disabled.
        /// </summary>
        private void ShowStatus() {
            string sStatus = null;

            //reset to disabled
            btnRestart.Enabled = false;
            btnStart.Enabled = false;
            btnStop.Enabled = false;
            mnuStart.Enabled = false;
            mnuStop.Enabled = false;
            mnuRestart.Enabled = false;

            // ServiceController caches Status, so it must be refreshed here or the switch would
            // see a stale state.
            _Controller.Refresh();

            // ContinuePending matches no case. It leaves sStatus null, which blanks the label, and
            // keeps all controls disabled without changing the picture.
            switch (_Controller.Status) {

                case (ServiceControllerStatus.Paused):
                    sStatus = "Paused";
                    btnStart.Enabled = true;
                    mnuStart.Enabled = true;
                    // The image list order matters: index 0 is shown for Running, 1 for paused and
                    // pending states, and 2 for Stopped.
                    pctStatus.Image = StatusImages.Images[1];
                    break;

                case (ServiceControllerStatus.PausePending):
                    sStatus = "Pausing...";

                    pctStatus.Image = StatusImages.Images[1];
                    break;

                case (ServiceControllerStatus.Running):
                    sStatus = "Started";
                    btnStop.Enabled = true;
                    btnRestart.Enabled = true;
                    mnuStop.Enabled = true;
                    mnuRestart.Enabled = true;
                    pctStatus.Image = StatusImages.Images[0];
                    break;

                case (ServiceControllerStatus.StartPending):
                    sStatus = "Starting...";

                    pctStatus.Image = StatusImages.Images[1];
                    break;

                case (ServiceControllerStatus.Stopped):
                    sStatus = "Stopped";
                    btnStart.Enabled = true;
                    mnuStart.Enabled = true;
                    
                    pctStatus.Image = StatusImages.Images[2];
                    break;

                case (ServiceControllerStatus.StopPending):
                    sStatus = "Stopping...";

                    pctStatus.Image = StatusImages.Images[1];
                    break;
            }

            lblStatus.Text = sStatus;
        }
        #endregion

        #region Service Control
        /// <summary>
        /// A failed Stop call is reported, but the method still disables the job and then polls for
        /// up to about 3 seconds. The screen therefore always ends on the real state.
        /// </summary>
        private void StopService() {
            //have to use try because the service may not be running, which throws an exception
            try {
                _Controller.Stop();
            }
            catch (System.Exception err) {
                MessageBox.Show("An error occured while stopping the service: " + err.Message, "Error Stopping Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Disabling, rather than deleting, leaves the job registered so the next
            // StartServiceRecycler can reuse its definition. Calling it here keeps the job from
            // firing while the service is stopped by hand.
            DisableServiceRecycler();

            //call service status to update screen
            ShowStatus();

            //wait while service is stopping
            WaitForStatus(3000, ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Nothing reaches ServiceController.Start unless the license check passes. The job is
        /// touched only if the service reaches Running within about 3 seconds, so a timed-out start
        /// leaves the job as it was.
        /// </summary>
        private void StartService() {

            //always make sure to save settings before starting.  Ensures the assembly
            //has access to the latest settings
            SaveSettings();

            //validate the license first
            bool bValid = false;

            // Any exception from building the client or requesting the license counts the same as
            // an invalid license.
            try {
                FixedLicenseClient licclient = new FixedLicenseClient(_sLicFile);
                bValid = licclient.GetLicense(0);
            }
            catch (System.Exception) {
                bValid = false;
            }

            if (bValid) {
                try {
                    _Controller.Start();
                }
                catch (System.Exception err) {
                    MessageBox.Show("An error occured while starting the service: " + err.Message, "Error Starting Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                //call service status to update screen
                ShowStatus();

                //wait while service is starting
                if (WaitForStatus(3000, ServiceControllerStatus.Running)) {
                    // A failed registration turns recycling off, so the label refreshed at the end
                    // matches what is actually scheduled.
                    if (_recycleService) {
                        if (!StartServiceRecycler())
                            _recycleService = false;
                    }
                    else
                        StopServiceRecycler();
                }
            }
            else
                MessageBox.Show("The Scenario 360 license is not valid.  The license must " +
                                "be validated through the License Activation Wizard before " +
                                "starting the service.  Restart this program after running " +
                                "the license activation.",
                                "RenmeLix License Server",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);

            // Runs on every path, including an invalid license, so the recycle label always
            // reflects _recycleService.
            ShowRecycleState();
        }

        private void RestartService() {
            //must have these on separate lines or else the start could occur before the service is completely stopped
            StopService();
            StartService();
        }


        /// <summary>
        /// Polls every 10 ms for at most ms / 10 tries; 3000 ms gives 300 tries, each sleeping 10
        /// ms plus refresh time. Because of the iTries &gt; 0 guard, a negative ms never counts
        /// down, and the loop then waits until the status is reached. It returns false when the
        /// tries run out, and it always finishes with ShowStatus so the buttons it disabled get
        /// restored.
        /// </summary>
        private bool WaitForStatus(int ms, ServiceControllerStatus status) {

            int iTries = ms / 10;
            // Only the buttons are disabled here, but DoEvents in the loop still lets the menus
            // and other messages run during the wait.
            Cursor.Current = Cursors.WaitCursor;

            //prevent logical entries
            btnRestart.Enabled = false;
            btnStart.Enabled = false;
            btnStop.Enabled = false;

            //wait for status or time to run out
            while ((_Controller.Status != status) && (iTries != 0)) {
                _Controller.Refresh();
                Application.DoEvents();
                Thread.Sleep(10);
                if( iTries > 0 )
                    iTries--;
            }

            Cursor.Current = Cursors.Default;

            ShowStatus();

            //return timeout value
            if (iTries == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Any failure, such as a missing service or denied access, is read as not running. The
        /// callers then skip all scheduler work, and the settings dialog disables the recycle
        /// options.
        /// </summary>
        private bool IsTaskSchedulerRunning() {
            try {
                using (ServiceController sc = new ServiceController("Task Scheduler"))
                    return sc.Status == ServiceControllerStatus.Running;
            } catch (Exception) {
            }

            return false;
        }

        /// <summary>
        /// Connects to the local scheduler and reuses the definition of a job with the same name if
        /// one exists, otherwise creates a new one. It builds a single trigger and action, then
        /// registers the result under SYSTEM. It returns false when the scheduler service is down
        /// or any step throws, and the error is shown as a warning.
        /// </summary>
        private bool StartServiceRecycler() {
            if (!IsTaskSchedulerRunning())
                return false;

            TaskScheduler.ITaskService scheduler = new TaskScheduler.TaskScheduler();

            TaskScheduler.ITaskDefinition task = null;
            TaskScheduler.ITrigger trigger = null;
            TaskScheduler.IExecAction action = null;
            TaskScheduler.ITaskFolder folder = null;
            TaskScheduler.IRegisteredTaskCollection tasks = null;

            try {
                // Passing Missing.Value for the server, user, domain and password connects to the
                // local computer as the current user.
                scheduler.Connect(Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                folder = scheduler.GetFolder(@"\");
                tasks = folder.GetTasks(0);

                //look for existing task
                foreach (TaskScheduler.IRegisteredTask pTask in tasks) {
                    if (pTask.Name.ToLower() == _recycleName.ToLower()) {
                        task = pTask.Definition;
                        break;
                    }
                }

                //if no task, create a new one, otherwise clear out the old one and start to configure
                if (task == null)
                    task = scheduler.NewTask(0);
                else {
                    // An existing definition is emptied so that re-registering replaces its
                    // trigger and action instead of adding to them.
                    task.Triggers.Clear();
                    task.Actions.Clear();
                }

                //set recurrence 
                if (_recycleRecurrence == 1)
                    trigger = task.Triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY);
                else {
                    trigger = task.Triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_WEEKLY);
                    TaskScheduler.IWeeklyTrigger weekly = (TaskScheduler.IWeeklyTrigger)trigger;
                    //shift (raise to the power of) the number of day from the enum onto the value
                    Int16 days = Convert.ToInt16(System.Math.Pow(2, (int)_recycleDay));
                    weekly.DaysOfWeek = days;
                    // The interval is in whole weeks. A recurrence of 14 gives 2, and a recurrence
                    // below 7 truncates to 0.
                    weekly.WeeksInterval = Convert.ToInt16(_recycleRecurrence / 7);
                }
                trigger.Enabled = true;

                //compute days difference
                int iDay = (int)_recycleDay - (int)DateTime.Now.DayOfWeek;

                //compute time
                //.NET is 24 hour based, so no am/pm values
                int iMin = 0;
                int iHour = 0;

                Utility.ParseTime_From24HourValue(_recycleTime, ref iHour, ref iMin);

                // Even for a daily trigger, the first run is placed on the chosen weekday by this
                // offset.
                if (iDay < 0)
                    iDay = 7 + iDay;
                else if (iDay == 0) {
                    //if same day, check time passed.  If so, add either a day or 7 days
                    DateTime dt = DateTime.Today.AddHours(iHour).AddMinutes(iMin);

                    // On the chosen day itself, a time that has already passed moves the first run
                    // one day ahead for daily recurrence, or a full week ahead otherwise.
                    if (DateTime.Compare(dt, DateTime.Now) <= 0) {
                        if (_recycleRecurrence == 1)
                            iDay += 1;
                        else
                            iDay = 7;
                    }
                }

                //add offset from today
                DateTime dtRun = DateTime.Today.AddDays(iDay);
                dtRun = dtRun.AddHours(iHour).AddMinutes(iMin);

                // The start boundary is written as local time with no zone offset, in the sortable
                // form the scheduler parses.
                trigger.StartBoundary = dtRun.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");

                action = (TaskScheduler.IExecAction)task.Actions.Create(TaskScheduler._TASK_ACTION_TYPE.TASK_ACTION_EXEC);

                //get path to bat file
                string sPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _recycleBatFile);
                action.Path = sPath;

                task.Actions.Context = "Author";
                task.RegistrationInfo.Author = "Example Vendor";
                task.RegistrationInfo.Date = DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
                task.RegistrationInfo.Description = "Restarts the CommuniytViz License Server if it is currently running.";
                task.Settings.Enabled = true;
                task.Principal.RunLevel = TaskScheduler._TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST;

                //register recycler
                TaskScheduler.IRegisteredTask regTask = folder.RegisterTaskDefinition(_recycleName, task, (int)TaskScheduler._TASK_CREATION.TASK_CREATE_OR_UPDATE, "SYSTEM", null,
                                                                                                TaskScheduler._TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, null);
                regTask.Enabled = true;

                return true;
            } catch (Exception err) {
                MessageBox.Show("Error starting service recycler: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            } finally {
                // Each COM wrapper obtained above is released explicitly, rather than left for the
                // garbage collector, on both the success path and the failure path.
                if (folder != null && System.Runtime.InteropServices.Marshal.IsComObject(folder))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                if (tasks != null && System.Runtime.InteropServices.Marshal.IsComObject(tasks))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tasks);
                if (action != null && System.Runtime.InteropServices.Marshal.IsComObject(action))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(action);
                if (trigger != null && System.Runtime.InteropServices.Marshal.IsComObject(trigger))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(trigger);
                if (task != null && System.Runtime.InteropServices.Marshal.IsComObject(task))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(task);
                if (scheduler != null && System.Runtime.InteropServices.Marshal.IsComObject(scheduler))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(scheduler);
            }
        }

        /// <summary>
        /// Deletes the job only when a case-insensitive name match exists, so having no job is not
        /// an error. Failures are shown as warnings and never rethrown.
        /// </summary>
        private void StopServiceRecycler() {
            if (!IsTaskSchedulerRunning())
                return;

            TaskScheduler.ITaskService scheduler = new TaskScheduler.TaskScheduler();
            TaskScheduler.ITaskFolder folder = null;
            TaskScheduler.IRegisteredTaskCollection tasks = null;

            try {
                scheduler.Connect(Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                folder = scheduler.GetFolder(@"\");
                tasks = folder.GetTasks(0);

                bool bFound = false;

                //look for existing task
                foreach (TaskScheduler.IRegisteredTask task in tasks) {
                    if (task.Name.ToLower() == _recycleName.ToLower()) {
                        bFound = true;
                        break;
                    }
                }

                // DeleteTask is given _recycleName rather than the matched task's own name.
                if (bFound)
                    folder.DeleteTask(_recycleName, 0);
            } catch (Exception err) {
                MessageBox.Show("Error deleting the service recycler: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                if (folder != null && System.Runtime.InteropServices.Marshal.IsComObject(folder))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                if (tasks != null && System.Runtime.InteropServices.Marshal.IsComObject(tasks))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tasks);
                if (scheduler != null && System.Runtime.InteropServices.Marshal.IsComObject(scheduler))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(scheduler);
            }
        }

        /// <summary>
        /// Only clears the Enabled flag on the registered job, so its schedule is kept for when
        /// StartServiceRecycler runs again. Having no matching job does nothing.
        /// </summary>
        private void DisableServiceRecycler() {
            if (!IsTaskSchedulerRunning())
                return;

            TaskScheduler.ITaskService scheduler = new TaskScheduler.TaskScheduler();
            TaskScheduler.ITaskFolder folder = null;
            TaskScheduler.IRegisteredTaskCollection tasks = null;

            try {
                scheduler.Connect(Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                folder = scheduler.GetFolder(@"\");
                tasks = folder.GetTasks(0);

                //look for existing task
                foreach (TaskScheduler.IRegisteredTask task in tasks) {
                    if (task.Name.ToLower() == _recycleName.ToLower()) {
                        task.Enabled = false;
                        break;
                    }
                }
            } catch (Exception err) {
                MessageBox.Show("Error disabling the service recycler: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally {
                if (folder != null && System.Runtime.InteropServices.Marshal.IsComObject(folder))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                if (tasks != null && System.Runtime.InteropServices.Marshal.IsComObject(tasks))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tasks);
                if (scheduler != null && System.Runtime.InteropServices.Marshal.IsComObject(scheduler))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(scheduler);
            }
        }

        #endregion

        #region Registry Settings
        /// <summary>
        /// Refreshes the port label first, then writes every working field to the registry.
        /// Failures are only warned about, so StartService continues and the service may then read
        /// older settings.
        /// </summary>
        private void SaveSettings() {
            lblPort.Text = this._iPort.ToString();

            try {
                LicenseRegistry.SaveLicenseInfo_NetworkServer(new LicenseServerRegistrySettings() {
                    ServerPort = _iPort,
                    File = _sLicFile,
                    LogFile = _sLogFile,
                    MaxLogLength = _iMaxLogLength,
                    RecycleService = _recycleService,
                    RecycleDay = _recycleDay,
                    RecycleRecurrence = _recycleRecurrence,
                    RecycleTime = _recycleTime});
            } catch (Exception err) {
                MessageBox.Show("Error saving settings to registry: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns false when the port is 0 or the log file does not exist, and File.Exists also
        /// returns false for a null path. OnLoad uses this to force the settings dialog open. When
        /// reading fails or returns null, the fields keep their defaults, so a first run reports
        /// incomplete settings.
        /// </summary>
        private bool GetSettings() {

            try {
                LicenseServerRegistrySettings lserv_settings = LicenseRegistry.ReadLicenseServerSetting();
                if (lserv_settings != null) {
                    _sLicFile = lserv_settings.File;
                    _iPort = lserv_settings.ServerPort;
                    _sLogFile = lserv_settings.LogFile;
                    _iMaxLogLength = lserv_settings.MaxLogLength;

                    _recycleService = lserv_settings.RecycleService;
                    _recycleDay = lserv_settings.RecycleDay;
                    _recycleRecurrence = lserv_settings.RecycleRecurrence;
                    _recycleTime = lserv_settings.RecycleTime;
                }
            } catch (Exception) {
                //assume this ok since the settings might not exist yet
            }
            
            lblPort.Text = this._iPort.ToString();

            if ((this._iPort == 0) || (!File.Exists(_sLogFile)))
                return false;

            return true;
        }
        #endregion

        #region Form Events
        /// <summary>
        /// The catch covers everything in the try, not just the constructor. The first status query
        /// in ShowStatus is where a missing service surfaces, and so does any failure in the
        /// settings dialog opened from here.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);

            this.Text += " (" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ")";

            try {
                //try to create the controller.  This will throw an exception
                //if the service doesn't exist
                _Controller = new ServiceController("RenmeLix License Server");
                lblServerName.Text = Dns.GetHostName();
                ShowStatus();

                // Opening the dialog through its click handler reuses the same copy-in, copy-out
                // and save logic as the menu item.
                if (!GetSettings())
                    mnuSettings_Click(mnuSettings, EventArgs.Empty);

                ShowRecycleState();
            } catch (Exception) {
                //service not installed
                MessageBox.Show("RenmeLix License Server is not installed on this machine.",
                                "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                // Closing from inside OnLoad ends the application, because this form is the one
                // passed to Application.Run.
                Close();
            }
        }
        #endregion

        private void btnStart_Click(System.Object sender, System.EventArgs e) {
            StartService();
        }

        private void btnStop_Click(System.Object sender, System.EventArgs e) {
            StopService();
        }

        private void btnRestart_Click(System.Object sender, System.EventArgs e) {
            RestartService();
        }

        private void mnuExit_Click(System.Object sender, System.EventArgs e) {
            Close();
        }

        /// <summary>
        /// Copies the working fields into the dialog and copies them back only when it closes with
        /// OK and reports a change. Saving then writes them immediately, but a service that is not
        /// stopped keeps the old values until restarted.
        /// </summary>
        private void mnuSettings_Click(System.Object sender, System.EventArgs e) {
            ServerSettings dlg = new ServerSettings();
            dlg.Port = this._iPort;
            dlg.LogFile = this._sLogFile;
            dlg.LogFileSize = _iMaxLogLength;
            dlg.RecycleService = _recycleService;
            dlg.RecycleDay = _recycleDay;
            dlg.RecycleRecurrence = _recycleRecurrence;
            dlg.RecycleTime = _recycleTime;
            // The recycle options are offered only while Task Scheduler is running, since
            // StartServiceRecycler would fail otherwise.
            dlg.EnableRecycleServices = IsTaskSchedulerRunning();

            if (dlg.ShowDialog() == DialogResult.OK) {
                if (dlg.SettingsChanged) {
                    this._iPort = dlg.Port;
                    this._sLogFile = dlg.LogFile;
                    _iMaxLogLength = dlg.LogFileSize;
                    _recycleDay = dlg.RecycleDay;
                    _recycleRecurrence = dlg.RecycleRecurrence;
                    _recycleService = dlg.RecycleService;
                    _recycleTime = dlg.RecycleTime;
                    this.SaveSettings();

                    //if the server is running, tell the user to restart it
                    if (this._Controller.Status != ServiceControllerStatus.Stopped)
                        MessageBox.Show("You must restart the service for the changes to take effect.",
                                        "License Server",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);
                }
            }
        }

        private void mnuRestart_Click(System.Object sender, System.EventArgs e) {
            RestartService();
        }

        private void mnuStop_Click(System.Object sender, System.EventArgs e) {
            StopService();
        }

        private void mnuStart_Click(System.Object sender, System.EventArgs e) {
            StartService();
        }

        private void mnuViewLog_Click(System.Object sender, System.EventArgs e) {
            try {
                // The log path is opened with its associated program. A null or missing path
                // raises an exception and shows the error below. Mono's shell execute does not
                // reach the desktop's opener on Linux, so an existing log is handed to xdg-open.
                if (Environment.OSVersion.Platform == PlatformID.Unix && File.Exists(this._sLogFile))
                    System.Diagnostics.Process.Start("xdg-open", "\"" + this._sLogFile + "\"");
                else
                    System.Diagnostics.Process.Start(this._sLogFile);
            } catch (System.Exception) {
                MessageBox.Show("Error opening log file.", "View Log", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void mnuLicense_Click(System.Object sender, System.EventArgs e) {
            LicenseInfo frm = new LicenseInfo();
            frm.ShowDialog();
        }

        /// <summary>
        /// Launches the updater with /checknow and does not wait for it. Close only frees this
        /// process's handle to the child, and the updater keeps running.
        /// </summary>
        private void CheckUpdates_Click(System.Object sender, System.EventArgs e) {
            try {
                // A null path, which happens when the executable's directory could not be
                // determined, silently skips the launch.
                if (updaterModulePath != null) {
                    System.Diagnostics.Process proc = System.Diagnostics.Process.Start(updaterModulePath, "/checknow");
                    if (proc != null)
                        proc.Close();
                }
            } catch (Exception err) {
                MessageBox.Show("Error calling: " + updaterModulePath + " " + err.ToString(),
                    "Error Updating", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the designer's component container, which owns the status image list.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-created controls. ShowStatus and WaitForStatus depend on the Start, Stop and
        /// Restart buttons and menu items and on the StatusImages entries, which the designer loads
        /// from the form's resources.
        /// </summary>
        private IContainer components;
        internal System.Windows.Forms.Label lblRecycleState;
        internal System.Windows.Forms.ToolStripMenuItem mnuStart;
        internal System.Windows.Forms.ToolStripDropDownButton tsbtnAction;
        internal System.Windows.Forms.ToolStripMenuItem mnuStop;
        internal System.Windows.Forms.ToolStripMenuItem mnuRestart;
        internal System.Windows.Forms.ToolStripMenuItem mnuExit;
        internal System.Windows.Forms.ToolStripMenuItem mnuChkUpdates;
        internal System.Windows.Forms.ToolStripMenuItem mnuLicense;
        internal System.Windows.Forms.ToolStripMenuItem mnuSettings;
        internal System.Windows.Forms.ToolStripMenuItem mnuLog;
        internal System.Windows.Forms.ToolStripDropDownButton tsbtnView;
        internal System.Windows.Forms.ToolStripDropDownButton tsbtnFile;
        internal System.Windows.Forms.ToolStrip toolServer;
        internal System.Windows.Forms.Label lblPort;
        internal System.Windows.Forms.Label Label4;
        internal System.Windows.Forms.ImageList StatusImages;
        internal System.Windows.Forms.Label lblServerName;
        internal System.Windows.Forms.Label Label2;
        internal System.Windows.Forms.PictureBox pctStatus;
        internal System.Windows.Forms.Button btnRestart;
        internal System.Windows.Forms.Button btnStop;
        internal System.Windows.Forms.Button btnStart;
        internal System.Windows.Forms.Label lblStatus;
        internal System.Windows.Forms.Label Label1;

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds the designer layout and wires each button and menu item to its handler. The
        /// constructor calls it before anything else touches the controls.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CVLicenseServerController));
            this.lblRecycleState = new System.Windows.Forms.Label();
            this.mnuStart = new System.Windows.Forms.ToolStripMenuItem();
            this.tsbtnAction = new System.Windows.Forms.ToolStripDropDownButton();
            this.mnuStop = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuRestart = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuChkUpdates = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuLicense = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuLog = new System.Windows.Forms.ToolStripMenuItem();
            this.tsbtnView = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsbtnFile = new System.Windows.Forms.ToolStripDropDownButton();
            this.toolServer = new System.Windows.Forms.ToolStrip();
            this.lblPort = new System.Windows.Forms.Label();
            this.Label4 = new System.Windows.Forms.Label();
            this.StatusImages = new System.Windows.Forms.ImageList(this.components);
            this.lblServerName = new System.Windows.Forms.Label();
            this.Label2 = new System.Windows.Forms.Label();
            this.pctStatus = new System.Windows.Forms.PictureBox();
            this.btnRestart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.btnStart = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.Label1 = new System.Windows.Forms.Label();
            this.toolServer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pctStatus)).BeginInit();
            this.SuspendLayout();
            // 
            // lblRecycleState
            // 
            this.lblRecycleState.Location = new System.Drawing.Point(8, 113);
            this.lblRecycleState.Name = "lblRecycleState";
            this.lblRecycleState.Size = new System.Drawing.Size(280, 20);
            this.lblRecycleState.TabIndex = 24;
            this.lblRecycleState.Text = "Service is recycled every ";
            // 
            // mnuStart
            // 
            this.mnuStart.Name = "mnuStart";
            this.mnuStart.Size = new System.Drawing.Size(152, 22);
            this.mnuStart.Text = "Start";
            this.mnuStart.Click += new System.EventHandler(this.mnuStart_Click);
            // 
            // tsbtnAction
            // 
            this.tsbtnAction.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnAction.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuStart,
            this.mnuStop,
            this.mnuRestart});
            this.tsbtnAction.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnAction.Image")));
            this.tsbtnAction.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbtnAction.Name = "tsbtnAction";
            this.tsbtnAction.Size = new System.Drawing.Size(55, 22);
            this.tsbtnAction.Text = "Action";
            // 
            // mnuStop
            // 
            this.mnuStop.Name = "mnuStop";
            this.mnuStop.Size = new System.Drawing.Size(152, 22);
            this.mnuStop.Text = "Stop";
            this.mnuStop.Click += new System.EventHandler(this.mnuStop_Click);
            // 
            // mnuRestart
            // 
            this.mnuRestart.Name = "mnuRestart";
            this.mnuRestart.Size = new System.Drawing.Size(152, 22);
            this.mnuRestart.Text = "Restart";
            this.mnuRestart.Click += new System.EventHandler(this.mnuRestart_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Size = new System.Drawing.Size(180, 22);
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // mnuChkUpdates
            // 
            this.mnuChkUpdates.Name = "mnuChkUpdates";
            this.mnuChkUpdates.Size = new System.Drawing.Size(180, 22);
            this.mnuChkUpdates.Text = "Check for Updates...";
            this.mnuChkUpdates.Click += new System.EventHandler(this.CheckUpdates_Click);
            // 
            // mnuLicense
            // 
            this.mnuLicense.Name = "mnuLicense";
            this.mnuLicense.Size = new System.Drawing.Size(152, 22);
            this.mnuLicense.Text = "License...";
            this.mnuLicense.Click += new System.EventHandler(this.mnuLicense_Click);
            // 
            // mnuSettings
            // 
            this.mnuSettings.Name = "mnuSettings";
            this.mnuSettings.Size = new System.Drawing.Size(152, 22);
            this.mnuSettings.Text = "Settings...";
            this.mnuSettings.Click += new System.EventHandler(this.mnuSettings_Click);
            // 
            // mnuLog
            // 
            this.mnuLog.Name = "mnuLog";
            this.mnuLog.Size = new System.Drawing.Size(152, 22);
            this.mnuLog.Text = "View Log";
            this.mnuLog.Click += new System.EventHandler(this.mnuViewLog_Click);
            // 
            // tsbtnView
            // 
            this.tsbtnView.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuLog,
            this.mnuSettings,
            this.mnuLicense});
            this.tsbtnView.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnView.Image")));
            this.tsbtnView.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbtnView.Name = "tsbtnView";
            this.tsbtnView.Size = new System.Drawing.Size(45, 22);
            this.tsbtnView.Text = "View";
            // 
            // tsbtnFile
            // 
            this.tsbtnFile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuChkUpdates,
            this.mnuExit});
            this.tsbtnFile.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnFile.Image")));
            this.tsbtnFile.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbtnFile.Name = "tsbtnFile";
            this.tsbtnFile.Size = new System.Drawing.Size(38, 22);
            this.tsbtnFile.Text = "File";
            this.tsbtnFile.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            // 
            // toolServer
            // 
            this.toolServer.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolServer.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbtnFile,
            this.tsbtnAction,
            this.tsbtnView});
            this.toolServer.Location = new System.Drawing.Point(0, 0);
            this.toolServer.Name = "toolServer";
            this.toolServer.ShowItemToolTips = false;
            this.toolServer.Size = new System.Drawing.Size(394, 25);
            this.toolServer.TabIndex = 23;
            this.toolServer.Text = "ServerToolstrip";
            // 
            // lblPort
            // 
            this.lblPort.Location = new System.Drawing.Point(112, 89);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(280, 20);
            this.lblPort.TabIndex = 22;
            // 
            // Label4
            // 
            this.Label4.Location = new System.Drawing.Point(8, 89);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(100, 20);
            this.Label4.TabIndex = 21;
            this.Label4.Text = "Server Port";
            // 
            // StatusImages
            // 
            this.StatusImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("StatusImages.ImageStream")));
            this.StatusImages.TransparentColor = System.Drawing.Color.Transparent;
            this.StatusImages.Images.SetKeyName(0, "");
            this.StatusImages.Images.SetKeyName(1, "");
            this.StatusImages.Images.SetKeyName(2, "");
            // 
            // lblServerName
            // 
            this.lblServerName.Location = new System.Drawing.Point(112, 65);
            this.lblServerName.Name = "lblServerName";
            this.lblServerName.Size = new System.Drawing.Size(280, 20);
            this.lblServerName.TabIndex = 20;
            // 
            // Label2
            // 
            this.Label2.Location = new System.Drawing.Point(8, 65);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(100, 20);
            this.Label2.TabIndex = 19;
            this.Label2.Text = "Server Name";
            // 
            // pctStatus
            // 
            this.pctStatus.Location = new System.Drawing.Point(112, 29);
            this.pctStatus.Name = "pctStatus";
            this.pctStatus.Size = new System.Drawing.Size(32, 32);
            this.pctStatus.TabIndex = 18;
            this.pctStatus.TabStop = false;
            // 
            // btnRestart
            // 
            this.btnRestart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRestart.Location = new System.Drawing.Point(248, 138);
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new System.Drawing.Size(75, 23);
            this.btnRestart.TabIndex = 17;
            this.btnRestart.Text = "Restart";
            this.btnRestart.Click += new System.EventHandler(this.btnRestart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnStop.Location = new System.Drawing.Point(164, 138);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(75, 23);
            this.btnStop.TabIndex = 16;
            this.btnStop.Text = "Stop";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // btnStart
            // 
            this.btnStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnStart.Location = new System.Drawing.Point(80, 138);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.TabIndex = 15;
            this.btnStart.Text = "Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(148, 33);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(100, 23);
            this.lblStatus.TabIndex = 14;
            this.lblStatus.Text = "Stopped";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Label1
            // 
            this.Label1.Location = new System.Drawing.Point(8, 33);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(100, 23);
            this.Label1.TabIndex = 13;
            this.Label1.Text = "Server Status";
            this.Label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CVLicenseServerController
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(394, 170);
            this.Controls.Add(this.lblRecycleState);
            this.Controls.Add(this.toolServer);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.Label4);
            this.Controls.Add(this.lblServerName);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.pctStatus);
            this.Controls.Add(this.btnRestart);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.Label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "CVLicenseServerController";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RenmeLix License Server Status";
            this.toolServer.ResumeLayout(false);
            this.toolServer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pctStatus)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
