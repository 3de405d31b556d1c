using System;
using System.IO;
using AppPaths;
using FileHashing;
using Logging;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>
    /// What the collectors rest on: the server switch, the signature checks, the logs and the
    /// settings.
    /// </summary>
    public class AgentServicesTests
    {
        /// <summary>
        /// A server that does not answer makes the client move to the next data collection server
        /// (setting "146"), which falls back to the default one (setting "296") when its address
        /// cannot be built, and the call is tried there. Where the addresses can be built, each
        /// switch moves on to the next server of the list.
        /// </summary>
        [Fact]
        public void AServerThatDoesNotAnswerSwitchesToTheDefaultServer()
        {
            using (StandInServer server = new StandInServer())
            {
                TestEnvironment.WriteSettings(server, "296", server.Prefix + "default", "146", "backup");
                // The current server and its change time are statics. They are cleared first so
                // that a switch made by an earlier test cannot make these asserts pass.
                DataCollectionServers.CurrentServer = "";
                DataCollectionServers.LastServerChangedTime = null;
                try
                {
                    // Nothing listens on port 1, so the first call fails and forces the switch.
                    // The test passes only if the same call is then tried again on the new server.
                    ApiResult result = new APIClient("http://127.0.0.1:1/dead").Call(new JObject { { "Command", "Ping" } });

                    Assert.True(result.Success);
                    Assert.Equal(server.Prefix + "default", DataCollectionServers.CurrentServer);
                    Assert.NotNull(DataCollectionServers.LastServerChangedTime);
                    Assert.NotNull(server.ReceivedCommand("Command", "Ping"));

                    // With a list of three names and a default under api/, an address can be built
                    // for each name. Each switch should then move to the next name in order.
                    TestEnvironment.WriteSettings(server, "296", server.Prefix + "api/default", "146", "alpha,beta,gamma");
                    DataCollectionServers.CurrentServer = "";
                    foreach (string name in new[] { "alpha", "beta", "gamma" })
                    {
                        DataCollectionServers.ChangeCurrentServer();
                        Assert.Contains(name, DataCollectionServers.CurrentServer);
                    }
                }
                finally
                {
                    // Putting the statics back in finally stops a failed assert from leaving a
                    // server that other tests would pick up.
                    DataCollectionServers.CurrentServer = "";
                    DataCollectionServers.LastServerChangedTime = null;
                }
            }
        }

        [Fact]
        public void SignatureDetailsComeFromTheToolThenFromItsCache()
        {
            TestEnvironment.InstallHelpers();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            // The file's content is its own random path, so its hash is new on every run. That
            // guarantees the cache has no entry yet and the tool has to be run.
            File.WriteAllText(file, file);
            string tool = Path.Combine(GlobalSettings.DIR_3RDPARTY, "sigcheck64.exe");
            try
            {
                JObject result = SigCheckHelper.GetSigcheckResultFromCache(file);
                Assert.Equal(FileHasher.ComputeSha256(file), (string)result["SHA256"]);
                Assert.Equal(FileHasher.ComputeMd5(file), (string)result["MD5"]);
                Assert.Equal("Unsigned", (string)result["Verified"]);
                // The cache is also saved to config/sigcheck/cache.json, with the file's SHA256 as
                // the key.
                JObject saved = JObject.Parse(File.ReadAllText(Path.Combine(GlobalSettings.DIR_CONFIG, "sigcheck", "cache.json")));
                Assert.NotNull(saved[FileHasher.ComputeSha256(file)]);

                // Once the tool is deleted, a second lookup can only succeed from the cache.
                // Assert.Same also requires the very same JObject back, not an equal copy.
                File.Delete(tool);
                Assert.Same(result, SigCheckHelper.GetSigcheckResultFromCache(file));
            }
            finally
            {
                File.Delete(file);
                // The helpers are installed again because this test deleted the tool that other
                // tests still need.
                TestEnvironment.InstallHelpers();
            }
        }

        [Fact]
        public void LogsAreWrittenPerSourceAndDebugOnlyMessagesAreDropped()
        {
            // A new mark on each run keeps lines left in the log by earlier runs from matching.
            string mark = Guid.NewGuid().ToString("N");

            // A true third argument marks the message as debug-only, and this message must not
            // appear in the log.
            AVLog.Log(LogSource.CleanupJobs, "debug " + mark, true);
            AVLog.Log(LogSource.CleanupJobs, "kept " + mark, false);
            Logger.Log("Where", "agent " + mark, false);

            string text = TestEnvironment.ReadLog("CleanupJobs", "kept " + mark);
            Assert.Contains("CleanupJobs::kept " + mark, text);
            Assert.DoesNotContain("debug " + mark, text);
            // Each source writes to its own folder, in a file whose name carries the local date in
            // yyyy-MM-dd form.
            Assert.True(File.Exists(Path.Combine(AppPaths2.GetLogsDirectory(), "CleanupJobs", "CleanupJobs_FilePath_History_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt")));
            // Logger.Log writes to the Agent log, and each line is prefixed "Agent::" and then the
            // given location.
            Assert.Contains("Agent::Where: agent " + mark, TestEnvironment.ReadLog("Agent", mark));
        }

        [Fact]
        public void SettingsAreReadAgainWhenTheFileChangesAndABadFileKeepsTheLastGoodOnes()
        {
            // The SettingsProvider log is cleared so that the later check for the read error
            // cannot match a line from an earlier run.
            TestEnvironment.ClearLog("SettingsProvider");
            TestEnvironment.WriteSettings(null, "use_server", "first");
            Assert.Equal("first", SettingsProvider.GetInstance().GetSetting("use_server"));
            // inventory_collect_interval was not written by the test, yet it still reads "10". A
            // key that is known nowhere reads as null.
            Assert.Equal("10", SettingsProvider.GetInstance().GetSetting("inventory_collect_interval"));
            Assert.Null(SettingsProvider.GetInstance().GetSetting("missing"));

            TestEnvironment.WriteSettings(null, "use_server", "second");
            // The singleton gives the new value with no restart, because it reads the file again
            // once the file has changed.
            Assert.Equal("second", SettingsProvider.GetInstance().GetSetting("use_server"));

            string path = Path.Combine(AppPaths2.GetInstallFolder(), "settings.json");
            File.WriteAllText(path, "{ not json");
            // The file is stamped so that the provider sees it as changed and tries to read the
            // broken JSON.
            TestEnvironment.Stamp(path);
            // The failed read keeps the last good values instead of clearing them, and it writes
            // an error to the SettingsProvider log.
            Assert.Equal("second", SettingsProvider.GetInstance().GetSetting("use_server"));
            Assert.Contains("Could not read settings file", TestEnvironment.ReadLog("SettingsProvider", "Could not read settings file"));
            // The default settings are written back so that later tests do not start from a broken
            // file.
            TestEnvironment.WriteSettings(null);
        }
    }
}
