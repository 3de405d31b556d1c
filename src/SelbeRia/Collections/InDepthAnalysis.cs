/*
 * Takes a snapshot of the running processes and posts each readable one's name, id, executable
 * path and cached signature result to the web service. Collect runs ThreadCollection on a
 * background thread. Unlike the configuration-driven collectors, this one fetches no policy and
 * sets no interval; it needs only the device GUID. A process that throws is logged and skipped,
 * and every Process object is disposed whatever happens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports the running processes with their executable path and signature details
    /// </summary>
    public class InDepthAnalysis
    {
        /// <summary>
        /// Holds only the latest thread; each Collect starts a new one.
        /// </summary>
        private Thread _thread;

        public InDepthAnalysis()
        {
            Console.WriteLine("In Depth Analysis Collection");
        }

        /// <summary>
        /// Run the process analysis on a background thread
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "InDepthAnalysis";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.InDepthAnalysis, "Starting in depth analysis", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.InDepthAnalysis, "No guid...Giving up", false);
                    return;
                }

                JArray processes = new JArray();

                // GetProcesses returns a snapshot, so processes started during the walk are not
                // seen.
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        // Processes whose executable cannot be read (access denied, already
                        // exited, kernel threads named instead of a file) are left out of the
                        // report.
                        string path = p.MainModule.FileName;

                        // A path that is not found on disk, for example an executable deleted
                        // after launch, leaves the process out without logging anything.
                        if (File.Exists(path))
                        {
                            // The signature comes from SigCheckHelper's cache lookup by path, so
                            // several processes of one executable use the same lookup key.
                            processes.Add(new JObject()
                            {
                                { "Name", p.ProcessName },
                                { "Id", p.Id },
                                { "Path", path },
                                { "Signature", SigCheckHelper.GetSigcheckResultFromCache(path) }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.InDepthAnalysis, "Skipping process " + p.Id, true);
                        AVLog.Log(LogSource.InDepthAnalysis, ex.Message ?? "", true);
                        AVLog.Log(LogSource.InDepthAnalysis, ex.StackTrace ?? "", true);
                    }
                    finally
                    {
                        // Runs on both the skip path and the success path, releasing what each
                        // Process holds.
                        p.Dispose();
                    }
                }

                ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
                {
                    { "Command", "SubmitInDepthAnalysis" },
                    { "GUID", guid },
                    { "deviceName", Environment.MachineName },
                    { "Processes", processes }
                });

                // The count is the number of processes reported, not the number found.
                AVLog.Log(LogSource.InDepthAnalysis, res.Success ? $"Successfully sent {processes.Count} processes" : "Failed sending in depth analysis to webservice: " + (res.Result ?? res.Raw), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.InDepthAnalysis, "Parent try catch", false);
                AVLog.Log(LogSource.InDepthAnalysis, ex.Message ?? "", false);
                AVLog.Log(LogSource.InDepthAnalysis, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.InDepthAnalysis, "Finished in depth analysis", false);
        }
    }
}
