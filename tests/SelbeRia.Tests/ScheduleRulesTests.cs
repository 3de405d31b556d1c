/*
 * Tests the private scheduling rules through reflection. It checks when a file analysis task or a
 * Thor trace is due, given its last recorded run, its frequency and an optional time window. It
 * also checks where the event log and sysmon passes stop before doing any work. Each due check
 * first deletes the file that holds the last run times, so the first call sees a task that has
 * never run. Later calls either save a run through the collector or write one two days back with
 * WriteLastRun.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using AppPaths;
using Newtonsoft.Json.Linq;
using SelbeRia.Collections;
using Strings;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// When the file analysis and Thor tasks are due, where the event log and sysmon passes stop
    /// early, and that the event log pass goes on past an invalid configuration.
    /// </summary>
    public class ScheduleRulesTests
    {
        /// <summary>
        /// Calls a private instance method by name and unboxes its result as a bool. It throws if
        /// the method is not found.
        /// </summary>
        static bool Invoke(object collector, string method, params object[] arguments)
        {
            return (bool)collector.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(collector, arguments);
        }

        /// <summary>
        /// Writes a last-run file holding one task whose time key is set to the given moment in
        /// UTC, in the agent's JSON time form. The folder is created first.
        /// </summary>
        static void WriteLastRun(string file, string task, string timeKey, DateTime when)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, new JObject { { task, new JObject { { timeKey, DateTimeExt.ToJSONTime(when.ToUniversalTime()) } } } }.ToString());
        }

        [Fact]
        public void AFileAnalysisTaskIsDueByItsFrequencyAndWindow()
        {
            // Default settings are written so that this test does not depend on what an earlier
            // test left behind.
            TestEnvironment.WriteSettings(null);
            FileAnalysisCollector collector = new FileAnalysisCollector();
            // The frequencies and the run time's key are hidden strings, named by their ids.
            string monthly = StringTable.Get(-1362597537 ^ -1362619325);
            string weekly = StringTable.Get(545687338 ^ 545716758);
            string daily = StringTable.Get(-1903544596 ^ -1903539274);
            string lastRunFile = Path.Combine(AppPaths2.GetDataDirectory(), StringTable.Get(~607834480 ^ -607822987));
            AppPaths2.DeleteFile(lastRunFile);

            // With no last-run file the task counts as never run, so even the monthly frequency is
            // due.
            Assert.True(Invoke(collector, "ShouldRun", "t", monthly, null));

            collector.GetType().GetMethod("SaveLastRunTime", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(collector, new object[] { "t" });
            // After a run saved just now, the daily frequency is not yet due.
            Assert.False(Invoke(collector, "ShouldRun", "t", daily, null));
            // An unknown frequency with an empty window is still due, even right after a run.
            Assert.True(Invoke(collector, "ShouldRun", "t", "other", ""));

            // A run two days back makes the daily frequency due but not the weekly one.
            WriteLastRun(lastRunFile, "t", StringTable.Get(1902134173 ^ 1902166943), DateTime.Now.AddDays(-2));
            Assert.True(Invoke(collector, "ShouldRun", "t", daily, null));
            Assert.False(Invoke(collector, "ShouldRun", "t", weekly, null));
            // A window that cannot be read as a time range makes the task not due, even when the
            // frequency says it is.
            Assert.False(Invoke(collector, "ShouldRun", "t", daily, "no window"));
        }

        [Fact]
        public void AThorTraceIsDueByItsScheduleAndWindow()
        {
            ThorAnalysisCollector collector = new ThorAnalysisCollector();
            string timeFile = Path.Combine(AppPaths2.GetExecutingDirectory(), "thorTime");
            AppPaths2.DeleteFile(timeFile);

            // With no thorTime file the trace has never run, so it is due.
            Assert.True(Invoke(collector, "isDomainConfigurationActive", "t", "Daily", null));

            WriteLastRun(timeFile, "t", "LocalLastExecution", DateTime.Now.AddDays(-2));
            // With the last run two days back, the Test and Daily schedules are due and Weekly is
            // not.
            Assert.True(Invoke(collector, "isDomainConfigurationActive", "t", "Test", null));
            Assert.False(Invoke(collector, "isDomainConfigurationActive", "t", "Weekly", null));
            Assert.True(Invoke(collector, "isDomainConfigurationActive", "t", "Daily", null));
            Assert.True(Invoke(collector, "isDomainConfigurationActive", "t", "Other", ""));
            Assert.False(Invoke(collector, "isDomainConfigurationActive", "t", "Test", "no window"));
            string format = "yyyy-MM-ddTHH:mm:ss.fff";
            // The window runs from one hour before now to one hour after, in the form start-end.
            // For example, at 10:00 it runs from 09:00 to 11:00, so now falls inside and the trace
            // is due.
            string window = DateTime.Now.AddHours(-1).ToString(format, CultureInfo.InvariantCulture) + "-" + DateTime.Now.AddHours(1).ToString(format, CultureInfo.InvariantCulture);
            Assert.True(Invoke(collector, "isDomainConfigurationActive", "t", "Test", window));
        }

        [Fact]
        public void TheEventLogPassStopsWithoutAGuidAndSkipsAnInvalidConfiguration()
        {
            using (StandInServer server = new StandInServer())
            {
                TestEnvironment.InstallHelpers();
                TestEnvironment.WriteSettings(server, "device_guid", "");
                new EventLogCollector().ThreadCollection();
                // With an empty device GUID the pass stops before sending any request.
                Assert.Empty(server.Received());

                TestEnvironment.WriteSettings(server, "device_guid", TestEnvironment.DeviceGuid);
                server.Reply("GetEventLogCollectorConfig.json", "[{\"id\":\"bad\",\"configuration\":{\"id\":4624}},{\"id\":\"good\",\"configuration\":{\"id\":[1]}}]");
                // The old config file is deleted so that the one read back can only have come from
                // this pass.
                AppPaths2.DeleteFile(Path.Combine(AppPaths2.DebugPath(), "EventLogConfig.json"));
                new EventLogCollector().ThreadCollection();
                // The one request is the config fetch. The "bad" entry, whose id is a number
                // instead of an array, is skipped, and the "good" entry is written.
                Assert.Single(server.Received());
                Assert.Equal(JArray.Parse("[1]"), TestEnvironment.ReadJson("EventLogConfig.json")["Configuration"]["id"], JToken.EqualityComparer);
            }
        }

        [Fact]
        public void TheSysmonPassStopsWhenDisabledWithoutAGuidAndAtASourceWithoutATag()
        {
            using (StandInServer server = new StandInServer())
            {
                TestEnvironment.WriteSettings(server, "sysmon_log_enabled", "false");
                new SysmonLogCollector().ThreadCollection();
                TestEnvironment.WriteSettings(server, "device_guid", "");
                new SysmonLogCollector().ThreadCollection();
                // Neither the disabled pass nor the pass with no GUID sent anything.
                Assert.Empty(server.Received());

                TestEnvironment.WriteSettings(server, "sysmon_install_directory", Path.Combine(server.Folder, "monitor"));
                server.Reply("GetSysmonLogFilters.json", "[{\"LogSourceName\":\"untagged\"},{\"LogSourceName\":\"tagged\",\"LogSourceTag\":{\"MD5\":\"1\"}}]");
                // The sysmon root is emptied so that a hash file for the tagged source could only
                // come from this pass.
                AppPaths2.EmptyFolderContents(AppPaths2.GetSysmonRootDir());
                new SysmonLogCollector().ThreadCollection();
                Assert.Single(server.Received());
                // The untagged source is listed first and ends the pass, so the tagged source
                // after it is never handled and no hash file is written for it.
                Assert.False(File.Exists(Path.Combine(AppPaths2.GetSysmonRootDir(), "HashData", "tagged.txt")));
            }
        }
    }
}
