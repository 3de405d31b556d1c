// Stand-in for the outside helper programs the agent starts, for running the agent off Windows.
// The same assembly is copied under each helper's file name (see stubs/install) and acts by that
// name: it reads the file it is handed and writes the outputs that file names, computed from the
// input and this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Helper
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            try
            {
                if (Is(name, "AssetCollector.exe"))
                {
                    return AssetCollector(args);
                }
                if (Is(name, "Runner.exe"))
                {
                    return Runner(args);
                }
                // The event-log helper is known only by the end of its file name.
                if (name.EndsWith("EventLogS.EXE", StringComparison.OrdinalIgnoreCase))
                {
                    return EventLogHelper(args);
                }
                if (Is(name, "ThorScanner.exe"))
                {
                    return ThorScanner(args);
                }
                if (Is(name, "sysmonconfig-export.xml"))
                {
                    return SysmonExport(args);
                }
                if (Is(name, "Sysmon64.exe"))
                {
                    return Sysmon(args);
                }
                if (Is(name, "sigcheck64.exe"))
                {
                    return SigCheck(args);
                }

                Console.Error.WriteLine(
                    name + ": unknown helper name; copy this program as AssetCollector.exe, Runner.exe, "
                    + "<...>EventLogS.EXE, ThorScanner.exe, sysmonconfig-export.xml, Sysmon64.exe or sigcheck64.exe");
                return 1;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(name + ": " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// AssetCollector.exe "settings": writes the inventory results and appends to the log.
        /// </summary>
        private static int AssetCollector(string[] args)
        {
            JObject settings = ReadJson(Arg(args, 0, "AssetCollector.exe \"<settings path>\""));
            string resultsPath = Need(settings, "results_path");
            List<string> processes = RunningProcessNames();

            JObject results = new JObject();
            results.Add("type", settings["type"]);
            results.Add("device_guid", settings["device_guid"]);
            results.Add("hostname", Environment.MachineName);
            results.Add("os", Environment.OSVersion.ToString());
            results.Add("collected_at", Now());
            results.Add("processes", new JArray(processes));
            WriteJson(resultsPath, results);

            string logsPath = (string)settings["logs_path"];
            if (!string.IsNullOrEmpty(logsPath))
            {
                AppendLine(logsPath, Now() + " " + (string)settings["type"] + ": " + processes.Count + " processes written to " + resultsPath);
            }
            return 0;
        }

        /// <summary>
        /// Runner.exe "config": one result file per script of the check, plus all of them in
        /// OutputJson. A script counts as running when a process name contains the software type.
        /// </summary>
        private static int Runner(string[] args)
        {
            JObject config = ReadJson(Arg(args, 0, "Runner.exe \"<config path>\""));
            JObject packet = JObject.Parse(Need(config, "Packet"));
            string scriptsDir = Path.GetFullPath(Need(config, "ConfigPath"));
            string softwareType = (string)packet["SecuritySoftwareType"] ?? "";

            List<string> matching = new List<string>();
            if (softwareType.Length > 0)
            {
                matching = RunningProcessNames()
                    .Where(p => p.IndexOf(softwareType, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }

            Directory.CreateDirectory(scriptsDir);
            JArray all = new JArray();
            JArray scripts = packet["CheckType"]?["Script"] as JArray ?? new JArray();
            foreach (JToken script in scripts)
            {
                string scriptName = (string)script["ScriptName"];
                string scriptPath = Path.GetFullPath(Path.Combine(scriptsDir, scriptName + ".json"));
                // A name that leads out of the scripts folder is not written.
                if (!scriptPath.StartsWith(scriptsDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("Runner.exe: skipped script name outside the scripts folder: " + scriptName);
                    continue;
                }

                JObject result = new JObject();
                result.Add("ScriptName", scriptName);
                result.Add("SecuritySoftwareType", softwareType);
                result.Add("CheckedAt", Now());
                result.Add("Running", matching.Count > 0);
                result.Add("Processes", new JArray(matching));
                WriteJson(scriptPath, result);
                all.Add(result);
            }

            string outputJson = (string)config["OutputJson"];
            if (!string.IsNullOrEmpty(outputJson))
            {
                WriteJson(outputJson, all);
            }
            return 0;
        }

        /// <summary>
        /// The event-log helper, -i "args": one event per configured id, and a log line.
        /// </summary>
        private static int EventLogHelper(string[] args)
        {
            if (args.Length < 2 || args[0] != "-i")
            {
                throw new ArgumentException("usage: -i \"<arg file>\"");
            }
            JObject arg = ReadJson(args[1]);
            string outputFile = Need(arg, "OutputFile");
            JArray ids = arg["Configuration"]?["id"] as JArray ?? new JArray();

            JArray events = new JArray();
            foreach (JToken id in ids)
            {
                JObject record = new JObject();
                record.Add("EventID", id);
                record.Add("Machine", Environment.MachineName);
                record.Add("TimeCreated", Now());
                events.Add(record);
            }

            JObject output = new JObject();
            output.Add("Id", arg["Id"]);
            output.Add("Machine", Environment.MachineName);
            output.Add("CollectedAt", Now());
            output.Add("Events", events);
            WriteJson(outputFile, output);

            string logFile = (string)arg["OutputLogFile"];
            if (!string.IsNullOrEmpty(logFile))
            {
                AppendLine(logFile, Now() + " wrote " + events.Count + " events to " + outputFile);
            }
            return 0;
        }

        /// <summary>
        /// ThorScanner.exe "marker": hashes every file of the unpacked package folder.
        /// </summary>
        private static int ThorScanner(string[] args)
        {
            string markerPath = Path.GetFullPath(Arg(args, 0, "ThorScanner.exe \"<marker path>\""));
            JObject marker = ReadJson(markerPath);
            string resultPath = Need(marker, "dicom_ip");
            string scanFolder = (string)marker["ic_ip"];
            JObject configuration = marker["ConfigurationJson"] as JObject ?? new JObject();

            JArray files = new JArray();
            if (!string.IsNullOrEmpty(scanFolder) && Directory.Exists(scanFolder))
            {
                string[] paths = Directory.GetFiles(scanFolder, "*", SearchOption.AllDirectories);
                Array.Sort(paths, StringComparer.Ordinal);
                foreach (string path in paths)
                {
                    JObject file = new JObject();
                    file.Add("Path", path);
                    file.Add("SHA256", Hash(SHA256.Create(), path));
                    files.Add(file);
                }
            }

            JObject result = new JObject();
            result.Add("DomainConfigurationId", configuration["DomainConfigurationId"]);
            result.Add("device_ip", marker["device_ip"]);
            result.Add("ScannedAt", Now());
            result.Add("Files", files);
            WriteJson(resultPath, result);

            string previousConfig = (string)marker["previous_config"];
            if (!string.IsNullOrEmpty(previousConfig))
            {
                WriteJson(previousConfig, configuration);
            }

            string trace = (string)marker["ExecutionTrace"];
            if (!string.IsNullOrEmpty(trace))
            {
                AppendLine(
                    Path.Combine(Path.GetDirectoryName(markerPath), trace),
                    Now() + " scanned " + files.Count + " files under " + scanFolder + ", result in " + resultPath);
            }
            return 0;
        }

        /// <summary>
        /// sysmonconfig-export.xml "options": there is no monitor service here, so no events.
        /// </summary>
        private static int SysmonExport(string[] args)
        {
            JObject options = ReadJson(Arg(args, 0, "sysmonconfig-export.xml \"<options path>\""));
            string outputFile = Need(options, "OutputFile");

            JObject output = new JObject();
            output.Add("ServiceName", options["ServiceName"]);
            output.Add("Environment", options["Environment"]);
            output.Add("Machine", Environment.MachineName);
            output.Add("ExportedAt", Now());
            output.Add("Events", new JArray());
            WriteJson(outputFile, output);

            string errorLog = (string)options["ErrorLogFile"];
            if ((bool?)options["CreateErrorLog"] == true && !string.IsNullOrEmpty(errorLog))
            {
                File.WriteAllText(
                    errorLog,
                    Now() + " service '" + (string)options["ServiceName"] + "' was not found on " + Environment.MachineName + Environment.NewLine);
            }
            return 0;
        }

        /// <summary>
        /// Sysmon64.exe -accepteula -i "config" | -c "config" | -u force: says what it would do.
        /// </summary>
        private static int Sysmon(string[] args)
        {
            // For -i, -c and -u the real Sysmon64.exe installs, reconfigures or removes its driver
            // and service. This stub only prints what it would do and changes nothing on the
            // machine.
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "-i" || args[i] == "-c") && i + 1 < args.Length)
                {
                    string config = args[i + 1];
                    Console.WriteLine(
                        "Sysmon64.exe: would " + (args[i] == "-i" ? "install the monitor with " : "apply the configuration ")
                        + config + " (" + new FileInfo(config).Length + " bytes, SHA256 " + Hash(SHA256.Create(), config) + ")");
                    return 0;
                }
                if (args[i] == "-u")
                {
                    Console.WriteLine("Sysmon64.exe: would uninstall the monitor" + (i + 1 < args.Length ? " (" + args[i + 1] + ")" : ""));
                    return 0;
                }
            }
            throw new ArgumentException("usage: -accepteula -i \"<config>\" | -c \"<config>\" | -u force");
        }

        /// <summary>
        /// sigcheck64.exe -nobanner [-h] [-ct] "file": a header line and one data line, separated by
        /// tabs with -ct and by commas otherwise; the hash columns come only with -h.
        /// </summary>
        private static int SigCheck(string[] args)
        {
            string file = args.LastOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
            if (file == null)
            {
                throw new ArgumentException("usage: -nobanner [-h] [-ct] \"<file>\"");
            }

            string company = "";
            string description = "";
            string product = "";
            string version = "";
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                company = info.CompanyName;
                description = info.FileDescription;
                product = info.ProductName;
                version = info.FileVersion;
            }
            catch (Exception)
            {
                // Left as "n/a" below.
            }

            List<string> headers = new List<string> { "Verified", "Date", "Publisher", "Company", "Description", "Product", "File version" };
            // Verified is always "Unsigned" and Publisher always "n/a" here, whatever the file.
            // The real sigcheck64.exe checks the file's Authenticode signature and reports a
            // signed file as "Signed", with its signer.
            List<string> values = new List<string>
            {
                "Unsigned",
                File.GetLastWriteTime(file).ToString("h:mm tt M/d/yyyy", CultureInfo.InvariantCulture),
                "n/a",
                OrNa(company),
                OrNa(description),
                OrNa(product),
                OrNa(version)
            };
            if (args.Contains("-h"))
            {
                headers.AddRange(new[] { "MD5", "SHA1", "SHA256" });
                values.AddRange(new[] { Hash(MD5.Create(), file), Hash(SHA1.Create(), file), Hash(SHA256.Create(), file) });
            }

            string separator = args.Contains("-ct") ? "\t" : ",";
            Console.WriteLine(string.Join(separator, headers));
            Console.WriteLine(string.Join(separator, values.Select(v => "\"" + v + "\"")));
            return 0;
        }

        private static bool Is(string name, string expected)
        {
            return string.Equals(name, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string Arg(string[] args, int index, string usage)
        {
            if (args.Length <= index)
            {
                throw new ArgumentException("usage: " + usage);
            }
            return args[index];
        }

        private static JObject ReadJson(string path)
        {
            return JObject.Parse(File.ReadAllText(path));
        }

        /// <summary>
        /// A member that must be there and not blank.
        /// </summary>
        private static string Need(JObject obj, string key)
        {
            string value = (string)obj[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidDataException("input has no " + key);
            }
            return value;
        }

        private static void WriteJson(string path, JToken value)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, value.ToString(Formatting.Indented));
        }

        private static void AppendLine(string path, string line)
        {
            File.AppendAllText(path, line + Environment.NewLine);
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        private static string OrNa(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "n/a" : value;
        }

        /// <summary>
        /// Upper-case hex, as the agent's FileHasher gives it.
        /// </summary>
        private static string Hash(HashAlgorithm algorithm, string path)
        {
            using (algorithm)
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Distinct names of the other running processes, sorted; this stand-in itself and a
        /// process that exits while being read are left out.
        /// </summary>
        private static List<string> RunningProcessNames()
        {
            int self = Process.GetCurrentProcess().Id;
            SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id != self)
                    {
                        names.Add(process.ProcessName);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            return names.ToList();
        }
    }
}
