/*
 * Fetches file-analysis tasks for this device from a remote API, runs a local analyzer executable
 * once for each item of every task that is due, and records per-task last-run times in a JSON
 * file. Collect starts Run on a background thread. Run asks ShouldRun whether each task is due,
 * and ShouldRun reads the stored time through GetLastRunTime. Once all of a task's items have
 * finished, Run calls SaveLastRunTime. Both the last-run file path and the debug flag are set once
 * in the constructor and then only read by the worker.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using SelbeRia.Collections;

namespace SelbeRia.Collections
{
    public class FileAnalysisCollector
    {
        /// <summary>
        /// Holds the most recently started worker. Each Collect call replaces it, and nothing else
        /// in the class reads it.
        /// </summary>
        private System.Threading.Thread _workerThread;
        /// <summary>
        /// Path of the JSON file under the data directory that maps task ids to objects holding a
        /// last-run timestamp. GetLastRunTime reads it and SaveLastRunTime writes it.
        /// </summary>
        private string _lastRunFilePath;
        /// <summary>
        /// Set only in the constructor. When true, Run copies each analyzer log file into AVLog
        /// after the process exits.
        /// </summary>
        private bool _debugOutputEnabled;

        /// <summary>
        /// Runs before any instance member, so the string table is ready before the instance
        /// constructor and Run call StringTable.Get.
        /// </summary>
        static FileAnalysisCollector()
        {
            Strings.StringTable.Initialize();
        }

        /// <summary>
        /// Initializes the bootstrap layer before the settings and paths below are used. The debug
        /// flag comes from a flag file in the install directory.
        /// </summary>
        public FileAnalysisCollector()
        {
            Bootstrap.Initializer.Initialize();
            _lastRunFilePath = System.IO.Path.Combine(AppPaths.AppPaths2.GetDataDirectory(), Strings.StringTable.Get(~607834480 ^ -607822987));
            string debugFlagPath = System.IO.Path.Combine(AppPaths.AppPaths2.GetInstallDirectory(), Strings.StringTable.Get(1612260914 >> 4 ^ 100774077));
            // The flag file's text is compared after Trim and ToLower, so surrounding whitespace
            // and letter case are ignored. A missing file leaves debug output off, and File.Exists
            // short-circuits the read.
            _debugOutputEnabled = System.IO.File.Exists(debugFlagPath) && System.IO.File.ReadAllText(debugFlagPath).Trim().ToLower() == Strings.StringTable.Get(-831017112 ^ -831025764);
            System.Console.WriteLine(Strings.StringTable.Get(171798849 ^ 171771759));
        }

        /// <summary>
        /// Returns at once, and all the work happens in Run on a new thread. Because IsBackground
        /// is true, that thread does not keep the process alive. A second call starts a further
        /// concurrent Run and overwrites _workerThread.
        /// </summary>
        public void Collect()
        {
            _workerThread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
            _workerThread.Name = Strings.StringTable.Get(-540084722 >> 1 ^ -270070423);
            _workerThread.IsBackground = true;
            _workerThread.Start();
        }

        /// <summary>
        /// Fetches the task list, filters each task through ShouldRun, runs the analyzer once per
        /// item, and stamps the last-run time. Any exception outside a single task is logged by the
        /// outer catch, and the method still writes its closing log line.
        /// </summary>
        private void Run()
        {
            AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-778675575 ^ -778678263), false);
            try
            {
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(~9446701 ^ -9455858), true);
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-895786620 ^ -895787818) + deviceGuid + Strings.StringTable.Get(-209413110 ^ -209418188), false);
                // Without a device id no request is made and nothing runs.
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-1526840482 ^ -1526825226), false);
                    return;
                }
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(723102532 ^ 723096672), true);
                string apiUrl = SettingsProvider.GetInstance().GetSetting(Strings.StringTable.Get(1692403991 ^ 1692403775));
                // Builds the request body from four properties, one of which is the device id. The
                // API's response body must be a JSON array of task objects.
                Newtonsoft.Json.Linq.JObject request = new Newtonsoft.Json.Linq.JObject();
                request.Add(Strings.StringTable.Get(302779448 << 3 ^ -1872730136), Strings.StringTable.Get(unchecked(1383764664 - 2062257249) ^ -678479405));
                request.Add(Strings.StringTable.Get(~1095814697 ^ -1095812918), deviceGuid);
                request.Add(Strings.StringTable.Get(-1362597537 ^ -1362602255), Strings.StringTable.Get(1099270727 ^ 1099288525));
                request.Add(Strings.StringTable.Get(1612260914 >> 4 ^ 100773341), Strings.StringTable.Get(unchecked(571311676 + 731252877) ^ 1302591571));
                Newtonsoft.Json.Linq.JArray tasks = null;
                ApiResult result = new APIClient(apiUrl).Call(request);
                // Any parse failure is swallowed and leaves tasks null. An unparsable reply is
                // therefore handled the same way as an empty list in the next check.
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    try
                    {
                        tasks = Newtonsoft.Json.Linq.JArray.Parse(result.Result);
                    }
                    catch
                    {
                    }
                }
                if (tasks == null || tasks.Count == 0)
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(unchecked(2130497636 + 883038313) ^ -1281446647), false);
                    return;
                }
                AVLog.Log(LogSource.FileAnalysisCollector, string.Format(Strings.StringTable.Get(unchecked(-(656624148)) ^ -656607900), tasks.Count), false);
                // Each task gets its own try block, so one failing task is logged and the loop
                // moves on to the next.
                foreach (Newtonsoft.Json.Linq.JToken token in tasks)
                {
                    try
                    {
                        Newtonsoft.Json.Linq.JObject task = token as Newtonsoft.Json.Linq.JObject;
                        // Array elements that are not JSON objects are skipped without any log
                        // entry.
                        if (task != null)
                        {
                            Newtonsoft.Json.Linq.JObject scheduleSettings = Json.JsonExtensions.GetNestedObject(task, Strings.StringTable.Get(unchecked(1383764664 - 2062257249) ^ -678476129));
                            string interval = scheduleSettings == null ? null : Json.JsonExtensions.GetPropertyString(scheduleSettings, Strings.StringTable.Get(-831017112 ^ -831000696));
                            // Runs before the schedule check, so every object task pushes its
                            // interval to the Scheduler, even a null one. When there are several
                            // tasks, the last one processed decides the final value.
                            Scheduler.SetFileAnalysisInterval(interval);
                            string taskId = Json.JsonExtensions.GetPropertyString(task, Strings.StringTable.Get(-581463989 ^ -581438847));
                            AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-871637719 ^ -871648259) + taskId + Strings.StringTable.Get(1870928187 ^ 1870927897), true);
                            Newtonsoft.Json.Linq.JObject schedule = Json.JsonExtensions.GetNestedObject(task, Strings.StringTable.Get(341598576 >> 4 ^ 21333727));
                            if (schedule == null)
                            {
                                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(2120371721 ^ 2120366287) + taskId + Strings.StringTable.Get(1387447073 ^ 529872176 ^ 1294464819), false);
                                continue;
                            }
                            // The two schedule values are passed to ShouldRun as the frequency and
                            // the time window, and a missing property arrives there as null.
                            if (!ShouldRun(taskId, schedule[Strings.StringTable.Get(unchecked(-158519618 - -138570938) ^ -19927986)]?.ToString(), schedule[Strings.StringTable.Get(1772443638 ^ 1772429460)]?.ToString()))
                            {
                                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(~-1852678099 ^ 1852696650) + taskId + Strings.StringTable.Get(~1095814697 ^ -1095814924), false);
                                continue;
                            }
                            Newtonsoft.Json.Linq.JArray items = new Newtonsoft.Json.Linq.JArray();
                            Newtonsoft.Json.Linq.JToken itemsToken = schedule[Strings.StringTable.Get(1511760631 << 2 ^ 1752101832)];
                            // When the property is absent or is not an array, items stays the
                            // empty array created above and the task is skipped.
                            if (itemsToken?.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                            {
                                items = (Newtonsoft.Json.Linq.JArray)schedule[Strings.StringTable.Get(-1526840482 ^ -1526842550)];
                            }
                            if (items == null || items.Count == 0)
                            {
                                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-1258325267 >> 4 ^ -78671978) + taskId + Strings.StringTable.Get(unchecked(-606836865 - -308239945) ^ -298597142), false);
                                continue;
                            }
                            // The analyzer executable and the data path are both fixed locations
                            // under the install directory, shared by every item.
                            string analyzerPath = System.IO.Path.Combine(AppPaths.AppPaths2.GetInstallDirectory(), Strings.StringTable.Get(-2127695172 ^ -2127704958));
                            string dataPath = System.IO.Path.Combine(AppPaths.AppPaths2.GetInstallDirectory(), Strings.StringTable.Get(unchecked(-(1098111717)) ^ -1098097273));
                            JObject config, taskInfo;
                            // Cast throws InvalidCastException on the first element that is not an
                            // object. The per-task catch handles it, so any items after that
                            // element are not run.
                            foreach (Newtonsoft.Json.Linq.JObject item in items.Cast<Newtonsoft.Json.Linq.JObject>())
                            {
                                try
                                {
                                    // Item properties become parts of file names only after
                                    // ToSafeFileNamePart. The config file name uses one item
                                    // property, while the output and log names share another.
                                    string configPath = System.IO.Path.Combine(AppPaths.AppPaths2.GetInstallDirectory(), Strings.StringTable.Get(-431427879 ^ -431450613) + ToSafeFileNamePart(Json.JsonExtensions.GetPropertyString(item, Strings.StringTable.Get(2129065432 >> 1 ^ 1064507430))) + Strings.StringTable.Get(341598576 >> 4 ^ 21345897));
                                    string outputPath = System.IO.Path.Combine(AppPaths.AppPaths2.GetInstallDirectory(), unchecked(Strings.StringTable.Get(1692403991 ^ 1692430383) + ToSafeFileNamePart(Json.JsonExtensions.GetPropertyString(item, Strings.StringTable.Get(unchecked(1339079963 + -1220321520) ^ 118783713))) + Strings.StringTable.Get(unchecked(1592085636 - 1347585116) ^ 244496686)));
                                    string logPath = System.IO.Path.Combine(AppPaths.AppPaths2.GetInstallDirectory(), Strings.StringTable.Get(-1223543566 ^ -1223537298) + ToSafeFileNamePart(Json.JsonExtensions.GetPropertyString(item, Strings.StringTable.Get(unchecked(1339079963 + -1220321520) ^ 118783713))) + Strings.StringTable.Get(-581463989 ^ -581443251));
                                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(18679860 ^ 1839869344 ^ 1823956078) + analyzerPath, true);
                                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-1809608847 ^ -1809582797) + dataPath, true);
                                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(unchecked(2087790932 - -1177140948) ^ -1030057304) + configPath, true);
                                    ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(analyzerPath);
                                    // Deletes the config, output and log files from any earlier
                                    // run, so the analyzer starts with none of them present and
                                    // any log read afterwards comes from this run.
                                    if (System.IO.File.Exists(configPath))
                                    {
                                        System.IO.File.Delete(configPath);
                                    }
                                    if (System.IO.File.Exists(outputPath))
                                    {
                                        System.IO.File.Delete(outputPath);
                                    }
                                    if (System.IO.File.Exists(logPath))
                                    {
                                        System.IO.File.Delete(logPath);
                                    }
                                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(unchecked(2118732177 + 418251672) ^ -1757999987) + outputPath, true);
                                    // taskInfo holds four task fields plus the whole item object.
                                    // It is nested inside config, so the analyzer receives both
                                    // the task context and the item.
                                    taskInfo = new JObject();
                                    taskInfo.Add(Strings.StringTable.Get(-753746143 ^ -753735269), task[Strings.StringTable.Get(unchecked(-(1098111717)) ^ -1098091615)]);
                                    taskInfo.Add(Strings.StringTable.Get(-606886007 ^ -606878397), Json.JsonExtensions.GetPropertyString(task, Strings.StringTable.Get(-1045230802 ^ -1045206556)));
                                    taskInfo.Add(Strings.StringTable.Get(-431427879 ^ -431435417), Json.JsonExtensions.GetPropertyString(task, Strings.StringTable.Get(-556231065 ^ -556226087)));
                                    taskInfo.Add(Strings.StringTable.Get(1870928187 ^ 1870931605), Json.JsonExtensions.GetPropertyString(task, Strings.StringTable.Get(-127279785 ^ -127278343)));
                                    taskInfo.Add(Strings.StringTable.Get(-1045230802 ^ -1045204504), item);
                                    config = new JObject();
                                    config.Add(Strings.StringTable.Get(unchecked(-(1098111717)) ^ -1098095585), Strings.StringTable.Get(302779448 << 3 ^ -1872749802));
                                    config.Add(Strings.StringTable.Get(-1325752362 << 4 ^ 262796412), deviceGuid);
                                    config.Add(Strings.StringTable.Get(1472639149 ^ 1472641035), System.Environment.MachineName);
                                    config.Add(Strings.StringTable.Get(unchecked(2087790932 - -1177140948) ^ -1030057184), dataPath);
                                    config.Add(Strings.StringTable.Get(129978585 ^ 2139202288 ^ 2017375089), logPath);
                                    config.Add(Strings.StringTable.Get(671521430 << 2 ^ -1608897668), outputPath);
                                    config.Add(Strings.StringTable.Get(1695558122 ^ 1695578950), SettingsProvider.GetInstance().GetSetting(Strings.StringTable.Get(-139319318 ^ -139319614)));
                                    config.Add(Strings.StringTable.Get(18679860 ^ 1839869344 ^ 1823956616), taskInfo);
                                    config.Add(Strings.StringTable.Get(-1664265534 ^ -1664275986), SettingsProvider.GetInstance().GetSetting(Strings.StringTable.Get(-1325752362 << 4 ^ 262768170)));
                                    config.Add(Strings.StringTable.Get(-1664265534 ^ -1664281726), Strings.StringTable.Get(unchecked(-(-1512455825)) ^ 1512447077));
                                    // Written as compact single-line JSON. The analyzer learns the
                                    // config path only through the command-line arguments built
                                    // below.
                                    System.IO.File.WriteAllText(configPath, config.ToString(Newtonsoft.Json.Formatting.None));
                                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(~-1032279546 ^ 1032269427), true);
                                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-2127695172 ^ -2127712002), true);
                                    startInfo.Arguments = Strings.StringTable.Get(unchecked(-(-1512455825)) ^ 1512456115) + configPath + Strings.StringTable.Get(1870928187 ^ 1870927897);
                                    // Shell execute is off and no console window is created, so
                                    // the analyzer runs hidden as a direct child process.
                                    startInfo.UseShellExecute = false;
                                    startInfo.CreateNoWindow = true;
                                    // Called before the start, so the access adjustments for the
                                    // analyzer and config paths are in place when the process
                                    // opens them.
                                    ProcessHelpers.FileAccessHelper.EnsureAccess(analyzerPath, configPath);
                                    System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
                                    // Blocks this worker thread until the analyzer exits, with no
                                    // timeout. Items therefore run one at a time, and a hung
                                    // analyzer stops all further work in this Run.
                                    process.WaitForExit();
                                    AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-1045230802 ^ -1045216270), true);
                                    // Reads the log file only in debug mode and only if the
                                    // analyzer created it.
                                    if (_debugOutputEnabled && System.IO.File.Exists(logPath))
                                    {
                                        string logText = System.IO.File.ReadAllText(logPath);
                                        AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(~-1696379403 ^ 1696391574), true);
                                        AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(1855317472 ^ 1855305216) + logText, true);
                                    }
                                    process.Dispose();
                                }
                                catch (Exception)
                                {
                                    // Rethrows to the per-task catch. A failing item stops the
                                    // task's remaining items and skips SaveLastRunTime, so the
                                    // task counts as not yet run next time.
                                    throw;
                                }
                                config = null;
                                taskInfo = null;
                            }
                            // Reached only when every item completed without an exception. The
                            // time saved is the end of the last item, not the start of the task.
                            SaveLastRunTime(taskId);
                        }
                        task = null;
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and the task is abandoned, and the foreach continues
                        // with the next task.
                        AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(1612260914 >> 4 ^ 100783821), false);
                        AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
                    }
                }
                if (tasks != null)
                {
                    tasks.Clear();
                    tasks = null;
                }
                result = null;
                request = null;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(951924486 ^ 951930086), false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(unchecked(2118732177 + 418251672) ^ -1757985143), false);
        }

        /// <summary>
        /// Null or empty input is returned unchanged, and string concatenation turns a null into
        /// nothing in the path. Other input keeps only characters valid in a file name on this
        /// platform, so path separators are removed and the part cannot add directories. For
        /// example, on Windows "a/b:c?" becomes "abc".
        /// </summary>
        private static string ToSafeFileNamePart(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            return new string(value.Where(c => !invalidChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// A task is due when it has no stored time, or its frequency interval has passed, or its
        /// frequency is not recognized. After that, a given time window must also contain the
        /// current time. Any exception leaves the value shouldRun held at that point, which is
        /// false when the failure happens before the decision.
        /// </summary>
        private bool ShouldRun(string taskId, string frequency, string timeWindow)
        {
            bool shouldRun = false;
            try
            {
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(171798849 ^ 171773187) + frequency + Strings.StringTable.Get(675880223 ^ 675879997), true);
                string lastRun = GetLastRunTime(taskId);
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(-778675575 ^ -778688967) + lastRun + Strings.StringTable.Get(~-946559896 ^ 946559669), true);
                // A blank or missing last-run time, including one that GetLastRunTime could not
                // read, means the task has never run, so it is due.
                if (!TextUtils.TextHelper.IsNullOrBlank(lastRun))
                {
                    // A stored time that DateTime.Parse cannot read throws to the outer catch, so
                    // shouldRun stays false and the task is skipped.
                    System.DateTime lastRunTime = System.DateTime.Parse(lastRun);
                    // Three recognized frequencies map to 30, 7 and 1 days. For example, with the
                    // 7-day value and a last run three days ago, Now is not later than last plus
                    // 7, so the task is not due.
                    if (string.Equals(frequency, Strings.StringTable.Get(-1362597537 ^ -1362619325)))
                    {
                        shouldRun = System.DateTime.Now > lastRunTime.AddDays(30);
                    }
                    else if (string.Equals(frequency, Strings.StringTable.Get(545687338 ^ 545716758)))
                    {
                        shouldRun = System.DateTime.Now > lastRunTime.AddDays(7);
                    }
                    else if (string.Equals(frequency, Strings.StringTable.Get(-1903544596 ^ -1903539274)))
                    {
                        shouldRun = System.DateTime.Now > lastRunTime.AddDays(1);
                    }
                    else
                    {
                        // Any other frequency, null included, makes the task due on every pass.
                        shouldRun = true;
                    }
                }
                else
                {
                    shouldRun = true;
                }
                AVLog.Log(LogSource.FileAnalysisCollector, string.Format(Strings.StringTable.Get(~-1852678099 ^ 1852695204), shouldRun), false);
                if (shouldRun)
                {
                    // A blank window places no time restriction. A non-blank window must split on
                    // '-' into exactly two parts, each parsed with a fixed format and the
                    // invariant culture.
                    if (!TextUtils.TextHelper.IsNullOrBlank(timeWindow))
                    {
                        try
                        {
                            string[] parts = timeWindow.Split('-');
                            if (parts.Length == 2)
                            {
                                System.DateTime windowStart = System.DateTime.ParseExact(parts[0], Strings.StringTable.Get(1692403991 ^ 1692432129), System.Globalization.CultureInfo.InvariantCulture);
                                System.DateTime windowEnd = System.DateTime.ParseExact(parts[1], Strings.StringTable.Get(~-1258628955 ^ 1258641740), System.Globalization.CultureInfo.InvariantCulture);
                                // If the formats carry no date part, ParseExact fills in today's
                                // date, so the current time is compared with today's start and
                                // end. A window whose start is later than its end can then never
                                // match.
                                shouldRun = System.DateTime.Now >= windowStart && System.DateTime.Now <= windowEnd;
                            }
                            else
                            {
                                throw new Exception(Strings.StringTable.Get(-1045230802 ^ -1045203702));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A malformed window, such as one with a wrong part count or
                            // unparsable times, blocks the run rather than being ignored.
                            shouldRun = false;
                            AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(unchecked(-(656624148)) ^ -656618652) + timeWindow + Strings.StringTable.Get(1553934319 ^ 1553934029), false);
                            AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                            AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
                        }
                    }
                    AVLog.Log(LogSource.FileAnalysisCollector, string.Format(Strings.StringTable.Get(-778675575 ^ -778689145), shouldRun), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(unchecked(-(1374402904)) ^ -1374406370), false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return shouldRun;
        }

        /// <summary>
        /// Returns null when the file is missing, when taskId has no entry, or when the entry lacks
        /// the time field. Otherwise it returns the stored time converted to UTC and formatted by
        /// ToJSONTime.
        /// </summary>
        private string GetLastRunTime(string taskId)
        {
            string lastRun = null;
            try
            {
                if (System.IO.File.Exists(_lastRunFilePath))
                {
                    // If the file does not hold a JSON object, the as-cast yields null and the
                    // indexer throws. The catch then logs the error and returns null, so ShouldRun
                    // treats the task as never run.
                    Newtonsoft.Json.Linq.JToken entry = (Newtonsoft.Json.JsonConvert.DeserializeObject(System.IO.File.ReadAllText(_lastRunFilePath)) as Newtonsoft.Json.Linq.JObject)[taskId];
                    if (entry != null)
                    {
                        Newtonsoft.Json.Linq.JToken time = entry[Strings.StringTable.Get(1902134173 ^ 1902166943)];
                        // The explicit DateTime conversion throws when the token is not a date or
                        // a parsable date string, and that error ends in the same catch.
                        lastRun = time != null ? DateTimeExt.ToJSONTime(((DateTime)time).ToUniversalTime()) : lastRun;
                    }
                    entry = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(~9446701 ^ -9479430), false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return lastRun;
        }

        /// <summary>
        /// Errors are only logged. When a save fails, the next ShouldRun sees the older time or
        /// none at all, and the task may run again.
        /// </summary>
        private void SaveLastRunTime(string taskId)
        {
            try
            {
                // Stored in UTC through ToJSONTime. GetLastRunTime converts with ToUniversalTime
                // again when reading.
                string now = DateTimeExt.ToJSONTime(System.DateTime.Now.ToUniversalTime());
                if (!System.IO.File.Exists(_lastRunFilePath))
                {
                    // The data directory may not exist yet, and File.WriteAllText does not create
                    // folders.
                    System.IO.Directory.CreateDirectory(AppPaths.AppPaths2.GetDataDirectory());
                    Newtonsoft.Json.Linq.JObject entry = new Newtonsoft.Json.Linq.JObject() { { Strings.StringTable.Get(1751131398 ^ 1751164164), now } };
                    Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject() { { taskId, entry } };
                    System.IO.File.WriteAllText(_lastRunFilePath, root.ToString());
                    entry = null;
                    root = null;
                }
                else
                {
                    // The whole file is read, changed in memory and rewritten, so entries for
                    // other task ids are kept. Nothing locks the file between the read and the
                    // write.
                    Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.JsonConvert.DeserializeObject(System.IO.File.ReadAllText(_lastRunFilePath)) as Newtonsoft.Json.Linq.JObject;
                    Newtonsoft.Json.Linq.JToken entry = root[taskId];
                    if (entry != null)
                    {
                        Newtonsoft.Json.Linq.JToken time = entry[Strings.StringTable.Get(-2001218865 ^ -2001251635)];
                        // An existing entry without this field is left as it is, yet the file is
                        // still rewritten. Such a task keeps having no readable time and is due on
                        // every pass.
                        if (time != null)
                        {
                            time.Replace(now);
                        }
                    }
                    else
                    {
                        // First run of this task id when the file already exists, so a new entry
                        // holding the current time is added.
                        Newtonsoft.Json.Linq.JObject newEntry = new Newtonsoft.Json.Linq.JObject() { { Strings.StringTable.Get(1182388292 ^ 1182355526), now } };
                        root.Add(taskId, newEntry);
                        newEntry = null;
                    }
                    System.IO.File.WriteAllText(_lastRunFilePath, root.ToString());
                    root = null;
                    entry = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, Strings.StringTable.Get(unchecked(-(984281909) ^ 1659052989) ^ -1481199854), false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
        }
    }
}
