/*
 * These tests drive the control panel end to end through ControlPanel. Each test first registers
 * or unregisters the service, deletes the lock file and saves settings on a free port. It then
 * opens the panel, works its controls on the UI thread, and checks labels, saved registry
 * settings, files and message-box texts. The service tests start a real hosted service, wait for
 * its log to report a stop, and kill it in a finally block. No license file ever loads here, so
 * every start is refused and every tool shows Activation Required.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Net;
using System.Windows.Forms;
using RenmeLix.LicenseServer;
using RenmeLix.LicenseServerController;
using Xunit;

namespace Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Returns the settings it just saved, so a test can change them and save again. Deleting
        /// the lock file beforehand makes the service read as stopped when the panel opens.
        /// </summary>
        private static LicenseServerRegistrySettings Setup(bool installed)
        {
            TestSettings.InstallService(installed);
            File.Delete(TestSettings.LockFile);
            return TestSettings.Save(TestSettings.FreePort());
        }

        [Fact]
        public void MainWindowShowsServerPortAndStateWithTheActionsItAllows()
        {
            LicenseServerRegistrySettings settings = Setup(true);
            int port = settings.ServerPort;
            settings.RecycleService = true;
            // A recurrence of 14 days is expected to appear in the main window as "every 2 weeks".
            settings.RecycleRecurrence = 14;
            LicenseRegistry.SaveLicenseInfo_NetworkServer(settings);
            using (ControlPanel panel = new ControlPanel())
            {
                CVLicenseServerController main = panel.Main;
                Assert.Equal(Dns.GetHostName(), panel.Do(main, () => main.lblServerName.Text));
                Assert.Equal(port.ToString(), panel.Do(main, () => main.lblPort.Text));
                Assert.Equal("Stopped", panel.Do(main, () => main.lblStatus.Text));
                Assert.True(panel.Do(main, () => main.btnStart.Enabled && main.mnuStart.Enabled));
                Assert.False(panel.Do(main, () => main.btnStop.Enabled || main.btnRestart.Enabled || main.mnuStop.Enabled));
                // The pixel at (8,8) of the status image is red while the service is stopped;
                // WithRunningService expects green while it runs.
                Assert.Equal(Color.Red.ToArgb(), panel.Do(main, () => ((Bitmap)main.pctStatus.Image).GetPixel(8, 8).ToArgb()));
                Assert.Equal("Service is recycled every 2 weeks.", panel.Do(main, () => main.lblRecycleState.Visible ? main.lblRecycleState.Text : null));

                // Exit is sent with BeginInvoke because the click ends the UI thread. Exited then
                // waits for Main to return.
                panel.Click(main, () => main.mnuExit.PerformClick());
                Assert.True(panel.Exited());
            }
        }
    
        [Fact]
        public void ServiceThatIsNotInstalledIsReported()
        {
            // With no registration, the panel shows only this message box, and Main returns once
            // the box is answered.
            Setup(false);
            using (ControlPanel panel = new ControlPanel())
            {
                Assert.Equal("RenmeLix License Server is not installed on this machine.", panel.Answer(DialogResult.OK));
                Assert.True(panel.Exited());
            }
        }

        [Fact]
        public void FirstRunOpensTheSettingsDialog()
        {
            Setup(true);
            // Clearing the saved settings makes the panel treat this as a first run. It opens the
            // settings dialog with port 18000, a cvserver.log beside the program, and a maximum
            // log length of 10.
            TestSettings.Clear();
            string defaultLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cvserver.log");
            // The default log is deleted so that the dialog asks to create it.
            File.Delete(defaultLog);
            using (ControlPanel panel = new ControlPanel())
            {
                ServerSettings dialog = panel.Window<ServerSettings>();
                Assert.Equal(18000m, panel.Do(dialog, () => dialog.udPort.Value));
                // OK is clicked without waiting because it opens a modal box about the missing log
                // file, and Do would block on that box.
                panel.Click(dialog, () => dialog.btnOK.PerformClick());
                Assert.Contains("does not exist.  Do you want to create it?", panel.Answer(DialogResult.Yes));
                // The main window shows the new port only after the box has been answered, so the
                // test polls for it.
                panel.Until(panel.Main, () => panel.Main.lblPort.Text == "18000");
                LicenseServerRegistrySettings saved = LicenseRegistry.ReadLicenseServerSetting();
                Assert.Equal(defaultLog, saved.LogFile);
                Assert.Equal(10, saved.MaxLogLength);
            }
        }

        [Fact]
        public void SettingsDialogSavesWhatTheServiceReadsAndCancelKeepsIt()
        {
            Setup(true);
            // A fresh GUID folder ensures the log's folder does not exist, so the dialog offers to
            // create it.
            string newLog = Path.Combine(TestSettings.Dir, Guid.NewGuid().ToString("N"), "server.log");
            using (ControlPanel panel = new ControlPanel())
            {
                CVLicenseServerController main = panel.Main;
                panel.Click(main, () => main.mnuSettings.PerformClick());
                ServerSettings dialog = panel.Window<ServerSettings>();
                Assert.True(panel.Do(dialog, () => dialog.chkRecycleService.Enabled), "recycling offered");
                panel.Do(dialog, () =>
                {
                    dialog.udPort.Value = 18555;
                    dialog.txtLogFile.Text = newLog;
                    dialog.udLogSize.Value = 500;
                    dialog.chkRecycleService.Checked = true;
                    dialog.optWeekly.Checked = true;
                    dialog.udWeeks.Value = 2;
                    dialog.cmbRecycleDay.SelectedItem = "Tuesday";
                    // Weekly every 2 weeks on Tuesday at 03:00 is expected back as a recurrence of
                    // 14 and a RecycleTime of 300.
                    dialog.dtpRecycleTime.Value = DateTime.Today.AddHours(3);
                    // Do takes a function with a result, so the block returns a dummy 0.
                    return 0;
                });
                panel.Click(dialog, () => dialog.btnOK.PerformClick());
                Assert.Contains("does not exist.  Do you want to create it?", panel.Answer(DialogResult.Yes));
                panel.Until(main, () => main.lblPort.Text == "18555");

                Assert.True(File.Exists(newLog), "log created");
                LicenseServerRegistrySettings saved = LicenseRegistry.ReadLicenseServerSetting();
                Assert.Equal(18555, saved.ServerPort);
                Assert.Equal(newLog, saved.LogFile);
                Assert.Equal(500, saved.MaxLogLength);
                Assert.True(saved.RecycleService, "recycle saved");
                Assert.Equal(DayOfWeek.Tuesday, saved.RecycleDay);
                Assert.Equal(14, saved.RecycleRecurrence);
                Assert.Equal(300, saved.RecycleTime);

                panel.Click(main, () => main.mnuSettings.PerformClick());
                // The filter waits for the reopened dialog, which loads the saved port of 18555,
                // rather than matching any other ServerSettings window.
                dialog = panel.Window<ServerSettings>(d => d.udPort.Value == 18555);
                // Cancel is pressed after changing the port, so the stored port has to stay 18555.
                panel.Do(dialog, () => { dialog.udPort.Value = 19000; dialog.btnCancel.PerformClick(); return 0; });
                Assert.Equal(18555, LicenseRegistry.ReadLicenseServerSetting().ServerPort);
            }
        }

        [Fact]
        public void SettingsDialogCreatesTheFoldersOfALogPathUpToItsTop()
        {
            Setup(true);
            string dir = Path.Combine(TestSettings.Dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cwd = Environment.CurrentDirectory;
            // A relative log path is resolved against the current directory. The test points it at
            // an empty folder and restores it in the finally block.
            Environment.CurrentDirectory = dir;
            try
            {
                using (ControlPanel panel = new ControlPanel())
                {
                    CVLicenseServerController main = panel.Main;
                    panel.Click(main, () => main.mnuSettings.PerformClick());
                    ServerSettings dialog = panel.Window<ServerSettings>();
                    panel.Do(dialog, () => dialog.txtLogFile.Text = Path.Combine("logs", "server.log"));
                    panel.Click(dialog, () => dialog.btnOK.PerformClick());
                    Assert.Contains("does not exist.  Do you want to create it?", panel.Answer(DialogResult.Yes));
                    // The file is checked only after the dialog has closed, which happens after
                    // the answered prompt.
                    panel.Until(main, () => !dialog.Visible);
                    Assert.True(File.Exists(Path.Combine(dir, "logs", "server.log")), "log created");
                }
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void SettingsDialogTurnsRecyclingOffWhileTheTaskSchedulerIsNotRunning()
        {
            Setup(true);
            // The dialog is shown here without the panel. The Shown handler presses OK, so
            // ShowDialog returns at once.
            using (ServerSettings dialog = new ServerSettings())
            {
                dialog.Port = 18000;
                dialog.LogFile = TestSettings.LogFile;
                dialog.LogFileSize = 10;
                dialog.RecycleService = true;
                // With recycling not available, a RecycleService value set to true is expected to
                // come back false.
                dialog.EnableRecycleServices = false;
                dialog.Shown += (sender, e) => dialog.btnOK.PerformClick();
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.False(dialog.RecycleService);
            }
        }

        [Fact]
        public void StoredPortOutOfRangeIsRefusedByTheSettingsDialog()
        {
            LicenseServerRegistrySettings settings = Setup(true);
            // A stored port of 40000 is expected to be rejected: the dialog shows 18000 instead,
            // and OK saves 18000.
            settings.ServerPort = 40000;
            LicenseRegistry.SaveLicenseInfo_NetworkServer(settings);
            using (ControlPanel panel = new ControlPanel())
            {
                CVLicenseServerController main = panel.Main;
                panel.Click(main, () => main.mnuSettings.PerformClick());
                ServerSettings dialog = panel.Window<ServerSettings>();
                Assert.Equal(18000m, panel.Do(dialog, () => dialog.udPort.Value));
                // OK is clicked with Do here because no message box is expected to open.
                panel.Do(dialog, () => { dialog.btnOK.PerformClick(); return 0; });
                panel.Until(main, () => main.lblPort.Text == "18000");
                Assert.Equal(18000, LicenseRegistry.ReadLicenseServerSetting().ServerPort);
            }
        }

        [Fact]
        public void StartRefusesTheUnactivatedLicenseAndLeavesTheServiceStopped()
        {
            Setup(true);
            using (ControlPanel panel = new ControlPanel())
            {
                CVLicenseServerController main = panel.Main;
                panel.Click(main, () => main.btnStart.PerformClick());
                Assert.Contains("license is not valid", panel.Answer(DialogResult.OK));
                Assert.Equal("Stopped", panel.Do(main, () => main.lblStatus.Text));
                // The absent lock file shows that no service process was started.
                Assert.False(File.Exists(TestSettings.LockFile));
            }
        }

        /// <summary>
        /// Runs act against a started service. It first checks the running-state controls and the
        /// green status, then waits for the log to report a stop and for the label to read Stopped.
        /// The finally block kills the service even when a check fails.
        /// </summary>
        private static void WithRunningService(Action<ControlPanel, CVLicenseServerController> act)
        {
            int port = Setup(true).ServerPort;
            try
            {
                TestSettings.StartService(TestSettings.LockFile, port);
                using (ControlPanel panel = new ControlPanel())
                {
                    CVLicenseServerController main = panel.Main;
                    Assert.Equal("Started", panel.Do(main, () => main.lblStatus.Text));
                    Assert.True(panel.Do(main, () => main.btnStop.Enabled && main.btnRestart.Enabled && !main.btnStart.Enabled));
                    Assert.Equal(Color.Green.ToArgb(), panel.Do(main, () => ((Bitmap)main.pctStatus.Image).GetPixel(8, 8).ToArgb()));
                    act(panel, main);
                    TestSettings.WaitForLog("RenmeLix License Server stopped.");
                    panel.Until(main, () => main.lblStatus.Text == "Stopped");
                }
            }
            finally
            {
                TestSettings.KillService(TestSettings.LockFile);
            }
        }

        [Fact]
        public void StopStopsTheRunningService()
        {
            // Stop is clicked with Do, which waits for the click to finish, since no message box
            // is expected.
            WithRunningService((panel, main) => panel.Do(main, () => { main.btnStop.PerformClick(); return 0; }));
        }

        [Fact]
        public void RestartStopsTheServiceThenChecksTheLicenseBeforeStarting()
        {
            WithRunningService((panel, main) =>
            {
                // Restart stops the service before the license check fails. That is why the stop
                // still reaches the log, even though the license is rejected.
                panel.Click(main, () => main.btnRestart.PerformClick());
                Assert.Contains("license is not valid", panel.Answer(DialogResult.OK));
            });
        }

        [Fact]
        public void LicenseDialogShowsTheUnactivatedLicenseAndEveryServerTool()
        {
            Setup(true);
            using (ControlPanel panel = new ControlPanel())
            {
                CVLicenseServerController main = panel.Main;
                panel.Click(main, () => main.mnuLicense.PerformClick());
                LicenseInfo dialog = panel.Window<LicenseInfo>();
                string details = panel.Do(dialog, () => dialog.txtDetails.Text);
                Assert.Contains("License file: " + TestSettings.LicenseFile, details);
                Assert.Contains("License NOT activated: The license must be activated.", details);

                // Each row is read as "name: status" and the rows are sorted, because the test
                // does not depend on the list's order.
                string[] tools = panel.Do(dialog, () => dialog.lstTools.Items.Cast<ListViewItem>().Select(i => i.Text + ": " + i.SubItems[1].Text).ToArray());
                Assert.Equal(new[] { "360 Indicators Tool: Activation Required", "Allocator 5: Activation Required", "Allocator: Activation Required",
                    "Analysis Publisher: Activation Required", "LandFrag: Activation Required", "Optimizer: Activation Required" }, tools.OrderBy(t => t));
                Assert.False(panel.Do(dialog, () => dialog.lblLicenseTip.Visible));
                // The tip appears only once a tool row is selected on the Tools tab.
                Assert.True(panel.Do(dialog, () => { dialog.Tabs.SelectedTab = dialog.tabTools; dialog.lstTools.Items[0].Selected = true; return dialog.lblLicenseTip.Visible; }));
                panel.Do(dialog, () => { dialog.btnClose.PerformClick(); return 0; });
            }
        }

        [Fact]
        public void ViewLogHandsTheLogFileToTheDesktopOpener()
        {
            Setup(true);
            string bin = Path.Combine(TestSettings.Dir, "opener");
            string opened = Path.Combine(bin, "opened.txt");
            Directory.CreateDirectory(bin);
            File.Delete(opened);
            // A fake xdg-open script writes its arguments to opened.txt. Putting its folder first
            // on PATH makes the panel run it, and the finally block restores PATH afterwards.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" > " + opened + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (ControlPanel panel = new ControlPanel())
                {
                    panel.Click(panel.Main, () => panel.Main.mnuLog.PerformClick());
                    // The test polls for up to 5 s because the opener runs as a separate process.
                    for (int i = 0; i < 100 && !File.Exists(opened); i++)
                        Thread.Sleep(50);
                    Assert.Equal(TestSettings.LogFile, File.ReadAllText(opened).Trim());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void CheckForUpdatesStartsTheUpdaterBesideTheProgram()
        {
            Setup(true);
            // The updater beside the program appends a line containing /checknow to this log. The
            // log is deleted first so that only this run's check is found.
            string updaterLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServerUpdater.log");
            File.Delete(updaterLog);
            using (ControlPanel panel = new ControlPanel())
            {
                panel.Click(panel.Main, () => panel.Main.mnuChkUpdates.PerformClick());
                for (int i = 0; i < 200 && !File.Exists(updaterLog); i++)
                    Thread.Sleep(50);
                Assert.Contains("/checknow", File.ReadAllText(updaterLog));
            }
        }
    }
}
