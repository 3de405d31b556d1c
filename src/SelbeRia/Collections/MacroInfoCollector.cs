/*
 * Reads the Office VBAWarnings value for Word, Excel and PowerPoint under every Office version key
 * of every user hive, and posts the results to the web service. Collect runs ThreadCollection on a
 * background thread, which needs only the device GUID and fetches no policy or interval. The
 * registry is walked through RegWMIHelper from the HKEY_USERS root downward. Any exception ends
 * the run in the outer catch.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports the Office macro security level (VBAWarnings) of every user hive, Office version
    /// and application
    /// </summary>
    public class MacroInfoCollector
    {
        /// <summary>
        /// Root key handle for every RegWMIHelper call here. The hive names returned under it
        /// become the prefixes of the deeper paths.
        /// </summary>
        private const uint HKEY_USERS = 0x80000003;

        private Thread _thread;

        public MacroInfoCollector()
        {
            Console.WriteLine("Macro Info Collection");
        }

        /// <summary>
        /// Run the macro settings collection on a background thread
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "MacroInfoCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.MacroInfoCollector, "Starting macro info collection", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "No guid...Giving up", false);
                    return;
                }

                JArray macroSettings = new JArray();

                // A registry failure here ends the run in the catch below and nothing is sent.
                foreach (string hive in RegWMIHelper.GetRegKeys(HKEY_USERS, ""))
                {
                    // Every subkey under Software\Microsoft\Office is taken as a version, whatever
                    // its name.
                    foreach (string version in RegWMIHelper.GetRegKeys(HKEY_USERS, hive + @"\Software\Microsoft\Office"))
                    {
                        // Three entries are added per version, whether or not the application's
                        // key exists. For example, 2 hives with 3 version keys each give 2 × 3 × 3
                        // = 18 entries.
                        foreach (string app in new string[] { "Word", "Excel", "PowerPoint" })
                        {
                            // For hive H and version V, the path read is
                            // H\Software\Microsoft\Office\V\Word\Security, and likewise for Excel
                            // and PowerPoint.
                            long value = RegWMIHelper.GetRegLongValue(HKEY_USERS, hive + @"\Software\Microsoft\Office\" + version + @"\" + app + @"\Security", "VBAWarnings");

                            macroSettings.Add(new JObject()
                            {
                                { "User", hive },
                                { "Version", version },
                                { "Application", app },
                                { "VBAWarnings", value }
                            });
                        }
                    }
                }

                ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
                {
                    { "Command", "SubmitMacroInfo" },
                    { "GUID", guid },
                    { "deviceName", Environment.MachineName },
                    { "MacroSettings", macroSettings }
                });

                AVLog.Log(LogSource.MacroInfoCollector, res.Success ? $"Successfully sent {macroSettings.Count} macro settings" : "Failed sending macro settings to webservice: " + (res.Result ?? res.Raw), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.MacroInfoCollector, "Parent try catch", false);
                AVLog.Log(LogSource.MacroInfoCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.MacroInfoCollector, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.MacroInfoCollector, "Finished macro info collection", false);
        }
    }
}
