/*
 * Tests the control panel's service recycler against the Windows Task Scheduler. Private fields
 * and methods of CVLicenseServerController are reached by reflection. The root folder's task named
 * RenmeLixLicenseServiceRecycler is read back after it is registered, re-registered, disabled and
 * deleted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RenmeLix.LicenseServerController;
using TaskScheduler;
using Xunit;

namespace Tests
{
    public class RecyclerTests
    {
        /// <summary>
        /// Names passed to Call and Set must match private instance members exactly; a wrong name
        /// makes GetMethod or GetField return null and the call throw NullReferenceException.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        private static object Call(CVLicenseServerController panel, string method)
        {
            return typeof(CVLicenseServerController).GetMethod(method, Hidden).Invoke(panel, null);
        }

        private static void Set(CVLicenseServerController panel, string field, object value)
        {
            typeof(CVLicenseServerController).GetField(field, Hidden).SetValue(panel, value);
        }

        private static IRegisteredTask[] RecyclerTasks()
        {
            ITaskService scheduler = new TaskScheduler.TaskScheduler();
            // Null arguments connect to the local scheduler as the current user.
            scheduler.Connect(null, null, null, null);
            // Flags 0 leaves hidden tasks out of GetTasks.
            return scheduler.GetFolder(@"\").GetTasks(0).Cast<IRegisteredTask>().Where(t => t.Name == "RenmeLixLicenseServiceRecycler").ToArray();
        }

        [Fact]
        public void RecyclerTaskIsRegisteredOnceThenDisabledAndDeleted()
        {
            // StartService registers the task only after a valid license, which the licensing
            // stand-in never gives, so the test begins behind that check.
            using (CVLicenseServerController panel = new CVLicenseServerController())
            {
                // Recurrence 14 becomes a weekly trigger with WeeksInterval 2, and time 300
                // becomes a start at 03:00, as asserted below.
                Set(panel, "_recycleDay", DayOfWeek.Tuesday);
                Set(panel, "_recycleRecurrence", 14);
                Set(panel, "_recycleTime", 300);
                Assert.True((bool)Call(panel, "StartServiceRecycler"));

                IRegisteredTask task = RecyclerTasks().Single();
                Assert.True(task.Enabled);
                IWeeklyTrigger weekly = (IWeeklyTrigger)task.Definition.Triggers.Single();
                Assert.Equal(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_WEEKLY, weekly.Type);
                // DaysOfWeek is a bit mask with Sunday as bit 0, so Tuesday is 1 << 2 = 4.
                Assert.Equal(1 << (int)DayOfWeek.Tuesday, weekly.DaysOfWeek);
                Assert.Equal(2, weekly.WeeksInterval);
                DateTime start = DateTime.ParseExact(weekly.StartBoundary, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                Assert.Equal(DayOfWeek.Tuesday, start.DayOfWeek);
                Assert.Equal(TimeSpan.FromHours(3), start.TimeOfDay);
                // The first start lies within the coming week and not in the past.
                Assert.InRange(start, DateTime.Now, DateTime.Now.AddDays(7));
                string bat = task.Definition.Actions.Single().Path;
                Assert.Equal("recycleService.bat", Path.GetFileName(bat));
                Assert.True(File.Exists(bat));

                Set(panel, "_recycleRecurrence", 1);
                // Registering again with recurrence 1 switches to a daily trigger, and Single
                // shows that the old task was replaced rather than a second one added.
                Assert.True((bool)Call(panel, "StartServiceRecycler"));
                Assert.Equal(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY, RecyclerTasks().Single().Definition.Triggers.Single().Type);

                Call(panel, "DisableServiceRecycler");
                Assert.False(RecyclerTasks().Single().Enabled);

                Call(panel, "StopServiceRecycler");
                Assert.Empty(RecyclerTasks());
            }
        }
    }
}
