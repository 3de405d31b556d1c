/*
 * Collects the machine-wide Run and RunOnce entries and posts them to the web service from a
 * background thread. Collect starts ThreadCollection, which reads the device GUID and fetches the
 * autoruns policies to set the schedule interval. It then reads each registry value through
 * RegWMIHelper and sends one SubmitAutoruns call. A missing GUID or an empty configuration ends
 * the run before anything is read or sent. Every exception is caught and logged inside the thread,
 * so none reaches the caller of Collect.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;
using TextUtils;

namespace SelbeRia.Autoruns
{
    /// <summary>
    /// Reports the machine-wide Run and RunOnce registry entries
    /// </summary>
    public class AutorunsCollector
    {
        /// <summary>
        /// Root key handle passed to every RegWMIHelper call here. Only this root is read, so
        /// per-user Run keys are not reported.
        /// </summary>
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        /// <summary>
        /// Holds only the most recently started thread. A second Collect replaces the reference
        /// while the first thread keeps running.
        /// </summary>
        private Thread _thread;

        public AutorunsCollector()
        {
            Console.WriteLine("Autoruns Collection");
        }

        /// <summary>
        /// Run an autoruns collection on a background thread
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "AutorunsCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>
        /// The early returns below leave the method before the final Finished log line, so that
        /// line is written only after a send attempt or a caught exception.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.AutorunsCollector, "Starting autoruns collection", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.AutorunsCollector, "No guid...Giving up", false);
                    return;
                }

                JArray policies = APIClient.GetConfiguration("GetAutorunsConfig", guid);

                if (policies == null || policies.Count == 0)
                {
                    AVLog.Log(LogSource.AutorunsCollector, "No autoruns configuration", false);
                    return;
                }

                // Every policy sets the interval before the registry is read, so the last one wins
                // even when the registry read fails.
                foreach (JToken policy in policies)
                {
                    // Policy entries that are not JSON objects are skipped and leave the interval
                    // untouched.
                    JObject o = policy as JObject;

                    if (o != null)
                    {
                        Scheduler.SetAutorunsInterval(o.GetString("interval"));
                    }
                }

                JArray autoruns = new JArray();

                // A registry failure here ends the run in the catch below and nothing is sent.
                foreach (string key in new string[] { @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\RunOnce" })
                {
                    foreach (string name in RegWMIHelper.GetRegKeyValueNames(HKEY_LOCAL_MACHINE, key))
                    {
                        string value = RegWMIHelper.GetRegStringValue(HKEY_LOCAL_MACHINE, key, name);

                        // One entry per value name. The command goes through
                        // TextHelper.ReplaceEnvironmentValues before it is stored, and the key
                        // path is kept so that Run and RunOnce entries with the same name stay
                        // apart.
                        autoruns.Add(new JObject()
                        {
                            { "Key", key },
                            { "Name", name },
                            { "Command", TextHelper.ReplaceEnvironmentValues(value) }
                        });
                    }
                }

                ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
                {
                    { "Command", "SubmitAutoruns" },
                    { "GUID", guid },
                    { "deviceName", Environment.MachineName },
                    { "Autoruns", autoruns }
                });

                // On failure the server's Result text is logged, or Raw when Result is null.
                AVLog.Log(LogSource.AutorunsCollector, res.Success ? $"Successfully sent {autoruns.Count} autoruns" : "Failed sending autoruns to webservice: " + (res.Result ?? res.Raw), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.AutorunsCollector, "Parent try catch", false);
                AVLog.Log(LogSource.AutorunsCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.AutorunsCollector, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.AutorunsCollector, "Finished autoruns collection", false);
        }
    }
}
