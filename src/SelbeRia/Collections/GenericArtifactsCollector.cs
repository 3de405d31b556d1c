/*
 * Gathers files named by server-configured path patterns into the ArtifactsCollected folder under
 * the read-only offload path, and reports their source paths to the web service. ThreadCollection,
 * run on a background thread by Collect, reads the device GUID, fetches the policies and takes the
 * interval and the Paths list from each. It then expands every pattern into a folder walk filtered
 * by MatchesWildcard. Failures are contained at three levels: one file, one pattern or the whole
 * run. Each is logged with its message and stack trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AppPaths;
using Newtonsoft.Json.Linq;
using StringUtilities;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Copies the files matching the configured path patterns into the read-only offload folder
    /// and reports which files were copied
    /// </summary>
    public class GenericArtifactsCollector
    {
        private Thread _thread;

        public GenericArtifactsCollector()
        {
            Console.WriteLine("Generic Artifacts Collection");
        }

        /// <summary>
        /// Run a generic artifacts collection on a background thread
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "GenericArtifactsCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.GenericArtifactsCollector, "Starting generic artifacts collection", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.GenericArtifactsCollector, "No guid...Giving up", false);
                    return;
                }

                JArray policies = APIClient.GetConfiguration("GetGenericArtifactsConfig", guid);

                if (policies == null || policies.Count == 0)
                {
                    AVLog.Log(LogSource.GenericArtifactsCollector, "No generic artifacts configuration", false);
                    return;
                }

                // Patterns from all policies are pooled in array order. A pattern listed twice is
                // walked twice, and its files are copied and reported twice.
                List<string> patterns = new List<string>();

                foreach (JToken policy in policies)
                {
                    JObject o = policy as JObject;

                    if (o != null)
                    {
                        // Set once per object policy, in array order. Entries that are not objects
                        // contribute neither an interval nor paths.
                        Scheduler.SetGenericArtifactsJobInterval(o.GetString("interval"));
                        patterns.AddRange(o.GetStringList("Paths"));
                    }
                }

                // One folder shared by all patterns, and copies keep only the bare file name. Two
                // matches with the same name therefore overwrite each other's copy, while both
                // source paths are still reported.
                string destination = Path.Combine(AppPaths2.GetOffloadCollectionReadOnlyPath(), "ArtifactsCollected");

                if (!Directory.Exists(destination))
                {
                    Directory.CreateDirectory(destination);
                }

                List<string> copiedPaths = new List<string>();

                foreach (string pattern in patterns)
                {
                    try
                    {
                        // The folder searched is everything before the last separator that comes
                        // ahead of the first "*", kept with that separator so a root stays a root.
                        int star = pattern.IndexOf('*');
                        string head = star < 0 ? pattern : pattern.Substring(0, star);
                        // Example: for C:\Users\*\Desktop\*.lnk the first "*" is at index 9, the
                        // head is C:\Users\ and its last separator is at 8, so the folder is
                        // C:\Users\. A pattern with no "*", such as C:\Logs\app.log, searches
                        // C:\Logs\. With no separator at all, LastIndexOfAny gives -1, the folder
                        // is empty, and the Exists check below skips the pattern.
                        string folder = head.Substring(0, head.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

                        if (!Directory.Exists(folder))
                        {
                            AVLog.Log(LogSource.GenericArtifactsCollector, "Folder not found for pattern " + pattern, false);
                            continue;
                        }

                        // The whole tree under the folder is listed first, and every file is then
                        // tested against the full pattern, so a broad folder such as a drive root
                        // is walked completely. If any subfolder cannot be listed, GetFiles throws
                        // and the catch below drops the entire pattern.
                        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        {
                            if (file.MatchesWildcard(pattern))
                            {
                                try
                                {
                                    // Overwrite is on, so a copy left by an earlier run or an
                                    // earlier pattern is replaced.
                                    File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
                                    // Only paths whose copy succeeded are reported.
                                    copiedPaths.Add(file);
                                }
                                catch (Exception ex)
                                {
                                    AVLog.Log(LogSource.GenericArtifactsCollector, "Failed copying " + file, false);
                                    AVLog.Log(LogSource.GenericArtifactsCollector, ex.Message ?? "", false);
                                    AVLog.Log(LogSource.GenericArtifactsCollector, ex.StackTrace ?? "", false);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.GenericArtifactsCollector, "Failed collecting pattern " + pattern, false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, ex.StackTrace ?? "", false);
                    }
                }

                // Sent even when nothing was copied, with an empty Artifacts array.
                ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
                {
                    { "Command", "SubmitGenericArtifacts" },
                    { "GUID", guid },
                    { "deviceName", Environment.MachineName },
                    { "Artifacts", copiedPaths.ToArray().ToJArray() }
                });

                AVLog.Log(LogSource.GenericArtifactsCollector, res.Success ? $"Successfully sent {copiedPaths.Count} artifacts" : "Failed sending generic artifacts to webservice: " + (res.Result ?? res.Raw), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.GenericArtifactsCollector, "Parent try catch", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.GenericArtifactsCollector, "Finished generic artifacts collection", false);
        }
    }
}
