using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using AppPaths;
using FileHashing;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRia.Autoruns;
using SelbeRia.Collections;
using Strings;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// Each collector's pass against the server stand-in and, where it starts one, the helper
    /// stand-in, read from what the server received and what the helpers wrote.
    /// </summary>
    public class CollectorTests : IDisposable
    {
        /// <summary>
        /// All test values are written under this HKLM key, and Dispose removes it as a whole tree.
        /// </summary>
        private const string TestKey = @"Software\SelbeRiaTests";
        /// <summary>
        /// The real Run key is not deleted. Only the value named SelbeRiaTests is removed from it
        /// in Dispose.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// This is a made-up SID, used as a user hive under HKEY_USERS for the macro test.
        /// </summary>
        private const string TestUser = "S-1-5-21-SelbeRiaTests";

        /// <summary>
        /// A field initializer runs once per test instance, so every test gets its own server and
        /// folder.
        /// </summary>
        private readonly StandInServer _server = new StandInServer();

        public CollectorTests()
        {
            TestEnvironment.InstallHelpers();
        }

        public void Dispose()
        {
            _server.Dispose();
            // Passing false means a key that a test never created is skipped instead of throwing.
            Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
            Registry.Users.DeleteSubKeyTree(TestUser, false);
            Registry.LocalMachine.OpenSubKey(RunKey, true)?.DeleteValue("SelbeRiaTests", false);
        }

        [Fact]
        public void InventoryRunsTheCollectorForEachKindAndSendsItsResultsWithTheDeviceIp()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            // inventoryInterval in the returned policy is the value that should reach the
            // scheduler.
            _server.Reply("inventory.json", "[{\"policy\":{\"inventoryInterval\":\"15\"}}]");
            // Device information is collected first so that each inventory result can carry the
            // device's IP in gip.
            new DeviceInfoCollector().Collect();

            new InventoryCollector().ThreadCollection();

            var results = _server.Received().Where(b => (string)b["process"] == "inventoryResults").ToList();
            // One result is sent for each kind, in this fixed order, with the older kinds after
            // the current ones.
            Assert.Equal(new[] { "wva4", "wsa4", "wma", "old-wva4", "old-wva3", "old-wsa4", "old-wma" }, results.Select(r => (string)r["json"]["type"]));
            Assert.All(results, r => Assert.Equal(TestEnvironment.DeviceGuid, (string)r["json"]["device_guid"]));
            Assert.All(results, r => Assert.Equal(DeviceInfo.GetInstance().GetIPAddress(), (string)r["json"]["gip"]));
            // The interval is read from the scheduler's private field, named here as it is
            // declared.
            Assert.Equal(15, TestEnvironment.Interval(scheduler, "_inventoryAutorunsCollectInterval"));
        }

        [Fact]
        public void SecuritySoftwareRunsTheScriptsAndReportsEachOne()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            _server.Reply("GetSecuritySoftwareCheckIds.json",
                "[{\"SecuritySoftwareType\":\"mono\",\"CheckType\":{\"AgentCheckInterval\":\"6\",\"Script\":[{\"ScriptName\":\"first\"},{\"ScriptName\":\"second\"}]}}]");

            // Each script in the check is run and reported on its own, so the two scripts give two
            // reports in list order.
            new SecuritySoftware().ThreadCollection();

            var reports = _server.Received().Where(b => (string)b["Operation"] == "SubmitSecuritySoftwareReport").ToList();
            Assert.Equal(new[] { "first", "second" }, reports.Select(r => (string)r["Data"]["ScriptName"]));
            Assert.All(reports, r => Assert.Equal(TestEnvironment.DeviceGuid, (string)r["Data"]["DeviceId"]));
            // The interval of 6 comes from the check's AgentCheckInterval.
            Assert.Equal(6, TestEnvironment.Interval(scheduler, "_securitySoftwareCollectInterval"));
        }

        [Fact]
        public void EventLogHandsTheConfigurationToItsHelper()
        {
            // The SecurityToken setting is passed on to the helper in its config file as Token.
            TestEnvironment.PrepareAgent(_server, "SecurityToken", "token-1");
            _server.Reply("GetEventLogCollectorConfig.json", "[{\"id\":\"el-1\",\"configuration\":{\"id\":[4624,4625]}}]");

            new EventLogCollector().ThreadCollection();

            Assert.Equal("token-1", (string)TestEnvironment.ReadJson("EventLogConfig.json")["Token"]);
            Assert.Equal(new[] { 4624, 4625 }, TestEnvironment.ReadJson("eventoutput.json")["Events"].Select(e => (int)e["EventID"]));
        }

        [Fact]
        public void SysmonWritesTheConfigurationStoresItsHashAndRunsTheExportHelper()
        {
            // The install directory lives under the server's folder, so it is removed together
            // with the server.
            string installDirectory = Path.Combine(_server.Folder, "monitor");
            TestEnvironment.PrepareAgent(_server, "sysmon_log_enabled", "true", "sysmon_install_directory", installDirectory);
            // The sysmon root is emptied so that no stored hash exists and this pass has to treat
            // the settings as new.
            AppPaths2.EmptyFolderContents(AppPaths2.GetSysmonRootDir());
            _server.Reply("GetSysmonLogFilters.json",
                "[{\"LogSourceName\":\"main\",\"LogSourceTag\":{\"ServiceName\":\"Sysmon64\",\"MD5\":\"abc123\",\"ConfigurationContent\":\"<Sysmon/>\"}}]");

            SysmonLogCollector collector = new SysmonLogCollector();
            collector.ThreadCollection();

            Assert.Equal("<Sysmon/>", File.ReadAllText(Path.Combine(installDirectory, "sysmonconfig.xml")));
            // The executable's name comes from the tag's ServiceName with .exe added.
            Assert.True(File.Exists(Path.Combine(installDirectory, "Sysmon64.exe")));
            // The tag's MD5 is stored under HashData in a file named after the log source.
            Assert.Equal("abc123", File.ReadAllText(Path.Combine(AppPaths2.GetSysmonRootDir(), "HashData", "main.txt")));
            Assert.Equal("Sysmon64", (string)TestEnvironment.ReadJson("Config", "sysmon-events.json")["ServiceName"]);

            // The next pass of the same collector sees the settings it recorded as unchanged.
            collector.ThreadCollection();
            // The private _settingsChanged field is read through reflection. After the second pass
            // with the same MD5 it must be false.
            Assert.False((bool)typeof(SysmonLogCollector).GetField("_settingsChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(collector));
        }

        [Fact]
        public void ThorDownloadsThePackageAndRunsTheScannerOnIt()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            // thorTime is deleted so that trace-1 has no recorded run and is due at once.
            AppPaths2.DeleteFile(Path.Combine(AppPaths2.GetExecutingDirectory(), "thorTime"));
            // The publish folder is emptied so that the scanned files can only come from this
            // pass's package.
            AppPaths2.EmptyFolderContents(Path.Combine(AppPaths2.GetExecutingDirectory(), "publish"));
            // The agent's build output holds tmp; the tests' output folder does not.
            Directory.CreateDirectory(Path.Combine(AppPaths2.GetExecutingDirectory(), "tmp"));
            // The PublishedVersion of 20 is the value expected as the Thor interval.
            _server.Reply("GetDomainConfigurationTraces.json",
                "[{\"Success\":\"true\",\"ItemType\":\"DomainConfigurationTrace\",\"ItemId\":\"trace-1\",\"Item0\":{\"PublishedVersion\":\"20\"}}]");
            // The reply names the package folder and one file given in base64.
            _server.Reply("GetDownloadURL.json",
                "{\"payload\":{},\"folder\":\"ThorLatest\",\"Item0FilePath\":\"scan.xml\",\"Item0File\":\"" + Convert.ToBase64String(new byte[] { 60, 47, 62 }) + "\"}");
            string packageFolder = "api/app-download/downloadthorzip/ThorLatest/";
            _server.Reply(packageFolder + "index", "{\"version\":\"7\"}");
            string content = Path.Combine(_server.Folder, "content");
            Directory.CreateDirectory(Path.Combine(content, "thor-latest"));
            File.WriteAllText(Path.Combine(content, "thor-latest", "rules.yar"), "rule r { condition: true }");
            // CreateFromDirectory stores thor-latest/rules.yar inside the zip, and the test later
            // expects it unpacked under publish/ThorLatest.
            ZipFile.CreateFromDirectory(content, Path.Combine(_server.Folder, packageFolder, "package.zip"));

            new ThorAnalysisCollector().ThreadCollection();

            JObject result = TestEnvironment.ReadJson("Thor", "callResult");
            Assert.Equal("trace-1", (string)result["DomainConfigurationId"]);
            string scanned = Path.Combine(AppPaths2.GetExecutingDirectory(), "publish", "ThorLatest", "thor-latest", "rules.yar");
            // The scan result lists each file with its hash, and the test looks up the unpacked
            // rules file by its full path.
            Assert.Equal(FileHasher.ComputeSha256(scanned), (string)result["Files"].Single(f => (string)f["Path"] == scanned)["SHA256"]);
            // The run is recorded in thorTime under the trace id, which decides when the trace is
            // next due.
            Assert.NotNull(TestEnvironment.ReadJson("thorTime")["trace-1"]);
            Assert.Equal(20, TestEnvironment.Interval(scheduler, "_thorCollectInterval"));
        }

        [Fact]
        public void FileAnalysisWritesTheAnalyzerConfigurationForEachItem()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            // The request and task names are the hidden strings' ids, as the collector reads them.
            string command = StringTable.Get(unchecked(1383764664 - 2062257249) ^ -678479405);
            JObject task = new JObject
            {
                { StringTable.Get(-581463989 ^ -581438847), "task-1" },
                { StringTable.Get(341598576 >> 4 ^ 21333727), new JObject
                    {
                        { StringTable.Get(-831017112 ^ -831000696), "12" },
                        { StringTable.Get(1511760631 << 2 ^ 1752101832), new JArray(new JObject { { StringTable.Get(2129065432 >> 1 ^ 1064507430), "item-1" } }) }
                    }
                }
            };
            _server.Reply(command + ".json", new JArray(task).ToString());

            // The private Run is called directly through reflection, so the pass is run without
            // going through ThreadCollection.
            typeof(FileAnalysisCollector).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new FileAnalysisCollector(), null);

            // The analyzer config path is built from a hidden prefix, the item id and a hidden
            // suffix, inside the install directory.
            string configPath = Path.Combine(AppPaths2.GetInstallDirectory(), StringTable.Get(-431427879 ^ -431450613) + "item-1" + StringTable.Get(341598576 >> 4 ^ 21345897));
            Assert.Contains(TestEnvironment.DeviceGuid, File.ReadAllText(configPath));
            // The request the collector sent has to carry the device GUID under its hidden key.
            Assert.Equal(TestEnvironment.DeviceGuid, (string)_server.ReceivedCommand(StringTable.Get(302779448 << 3 ^ -1872730136), command)[StringTable.Get(~1095814697 ^ -1095812918)]);
            // The interval of 12 is the value that was set inside the task.
            Assert.Equal(12, TestEnvironment.Interval(scheduler, "_fileAnalysisCollectInterval"));
        }

        [Fact]
        public void InDepthAnalysisSendsTheProcessesWithTheirSignatureDetails()
        {
            TestEnvironment.PrepareAgent(_server);

            new InDepthAnalysis().ThreadCollection();

            JArray processes = (JArray)_server.ReceivedCommand("Command", "SubmitInDepthAnalysis")["Processes"];
            // The test's own process is sure to be running, so it is picked out by its id.
            JToken runner = processes.First(p => (int)p["Id"] == System.Diagnostics.Process.GetCurrentProcess().Id);
            // The process's signature details must carry the SHA256 of its executable file.
            Assert.Equal(FileHasher.ComputeSha256((string)runner["Path"]), (string)runner["Signature"]["SHA256"]);
        }

        [Fact]
        public void NetworkAdapterTrackingSendsEveryAdapter()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            _server.Reply("GetNetworkAdapterConfig.json", "[{\"interval\":\"4\"}]");

            new NetworkAdapterTrackingCollector().ThreadCollection();

            JArray adapters = (JArray)_server.ReceivedCommand("Command", "SubmitNetworkAdapters")["Adapters"];
            Assert.Contains(adapters, a => (string)a["Type"] == "Loopback" && a["IPv4"].Any(ip => (string)ip == "127.0.0.1"));
            Assert.Equal(4, TestEnvironment.Interval(scheduler, "_networkAdapterCollectInterval"));
        }

        [Fact]
        public void GenericArtifactsCopiesTheMatchingFilesAndReportsThem()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            string folder = Path.Combine(_server.Folder, "artifacts");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // c.txt is the one file that does not match the pattern. b.log is in a subfolder, so
            // the test checks that the match reaches into subfolders.
            foreach (string name in new[] { "a.log", "sub/b.log", "c.txt" })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
            }
            string collected = Path.Combine(AppPaths2.GetOffloadCollectionReadOnlyPath(), "ArtifactsCollected");
            // The collection folder is emptied so that only files copied by this pass are counted.
            AppPaths2.EmptyFolderContents(collected);
            _server.Reply("GetGenericArtifactsConfig.json", new JArray(new JObject { { "interval", "8" }, { "Paths", new JArray(folder + "/*.log") } }).ToString());

            new GenericArtifactsCollector().ThreadCollection();

            // The copies are stored flat, by file name only, so sub/b.log arrives as b.log.
            Assert.Equal(new[] { "a.log", "b.log" }, Directory.GetFiles(collected).Select(Path.GetFileName).OrderBy(n => n));
            // The report lists the source paths, not the paths of the copies.
            Assert.Equal(new[] { Path.Combine(folder, "a.log"), Path.Combine(folder, "sub/b.log") },
                _server.ReceivedCommand("Command", "SubmitGenericArtifacts")["Artifacts"].Select(a => (string)a).OrderBy(a => a));
            Assert.Equal(8, TestEnvironment.Interval(scheduler, "_genericArtifactsJobInterval"));
        }

        [Fact]
        public void SecurityControlComparesEachControlWithTheRegistry()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestKey))
            {
                key.SetValue("On", "1");
                key.SetValue("Off", "0");
            }
            // c1 uses the short hive name and matches its expected value. c2 uses the long name
            // and does not match, since the expected value is 1 and the actual is 0. c3 names an
            // unknown hive.
            _server.Reply("GetSecurityControlConfig.json", new JArray(
                new JObject { { "Id", "c1" }, { "interval", "9" }, { "Hive", "HKLM" }, { "Key", TestKey }, { "ValueName", "On" }, { "Expected", "1" } },
                new JObject { { "Id", "c2" }, { "interval", "10" }, { "Hive", "HKEY_LOCAL_MACHINE" }, { "Key", TestKey }, { "ValueName", "Off" }, { "Expected", "1" } },
                new JObject { { "Id", "c3" }, { "interval", "11" }, { "Hive", "HKXX" } }).ToString());

            new SecurityControlCollector().ThreadCollection();

            JArray controls = (JArray)_server.ReceivedCommand("Command", "SubmitSecurityControls")["Controls"];
            Assert.Equal(new[] { "c1", "c2", "c3" }, controls.Select(c => (string)c["Id"]));
            Assert.Equal(new[] { "1", "0" }, controls.Take(2).Select(c => (string)c["Actual"]));
            Assert.Equal(new[] { true, false }, controls.Take(2).Select(c => (bool)c["Compliant"]));
            // An unknown hive does not stop the pass, and that control is reported with an error
            // that names the hive.
            Assert.Contains("HKXX", (string)controls[2]["Error"]);
            // The scheduler gets 11, which is both the last and the largest interval given, so
            // this check does not show which rule picks it.
            Assert.Equal(11, TestEnvironment.Interval(scheduler, "_securityControlCollectInterval"));
        }

        [Fact]
        public void RemediationJobsWriteEachValueAndReportEachOutcome()
        {
            TestEnvironment.PrepareAgent(_server);
            // j1 writes under a subkey that does not exist yet. j2 names an unknown hive.
            _server.Reply("GetRemediationJobs.json", new JArray(
                new JObject { { "Id", "j1" }, { "Hive", "HKLM" }, { "Key", TestKey + @"\Remediation" }, { "ValueName", "V" }, { "Value", "1" } },
                new JObject { { "Id", "j2" }, { "Hive", "HKXX" }, { "Key", "K" }, { "ValueName", "V" }, { "Value", "1" } }).ToString());

            new RemediationJobs().ThreadCollection();

            JArray results = (JArray)_server.ReceivedCommand("Command", "SubmitRemediationResults")["Results"];
            // Results follow the order of the jobs, and the failed job does not stop the one
            // before it from being written.
            Assert.Equal(new[] { true, false }, results.Select(r => (bool)r["Success"]));
            Assert.Contains("HKXX", (string)results[1]["Error"]);
            // The subkey was created by the job, and the value was written as a string.
            Assert.Equal("1", Registry.LocalMachine.OpenSubKey(TestKey + @"\Remediation").GetValue("V"));
        }

        [Fact]
        public void AutorunsSendsTheRunEntriesWithEnvironmentValuesReplaced()
        {
            Scheduler scheduler = TestEnvironment.PrepareAgent(_server);
            _server.Reply("GetAutorunsConfig.json", "[{\"interval\":\"7\"}]");
            // The variable is set to the same folder that the Run entry's command begins with.
            Environment.SetEnvironmentVariable("SELBERIA_RUN_DIR", "/opt/SelberiaRunDir");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                key.SetValue("SelbeRiaTests", "/opt/SelberiaRunDir/updater.exe --quiet");
            }

            try
            {
                new AutorunsCollector().ThreadCollection();
            }
            finally
            {
                // The variable is cleared in finally so that it cannot leak into other tests if
                // the pass throws.
                Environment.SetEnvironmentVariable("SELBERIA_RUN_DIR", null);
            }

            JToken entry = _server.ReceivedCommand("Command", "SubmitAutoruns")["Autoruns"].Single(a => (string)a["Name"] == "SelbeRiaTests");
            Assert.Equal(RunKey, (string)entry["Key"]);
            // The variable's value is replaced by its name in lower case, wrapped in percent
            // signs, and the rest of the command is kept.
            Assert.Equal("%selberia_run_dir%/updater.exe --quiet", (string)entry["Command"]);
            Assert.Equal(7, TestEnvironment.Interval(scheduler, "_autorunsCollectInterval"));
        }

        /// <summary>
        /// Every Office application of every version under each user hive is reported; a missing
        /// setting reads as 0. Mono's registry gives key names lower-cased.
        /// </summary>
        [Fact]
        public void MacroInfoSendsEachUsersOfficeMacroSettings()
        {
            TestEnvironment.PrepareAgent(_server);
            using (RegistryKey key = Registry.Users.CreateSubKey(TestUser + @"\Software\Microsoft\Office\16.0\Word\Security"))
            {
                // Only Word's VBAWarnings is written, as a DWORD, so Excel and PowerPoint must
                // report 0.
                key.SetValue("VBAWarnings", 2, RegistryValueKind.DWord);
            }

            new MacroInfoCollector().ThreadCollection();

            // The report is filtered to the test user, whose hive name comes back lower-cased.
            var settings = _server.ReceivedCommand("Command", "SubmitMacroInfo")["MacroSettings"].Where(m => (string)m["User"] == TestUser.ToLowerInvariant()).ToList();
            Assert.Equal(new[] { "Word", "Excel", "PowerPoint" }, settings.Select(m => (string)m["Application"]));
            Assert.All(settings, m => Assert.Equal("16.0", (string)m["Version"]));
            Assert.Equal(new long[] { 2, 0, 0 }, settings.Select(m => (long)m["VBAWarnings"]));
        }
    }
}
