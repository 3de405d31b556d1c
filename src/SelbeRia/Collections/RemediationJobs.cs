/*
 * Fetches this device's remediation jobs from the web service, applies each one by creating a
 * registry key and setting one string value in it, and submits one success or error record per job
 * back to the service. Collect only starts a background thread running ThreadCollection, and all
 * other work happens on that thread. A run needs the device GUID from SettingsProvider before it
 * fetches anything. Hive names go through SecurityControlCollector.GetHive, so jobs accept the
 * same hive spellings as the control checks. A failing job is recorded and the loop moves on, but
 * a failure outside the loop is only logged and nothing is submitted.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Runs the remediation jobs from the web service, each writing one registry string value,
    /// and reports the outcome of each
    /// </summary>
    public class RemediationJobs
    {
        /// <summary>
        /// Holds the thread of the latest run. Collect replaces it without checking for a run still
        /// in progress, so two calls can run two passes at once.
        /// </summary>
        private Thread _thread;

        public RemediationJobs()
        {
            Console.WriteLine("Remediation Jobs");
        }

        /// <summary>
        /// Run the remediation jobs on a background thread
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "RemediationJobs";
            // As a background thread, a run still in progress does not keep the process alive once
            // its foreground threads end.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.RemediationJobs, "Starting remediation jobs", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                // Without a GUID the run stops before any web call, so nothing is fetched or
                // reported.
                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.RemediationJobs, "No guid...Giving up", false);
                    return;
                }

                JArray jobs = APIClient.GetConfiguration("GetRemediationJobs", guid);

                // A null answer and an empty array both end the run, so an empty results list is
                // never submitted.
                if (jobs == null || jobs.Count == 0)
                {
                    AVLog.Log(LogSource.RemediationJobs, "No remediation jobs configuration", false);
                    return;
                }

                JArray results = new JArray();

                foreach (JToken job in jobs)
                {
                    // Array items that are not JSON objects are skipped without a result entry, so
                    // the results can be fewer than the jobs.
                    JObject o = job as JObject;

                    if (o != null)
                    {
                        // The id is echoed back as the server sent it.
                        JToken id = o["Id"];

                        try
                        {
                            // GetHive throws ArgumentException for an unknown hive name, which
                            // lands in the catch below as a failed job before anything is written.
                            uint hive = SecurityControlCollector.GetHive(o.GetString("Hive"));
                            string key = o.GetString("Key");

                            // If SetRegStringValue throws after CreateRegKey succeeded, the job is
                            // reported as failed and the newly created key stays in place.
                            RegWMIHelper.CreateRegKey(hive, key);
                            RegWMIHelper.SetRegStringValue(hive, key, o.GetString("ValueName"), o.GetString("Value"));

                            // Error is present as null on success, so success and failure records
                            // carry the same three fields.
                            results.Add(new JObject()
                            {
                                { "Id", id },
                                { "Success", true },
                                { "Error", null }
                            });
                        }
                        catch (Exception ex)
                        {
                            AVLog.Log(LogSource.RemediationJobs, "Failed running remediation job " + id, false);
                            AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                            AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);

                            results.Add(new JObject()
                            {
                                { "Id", id },
                                { "Success", false },
                                { "Error", ex.Message }
                            });
                        }
                    }
                }

                // All job results go in this single submission, and the API root is read from
                // settings again on every run.
                ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
                {
                    { "Command", "SubmitRemediationResults" },
                    { "GUID", guid },
                    { "deviceName", Environment.MachineName },
                    { "Results", results }
                });

                // On failure the log shows the service's Result, or the raw response when Result
                // is null.
                AVLog.Log(LogSource.RemediationJobs, res.Success ? $"Successfully sent {results.Count} remediation results" : "Failed sending remediation results to webservice: " + (res.Result ?? res.Raw), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, "Parent try catch", false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.RemediationJobs, "Finished remediation jobs", false);
        }
    }
}
