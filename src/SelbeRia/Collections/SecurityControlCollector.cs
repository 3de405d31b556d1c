/*
 * Fetches the security-control definitions for this device from the web service, reads each
 * control's registry string value, compares it with the expected text and submits one record per
 * control. Collect starts a background thread running ThreadCollection, which needs the device
 * GUID, walks the controls and makes a single SubmitSecurityControls call. Each control also hands
 * its interval to the Scheduler as it is read. GetHive is shared with RemediationJobs, so both
 * accept the same hive names.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Checks each configured security control against the registry and reports whether the
    /// actual value matches the expected one
    /// </summary>
    public class SecurityControlCollector
    {
        /// <summary>
        /// Holds the thread of the latest run. Collect does not check for a run in progress, so
        /// repeated calls can overlap.
        /// </summary>
        private Thread _thread;

        public SecurityControlCollector()
        {
            Console.WriteLine("Security Control Collection");
        }

        /// <summary>
        /// Run a security control check on a background thread
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "SecurityControlCollector";
            // A background thread does not keep the process alive after its foreground threads
            // end.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SecurityControlCollector, "Starting security control collection", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                // Without a GUID nothing is fetched or submitted.
                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.SecurityControlCollector, "No guid...Giving up", false);
                    return;
                }

                JArray configuration = APIClient.GetConfiguration("GetSecurityControlConfig", guid);

                // A null answer and an empty array both end the run before any submission.
                if (configuration == null || configuration.Count == 0)
                {
                    AVLog.Log(LogSource.SecurityControlCollector, "No security control configuration", false);
                    return;
                }

                JArray controls = new JArray();

                foreach (JToken control in configuration)
                {
                    // Items that are not JSON objects are skipped and get no record.
                    JObject o = control as JObject;

                    if (o != null)
                    {
                        // This runs for every control, so the Scheduler receives each control's
                        // interval in turn, the last one last. It sits outside the per-control
                        // try, so an exception here ends the whole run through the outer catch and
                        // nothing is submitted.
                        Scheduler.SetSecurityBenchmarkInterval(o.GetString("interval"));
                        // The id is echoed back as the server sent it.
                        JToken id = o["Id"];

                        try
                        {
                            // An unknown hive makes GetHive throw, and that is recorded below as
                            // this control's error rather than as non-compliance.
                            string actual = RegWMIHelper.GetRegStringValue(GetHive(o.GetString("Hive")), o.GetString("Key"), o.GetString("ValueName"));

                            // Compliance is an ordinal, case-sensitive comparison. For example,
                            // actual "1" against expected "1" is compliant, but "True" against
                            // "true" is not. A null actual counts as equal only when GetString
                            // also yields null for Expected.
                            controls.Add(new JObject()
                            {
                                { "Id", id },
                                { "Actual", actual },
                                { "Compliant", actual == o.GetString("Expected") }
                            });
                        }
                        catch (Exception ex)
                        {
                            AVLog.Log(LogSource.SecurityControlCollector, "Failed checking control " + id, false);
                            AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                            AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);

                            // An error record has only Id and Error, with no Actual or Compliant
                            // field.
                            controls.Add(new JObject()
                            {
                                { "Id", id },
                                { "Error", ex.Message }
                            });
                        }
                    }
                }

                // Every control's record goes in this one call, and the API root is read from
                // settings again on every run.
                ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
                {
                    { "Command", "SubmitSecurityControls" },
                    { "GUID", guid },
                    { "deviceName", Environment.MachineName },
                    { "Controls", controls }
                });

                // On failure the log shows the service's Result, or the raw response when Result
                // is null.
                AVLog.Log(LogSource.SecurityControlCollector, res.Success ? $"Successfully sent {controls.Count} controls" : "Failed sending security controls to webservice: " + (res.Result ?? res.Raw), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SecurityControlCollector, "Parent try catch", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.SecurityControlCollector, "Finished security control collection", false);
        }

        /// <summary>
        /// Map a hive name (long or short form, any case) to its registry handle; the remediation
        /// jobs name their hives the same way
        /// </summary>
        internal static uint GetHive(string hive)
        {
            // Null becomes an empty string and falls to the default. Invariant upper-casing lets
            // "hklm", "HkLm" and "HKEY_LOCAL_MACHINE" all match the same case.
            switch ((hive ?? "").ToUpperInvariant())
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    // These are the Windows predefined registry key handle values, each following
                    // hive one higher: HKCR is 0x80000000 and HKLM is 0x80000002.
                    return 0x80000000;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return 0x80000001;
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return 0x80000002;
                case "HKEY_USERS":
                case "HKU":
                    return 0x80000003;
                default:
                    // Both callers catch this per item and report the message as that item's
                    // error.
                    throw new ArgumentException("Unknown registry hive '" + hive + "'");
            }
        }
    }
}
