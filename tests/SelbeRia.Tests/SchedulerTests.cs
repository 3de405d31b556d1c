/*
 * Drives the service and its Scheduler end to end. A nested subclass exposes the protected start,
 * pause, continue and stop handlers so each test can call them in the order a host would, and the
 * AutoResetEvent given to the base constructor is the signal the tests watch. Settings are
 * rewritten through TestEnvironment before each case, and collector logs are cleared and then read
 * back to show which passes ran. Scheduler.Instance is compared across calls to show that start
 * and continue each replace the shared scheduler. The last two tests check the
 * OffloadCollection.zip that a full pass or a direct collector run leaves in the output folder.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using AppPaths;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelbeRia.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// The service as its host drives it.
        /// </summary>
        class HostedService : SelbeRia
        {
            /// <summary>
            /// Hands the waiter to the base service; the tests read a signal on it as the service
            /// leaving its running state, whether it asked to stop, was paused or was stopped.
            /// </summary>
            public HostedService(AutoResetEvent waiter) : base(waiter)
            {
            }

            public void Begin()
            {
                // Passes an empty argument array, as a host does when the service is started with
                // no arguments.
                OnStart(new string[0]);
            }

            public void Pause()
            {
                OnPause();
            }

            public void Continue()
            {
                OnContinue();
            }

            public void End()
            {
                OnStop();
            }
        }

        /// <summary>
        /// Log sources of every collector a full pass is expected to run; the pass test clears each
        /// one first, so any entry found afterwards can only come from that pass.
        /// </summary>
        static readonly string[] CollectorLogs =
        {
            "SysmonLogCollector", "EventLogCollector", "InDepthAnalysis", "MacroInfoCollector", "AutorunsCollector",
            "InventoryCollector", "SecuritySoftware", "FileAnalysisCollector", "ThorAnalysisCollector",
            "NetworkAdapterTrackingCollector", "SecurityControlCollector", "RemediationJobs", "GenericArtifactsCollector"
        };

        [Fact]
        public void WithoutUseServerTheServiceIsAskedToStopAndWithItNot()
        {
            // With use_server absent, the started service must signal the waiter within five
            // seconds, which the test takes as the service asking to be stopped.
            TestEnvironment.WriteSettings(null, "device_guid", "");
            AutoResetEvent waiter = new AutoResetEvent(false);
            new HostedService(waiter).Begin();
            Assert.True(waiter.WaitOne(5000));

            // With use_server set to true the service must keep running, so there is no signal
            // within three seconds, and End then stops it so its scheduler does not run on into
            // later tests.
            TestEnvironment.WriteSettings(null, "device_guid", "", "use_server", "true");
            waiter = new AutoResetEvent(false);
            HostedService service = new HostedService(waiter);
            service.Begin();
            Assert.False(waiter.WaitOne(3000));
            service.End();
        }

        [Fact]
        public void TheServiceStartsPausesContinuesAndStopsItsScheduler()
        {
            TestEnvironment.WriteSettings(null, "device_guid", "", "use_server", "true");
            // Cleared so the closing ReadLog counts only the give-up lines of the two schedulers
            // this test starts.
            TestEnvironment.ClearLog("GenericArtifactsCollector");
            AutoResetEvent waiter = new AutoResetEvent(false);
            HostedService service = new HostedService(waiter);
            Scheduler before = Scheduler.Instance;

            service.Begin();
            Scheduler started = Scheduler.Instance;
            // Begin must place a new scheduler in the shared Instance; WaitOne(0) checks the
            // waiter without blocking, so false means nothing signalled.
            Assert.NotSame(before, started);
            Assert.False(waiter.WaitOne(0));

            service.Pause();
            // Pause is expected to signal at once, and this WaitOne consumes that signal, which is
            // why the check after Continue can expect false.
            Assert.True(waiter.WaitOne(0));

            service.Continue();
            // Continue builds a fresh scheduler instead of resuming the old one, so Instance
            // changes again.
            Assert.NotSame(started, Scheduler.Instance);
            Assert.False(waiter.WaitOne(0));

            service.End();
            Assert.True(waiter.WaitOne(0));

            // Both schedulers' passes, which end with this collector, are over before the next test.
            TestEnvironment.ReadLog("GenericArtifactsCollector", "Giving up", 2);
        }

        [Fact]
        public void APassRunsEveryCollectorAndPacksTheOffloadCollection()
        {
            TestEnvironment.WriteSettings(null, "device_guid", "", "use_server", "true");
            // The zip is deleted first, so finding it after the pass proves that this pass created
            // it.
            string zip = Path.Combine(AppPaths2.GetOutputPath(), "OffloadCollection.zip");
            AppPaths2.DeleteFile(zip);
            foreach (string source in CollectorLogs)
            {
                TestEnvironment.ClearLog(source);
            }

            // A scheduler built directly with null and false, outside the service; after Start,
            // every collector log must give a non-empty result when read for text containing "::".
            Scheduler scheduler = new Scheduler(null, false);
            scheduler.Start();
            try
            {
                Assert.All(CollectorLogs, source => Assert.NotEqual("", TestEnvironment.ReadLog(source, "::")));
                Assert.True(File.Exists(zip));
            }
            finally
            {
                // Stop runs even when an assertion fails, so this scheduler's work does not carry
                // into other tests.
                scheduler.Stop();
            }
        }

        [Fact]
        public void TheInventoryPassPacksTheSettingsAndThisDevicesDetails()
        {
            // There is no use_server here because the collectors are run by hand, not through the
            // scheduler.
            TestEnvironment.WriteSettings(null, "device_guid", "guid-1");
            string zip = Path.Combine(AppPaths2.GetOutputPath(), "OffloadCollection.zip");
            Directory.CreateDirectory(AppPaths2.GetOffloadCollectionReadOnlyPath());
            // A file placed in the read-only offload folder must reappear under ReadOnly/ in the
            // zip.
            File.WriteAllText(Path.Combine(AppPaths2.GetOffloadCollectionReadOnlyPath(), "kept.txt"), "kept");

            // The settings and device collectors run first and CreateOffloadCollectionFile then
            // packs their output; in this order the zip holds settings.json and deviceinfo.json.
            new SettingsCollector().Collect();
            new DeviceInfoCollector().Collect();
            AppPaths2.CreateOffloadCollectionFile();

            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                JObject settings = JObject.Parse(new StreamReader(archive.GetEntry("settings.json").Open()).ReadToEnd());
                JObject device = JObject.Parse(new StreamReader(archive.GetEntry("deviceinfo.json").Open()).ReadToEnd());
                Assert.Equal("guid-1", (string)settings["device_guid"]);
                // The device record must carry the local host name, repeat the device_guid from
                // settings as guid, and list at least one MAC address.
                Assert.Equal(Dns.GetHostName(), (string)device["hostname"]);
                Assert.Equal("guid-1", (string)device["guid"]);
                Assert.NotEmpty(device["macaddresses"]);
                Assert.NotNull(archive.GetEntry("ReadOnly/kept.txt"));
            }
        }
    }
}
