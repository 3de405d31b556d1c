/*
 * Runs a set of inventory jobs on a background thread. For each configured job, it asks the policy
 * web API for policies and runs AssetCollector.exe once per returned policy, passing a JSON
 * settings file. It then posts the JSON results file the collector leaves back to the same API.
 * The constructor fixes the job list, Collect starts the thread, and ThreadCollection walks the
 * jobs in list order. Each job's settings, results and log files sit in the AppPaths2 directory
 * and are deleted before every collector run, so a results file found afterwards was written after
 * that deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AppPaths;
using Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessHelpers;

namespace SelbeRia.Autoruns
{
    public class InventoryCollector
    {
        /// <summary>
        /// Job list filled once in the constructor and only read afterwards. Its order is the order
        /// in which ThreadCollection sends requests and starts the collector.
        /// </summary>
        private List<Inventory> _inventories;

        /// <summary>
        /// Holds the most recently started worker. Each Collect call replaces it without checking
        /// whether an earlier run is still active.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Builds seven jobs. Each pairs a Type, which is written into the collector's settings
        /// file, with a PolicyModule and PolicyEvent, which are sent to the policy API. Each also
        /// gets three file paths under AppPaths2.GetDirectoryPath(). The base names differ for
        /// every entry, so no two jobs share a settings, results or log file.
        /// </summary>
        public InventoryCollector()
        {
            this._inventories =
                new List<Inventory>();

            this._inventories.Add(
                new Inventory
                {
                    Type =
                        "wva4",
                    SettingsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wva4_s.json"),
                    ResultsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wva4_r.json"),
                    LogsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wva4_l.json"),
                    PolicyModule =
                        "wva",
                    PolicyEvent =
                        "wva4"
                });

            this._inventories.Add(
                new Inventory
                {
                    Type =
                        "wsa4",
                    SettingsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wsa4_s.json"),
                    ResultsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wsa4_r.json"),
                    LogsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wsa4_l.json"),
                    PolicyModule =
                        "wsa",
                    PolicyEvent =
                        "wsa4"
                });

            this._inventories.Add(
                new Inventory
                {
                    Type =
                        "wma",
                    SettingsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wma_s.json"),
                    ResultsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wma_r.json"),
                    LogsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wma_l.json"),
                    PolicyModule =
                        "wma",
                    PolicyEvent =
                        "wma"
                });

            // The old- entries reuse the PolicyModule values of the entries above but send their
            // own PolicyEvent values and use their own file names. The API is therefore asked
            // separately for each of them.
            this._inventories.Add(
                new Inventory
                {
                    Type =
                        "old-wva4",
                    SettingsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ws4_s.json"),
                    ResultsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ws4_r.json"),
                    LogsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ws4_l.json"),
                    PolicyModule =
                        "wva",
                    PolicyEvent =
                        "ws4"
                });

            this._inventories.Add(
                new Inventory
                {
                    Type =
                        "old-wva3",
                    SettingsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ws3_s.json"),
                    ResultsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ws3_r.json"),
                    LogsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ws3_l.json"),
                    PolicyModule =
                        "wva",
                    PolicyEvent =
                        "ws3"
                });

            this._inventories.Add(
                new Inventory
                {
                    Type =
                        "old-wsa4",
                    SettingsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ms4_s.json"),
                    ResultsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ms4_r.json"),
                    LogsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_ms4_l.json"),
                    PolicyModule =
                        "wsa",
                    PolicyEvent =
                        "ms4"
                });

            this._inventories.Add(
                new Inventory
                {
                    Type =
                        "old-wma",
                    SettingsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wmf_s.json"),
                    ResultsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wmf_r.json"),
                    LogsPath =
                        Path.Combine(
                            AppPaths2
                                .GetDirectoryPath(),
                            "icb_wmf_l.json"),
                    PolicyModule =
                        "wma",
                    PolicyEvent =
                        "wmf"
                });

            Console.WriteLine(
                "InventoryCollector::constructor()");
        }

        /// <summary>
        /// Starts ThreadCollection on a new thread and returns at once. Because it is a background
        /// thread, it does not keep the process alive once the foreground threads end. A second
        /// call while a run is still active starts another thread that writes and deletes the same
        /// files.
        /// </summary>
        public void Collect()
        {
            this._thread =
                new Thread(this.ThreadCollection);
            this._thread.Name =
                "Inventory";
            this._thread.IsBackground = true;
            this._thread.Start();
        }

        /// <summary>
        /// Performs one full pass over every job. A failure inside one policy's collector run is
        /// caught and logged by the inner handler, so the next policy and job still run. An
        /// exception raised elsewhere in the loop, such as from a settings lookup or an API call,
        /// reaches the outer handler and ends the pass for all remaining jobs.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(
                LogSource.InventoryCollector,
                "ThreadCollection",
                false);

            try
            {
                AVLog.Log(
                    LogSource.InventoryCollector,
                    "OleDbConfig.GetInstance().Collect()",
                    true);

                // Read once per pass and reused for every job's policy request and every settings
                // file written below.
                var deviceGuid =
                    SettingsProvider.GetInstance()
                        .GetDeviceGuid();

                AVLog.Log(
                    LogSource.InventoryCollector,
                    "DeviceGuid=" + deviceGuid,
                    false);

                // Without a device guid, the method returns here before any API call. Because this
                // return skips the rest of the method, the closing "thread done" entry is not
                // logged in this case.
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(
                        LogSource.InventoryCollector,
                        "device guid is empty",
                        false);
                    return;
                }

                // Process.Start throws if this file is absent. That exception lands in the
                // per-policy handler, so it is logged once per policy and the pass continues.
                var exePath =
                    Path.Combine(
                        AppPaths2
                            .GetDirectoryPath(),
                        "AssetCollector.exe");

                AVLog.Log(
                    LogSource.InventoryCollector,
                    "data collector path=" + exePath,
                    true);

                // Each iteration requests this job's policies, then runs the collector once per
                // returned policy before moving to the next job.
                foreach (var inventory in this
                             ._inventories)
                {
                    AVLog.Log(
                        LogSource.InventoryCollector,
                        "start policy type=" +
                        inventory.Type,
                        true);

                    AVLog.Log(
                        LogSource.InventoryCollector,
                        "call-web-api::start",
                        true);

                    // The URL is looked up for each job, and again when results are uploaded.
                    var policyUrl =
                        SettingsProvider.GetInstance()
                            .GetSetting(
                                "PolicyUrl");

                    // api parameters
                    var parameters =
                        new
                            JObject();
                    // The request identifies the device and the job. process is fixed to
                    // inventory, dguid carries the device guid, and policy_module and policy_event
                    // come from the job. For the wma entry, both of those last two values are wma.
                    parameters
                            .Add(
                                "process",
                                "inventory");
                    parameters
                            .Add(
                                "dguid",
                                deviceGuid);
                    parameters
                            .Add(
                                "policy_module",
                                inventory
                                    .PolicyModule);
                    parameters
                            .Add(
                                "policy_event",
                                inventory
                                    .PolicyEvent);

                    // Stays null unless the call succeeds with a non-blank body that parses as a
                    // JSON array. A body holding a JSON object or malformed text makes
                    // JArray.Parse throw; that exception is swallowed and leaves this null.
                    JArray policies =
                        null;

                    // call api
                    var result =
                        new APIClient(
                                policyUrl)
                            .Call(
                                parameters);

                    if (result
                            .Success &&
                        !string.IsNullOrWhiteSpace(
                            result
                                .Result))
                    {
                        try
                        {
                            policies =
                                JArray.Parse(
                                    result
                                        .Result);
                        }
                        catch
                        {
                            // ignore
                        }
                    }

                    // A null array and an empty array both mean there is nothing to do for this
                    // job. The job is logged and skipped, and the outer loop moves on to the next
                    // job.
                    if (policies ==
                            null ||
                        policies
                            .Count ==
                        0)
                    {
                        AVLog.Log(
                            LogSource.InventoryCollector,
                            "no inventory policy: type=" +
                            inventory.Type,
                            false);
                        continue;
                    }

                    // The count logged here equals the number of collector runs attempted for this
                    // job, minus any elements that are not JSON objects.
                    AVLog.Log(
                        LogSource.InventoryCollector,
                        string.Format(
                            "inventory policies count={0}",
                            policies.Count),
                        false);

                    // Each array element triggers one collector run. The settings file built below
                    // contains nothing from the element itself, so an array of three objects runs
                    // the collector three times with identical settings. Elements that are not
                    // JSON objects are skipped without logging.
                    foreach (
                        var token in
                        policies)
                        try
                        {
                            if (token is
                                JObject
                                policy)
                            {
                                // update inventory interval
                                var intervalNoObj =
                                    JsonExtensions
                                        .GetNestedObject(
                                            policy,
                                            "policy");
                                // Reads policy.inventoryInterval as a string. When the element has
                                // no nested policy object, the lookup is skipped and null is
                                // passed on to Scheduler.SetInventoryInterval unchanged.
                                var intervalNo =
                                    intervalNoObj == null
                                        ? null
                                        : JsonExtensions
                                            .GetPropertyString(
                                                intervalNoObj,
                                                "inventoryInterval");
                                Scheduler
                                    .SetInventoryInterval(
                                        intervalNo);

                                // remove tmp files
                                if (File.Exists(
                                        inventory
                                            .SettingsPath))
                                    File.Delete(
                                        inventory
                                            .SettingsPath);

                                // Clearing the results file matters most. The check after the
                                // collector exits treats any file at ResultsPath as fresh output,
                                // so a leftover from an earlier run would otherwise be parsed and
                                // uploaded again.
                                if (File.Exists(
                                        inventory
                                            .ResultsPath))
                                    File.Delete(
                                        inventory
                                            .ResultsPath);

                                // If a file cannot be deleted, File.Delete throws. The per-policy
                                // handler logs that, and the collector is not started for this
                                // policy.
                                if (File.Exists(
                                        inventory
                                            .LogsPath))
                                    File.Delete(
                                        inventory
                                            .LogsPath);

                                // create settings
                                var settings =
                                    new
                                        JObject();
                                // The collector receives its job Type, the device guid, the fixed
                                // process name, and the absolute paths where it should write
                                // results and logs. Its only command-line argument is the path to
                                // this file. For the first job, these are type wva4, a
                                // results_path ending in icb_wva4_r.json and a logs_path ending in
                                // icb_wva4_l.json.
                                settings
                                        .Add(
                                            "type",
                                            inventory
                                                .Type);
                                settings
                                        .Add(
                                            "results_path",
                                            inventory
                                                .ResultsPath);
                                settings
                                        .Add(
                                            "device_guid",
                                            deviceGuid);
                                settings
                                        .Add(
                                            "process",
                                            "inventory");
                                settings
                                        .Add(
                                            "logs_path",
                                            inventory
                                                .LogsPath);

                                AVLog.Log(
                                    LogSource.InventoryCollector,
                                    "settings(1): " +
                                    inventory
                                        .SettingsPath,
                                    true);

                                AVLog.Log(
                                    LogSource.InventoryCollector,
                                    "settings(2): " +
                                    inventory
                                        .ResultsPath,
                                    true);

                                // Written as single-line JSON using Formatting.None. The file was
                                // deleted above, so this always creates it fresh.
                                File.WriteAllText(
                                    inventory
                                        .SettingsPath,
                                    settings
                                        .ToString(
                                            Formatting
                                                .None));
                                settings =
                                    null;

                                AVLog.Log(
                                    LogSource.InventoryCollector,
                                    "collector process",
                                    true);

                                AVLog.Log(
                                    LogSource.InventoryCollector,
                                    "json=",
                                    true);

                                // create process
                                var pi =
                                    new
                                        ProcessStartInfo(
                                            exePath);
                                // The path is wrapped in double quotes so that a directory
                                // containing spaces still arrives as a single argument.
                                pi.Arguments =
                                    "\"" +
                                    inventory.SettingsPath +
                                    "\"";
                                // Shell execution is off so that the process starts directly from
                                // the executable path and CreateNoWindow takes effect. With
                                // UseShellExecute set to true, the window flag would be ignored.
                                pi.UseShellExecute =
                                    false;
                                pi.CreateNoWindow =
                                    true;

                                FileAccessHelper
                                    .AddExecutableOperation(
                                        exePath,
                                        inventory
                                            .SettingsPath);

                                var process =
                                    Process
                                        .Start(pi);

                                // Blocks this worker thread with no timeout until the collector
                                // exits. Jobs and policies therefore run strictly one after
                                // another, and the next run starts only after the current
                                // collector has ended.
                                process
                                    .WaitForExit();
                                process
                                    .Dispose();

                                AVLog.Log(
                                    LogSource.InventoryCollector,
                                    "process finished " +
                                    inventory.Type +
                                    ", value is",
                                    true);

                                // A missing results file is not treated as an error. Nothing
                                // further is logged or uploaded, and processing goes on to the
                                // next policy.
                                if (File.Exists(
                                        inventory
                                            .ResultsPath))
                                {
                                    var resultsJson =
                                        File.ReadAllText(
                                            inventory
                                                .ResultsPath);

                                    JObject results =
                                        null;

                                    // A results file that is not a JSON object leaves results
                                    // null. The parse error is swallowed and reported only as
                                    // "results is null" below.
                                    try
                                    {
                                        results =
                                            JObject
                                                .Parse(
                                                    resultsJson);
                                    }
                                    catch (Exception
                                    )
                                    {
                                    }

                                    AVLog.Log(
                                        LogSource.InventoryCollector,
                                        "json=",
                                        true);

                                    if (results !=
                                        null)
                                    {
                                        // Adds or overwrites a gip property with the device IP
                                        // from DeviceInfo before upload. A gip value written by
                                        // the collector is therefore replaced.
                                        results["gip"] =
                                            DeviceInfo
                                                .GetInstance()
                                                .GetIPAddress();

                                        // to api server
                                        var newParameters
                                            =
                                            new
                                                JObject();
                                        // The whole parsed results object is nested under json,
                                        // with process set to inventoryResults. No dguid parameter
                                        // is added at this level, unlike the policy request.
                                        newParameters
                                                .Add(
                                                    "process",
                                                    "inventoryResults");
                                        newParameters
                                                .Add(
                                                    "json",
                                                    results);

                                        // A failed upload is only logged and is not retried. The
                                        // results file stays on disk until the next run of the
                                        // same job deletes it.
                                        var newResult =
                                            new APIClient(
                                                    SettingsProvider
                                                        .GetInstance()
                                                        .GetSetting(
                                                            "PolicyUrl"))
                                                .Call(
                                                    newParameters);
                                        if (!newResult
                                                .Success)
                                        {
                                            AVLog.Log(
                                                LogSource.InventoryCollector,
                                                "failed results are sent",
                                                false);
                                            // Logs the parsed Result if present, and falls back to
                                            // Raw when Result is null.
                                            AVLog.Log(
                                                LogSource.InventoryCollector,
                                                "response=" +
                                                (newResult
                                                     .Result ??
                                                 newResult
                                                     .Raw),
                                                false);
                                        }
                                        else
                                        {
                                            AVLog.Log(
                                                LogSource.InventoryCollector,
                                                "collector process finished " +
                                                inventory.Type +
                                                ", results are sent",
                                                false);
                                        }

                                        newParameters =
                                            null;
                                        newResult =
                                            null;
                                    }
                                    else
                                    {
                                        AVLog.Log(
                                            LogSource.InventoryCollector,
                                            "results is null",
                                            false);
                                    }

                                    if (results !=
                                        null)
                                        results =
                                            null;
                                }

                                process
                                    .Dispose();

                                process =
                                    null;

                                settings =
                                    null;

                                policy =
                                    null;
                            }
                        }
                        catch (Exception
                                   ex)
                        {
                            // Per-policy handler. It logs the message and stack trace and lets the
                            // foreach continue with the next element, so one failing collector run
                            // does not end the job or the pass.
                            AVLog.Log(
                                LogSource.InventoryCollector,
                                "collector process-1",
                                false);

                            AVLog.Log(
                                LogSource.InventoryCollector,
                                ex.Message ??
                                "",
                                false);

                            AVLog.Log(
                                LogSource.InventoryCollector,
                                ex.StackTrace ??
                                "",
                                false);
                        }

                    // Releases the parsed policies before the next job's request; policies stays
                    // null when nothing was parsed.
                    if (policies !=
                        null)
                    {
                        policies
                                .Clear();
                        policies =
                            null;
                    }

                    result =
                        null;

                    parameters =
                        null;
                }
            }
            catch (Exception ex)
            {
                // Outer handler, reached for any exception not caught per policy. After it runs,
                // no further jobs are processed, but "thread done" is still logged below.
                AVLog.Log(
                    LogSource.InventoryCollector,
                    "collector process-2",
                    false);

                AVLog.Log(
                    LogSource.InventoryCollector,
                    ex.Message ?? "",
                    false);

                AVLog.Log(
                    LogSource.InventoryCollector,
                    ex.StackTrace ?? "",
                    false);
            }

            AVLog.Log(
                LogSource.InventoryCollector,
                "thread done",
                false);
        }

        /// <summary>
        /// Settable record describing one job: the Type passed to the collector, the PolicyModule
        /// and PolicyEvent sent to the policy API, and the settings, results and log file paths. No
        /// value is validated, and the constructor above sets every property.
        /// </summary>
        public class Inventory
        {
            private string _type;
            private string _settingsPath;
            private string _resultsPath;
            private string _logsPath;
            private string _policyEvent;
            private string _policyModule;

            public string Type
            {
                get
                {
                    return this._type;
                }
                set =>
                    this._type =
                        value;
            }

            public string
                SettingsPath
            {
                get
                {
                    return this
                        ._settingsPath;
                }
                set =>
                    this._settingsPath
                            =
                            value;
            }

            public string
                ResultsPath
            {
                get
                {
                    return this
                        ._resultsPath;
                }
                set =>
                    this._resultsPath
                            =
                            value;
            }

            public string LogsPath
            {
                get
                {
                    return this
                        ._logsPath;
                }
                set =>
                    this._logsPath =
                        value;
            }

            public string
                PolicyEvent
            {
                get
                {
                    return this
                        ._policyEvent;
                }
                set =>
                    this._policyEvent
                            =
                            value;
            }

            public string
                PolicyModule
            {
                get
                {
                    return this
                        ._policyModule;
                }
                set =>
                    this._policyModule
                            =
                            value;
            }
        }
    }
}
