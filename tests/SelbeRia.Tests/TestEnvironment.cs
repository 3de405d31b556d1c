using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AppPaths;
using Newtonsoft.Json.Linq;
using Xunit;

// The agent keeps its settings, folders and instances process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeRia.Tests
{
    /// <summary>
    /// The agent as the tests run it: its install folder is the test output folder, its settings
    /// the shipped settings.json with the test's changes.
    /// </summary>
    static class TestEnvironment
    {
        public static readonly string RepoRoot = FindRepoRoot();

        static string FindRepoRoot()
        {
            string folder = AppPaths2.GetInstallFolder();
            while (!File.Exists(Path.Combine(folder, "SelbeRia.slnx")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        /// <summary>
        /// Writes the shipped settings with the given keys changed; every server address points at
        /// the given stand-in.
        /// </summary>
        public static void WriteSettings(StandInServer server, params string[] keysAndValues)
        {
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(RepoRoot, "src", "settings.json")));
            foreach (JProperty property in settings.Properties().ToList())
            {
                string value = property.Value.ToString();
                if (server != null && value.StartsWith("http://127.0.0.1:8085/"))
                {
                    property.Value = value.Replace("http://127.0.0.1:8085/", server.Prefix);
                }
            }
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                settings[keysAndValues[i]] = keysAndValues[i + 1];
            }
            string path = Path.Combine(AppPaths2.GetInstallFolder(), "settings.json");
            File.WriteAllText(path, settings.ToString());
            Stamp(path);
        }

        private static DateTime _lastStamp = DateTime.UtcNow;

        /// <summary>
        /// Gives the file a write time of its own, a second past the last one, so that the
        /// settings are read again however fast the tests write them.
        /// </summary>
        public static void Stamp(string path)
        {
            _lastStamp = (DateTime.UtcNow > _lastStamp ? DateTime.UtcNow : _lastStamp).AddSeconds(1);
            File.SetLastWriteTimeUtc(path, _lastStamp);
        }

        public const string DeviceGuid = "11111111-2222-3333-4444-555555555555";

        /// <summary>
        /// Settings for a collector's run against the server stand-in, and the Scheduler whose
        /// interval setters the collectors call.
        /// </summary>
        public static Scheduler PrepareAgent(StandInServer server, params string[] keysAndValues)
        {
            WriteSettings(server, new[] { "device_guid", DeviceGuid }.Concat(keysAndValues).ToArray());
            return new Scheduler();
        }

        /// <summary>
        /// One of the Scheduler's private interval fields.
        /// </summary>
        public static int Interval(Scheduler scheduler, string field)
        {
            return (int)typeof(Scheduler).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scheduler);
        }

        public static JObject ReadJson(params string[] pathParts)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(new[] { AppPaths2.GetInstallFolder() }.Concat(pathParts).ToArray())));
        }

        /// <summary>
        /// Copies the helper stand-in into the agent folder under every name the agent starts.
        /// </summary>
        public static void InstallHelpers()
        {
            Run("bash", Path.Combine(RepoRoot, "stubs", "install") + " " + AppPaths2.GetInstallFolder());
        }

        public static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public static void ClearLog(string source)
        {
            AppPaths2.EmptyFolderContents(Path.Combine(AppPaths2.GetLogsDirectory(), source));
        }

        /// <summary>
        /// The log text of one source, once its writer has saved the expected text (every two
        /// seconds) the given number of times, or after ten seconds.
        /// </summary>
        public static string ReadLog(string source, string expected, int times = 1)
        {
            string folder = Path.Combine(AppPaths2.GetLogsDirectory(), source);
            string text = "";
            for (int i = 0; i < 40 && text.Split(new[] { expected }, StringSplitOptions.None).Length <= times; i++)
            {
                Thread.Sleep(250);
                text = Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText)) : "";
            }
            return text;
        }
    }

    /// <summary>
    /// The server stand-in (stubs/Server) run on a free port of 127.0.0.1 with a folder of reply
    /// files of its own.
    /// </summary>
    sealed class StandInServer : IDisposable
    {
        private readonly Process _process;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public string Prefix { get; }

        public StandInServer()
        {
            Directory.CreateDirectory(Folder);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            string server = Directory.GetFiles(Path.Combine(TestEnvironment.RepoRoot, "stubs", "Server", "bin"), "Server.exe", SearchOption.AllDirectories).First();
            _process = Process.Start(new ProcessStartInfo("mono", server + " " + Prefix + " " + Folder) { UseShellExecute = false, RedirectStandardOutput = true });
            _process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// The reply to a POST whose body has this value, or the file a GET of this path answers.
        /// </summary>
        public void Reply(string name, string content)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// The bodies of the POSTs received so far.
        /// </summary>
        public List<JObject> Received()
        {
            string file = Path.Combine(Folder, "received.jsonl");
            return File.Exists(file) ? File.ReadAllLines(file).Select(l => (JObject)JObject.Parse(l)["body"]).ToList() : new List<JObject>();
        }

        public JObject ReceivedCommand(string key, string value)
        {
            return Received().LastOrDefault(b => (string)b[key] == value);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
