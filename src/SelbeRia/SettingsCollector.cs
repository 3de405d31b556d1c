/*
 * Writes the current settings from SettingsProvider as text to settings.json in the offload
 * collection folder, creating the folder first. Each call overwrites the earlier file. A failure
 * is only logged, under the SettingsProvider log source, and the method still returns normally.
 */
using System;
using System.IO;
using AppPaths;

namespace SelbeRia
{
    /// <summary>
    /// Puts the agent's settings into the offload collection.
    /// </summary>
    public class SettingsCollector
    {
        public SettingsCollector()
        {
            Console.WriteLine("SettingsCollector::constructor()");
        }

        public void Collect()
        {
            try
            {
                Directory.CreateDirectory(AppPaths2.GetOffloadCollectionPath());
                File.WriteAllText(Path.Combine(AppPaths2.GetOffloadCollectionPath(), "settings.json"), SettingsProvider.GetInstance().GetSettings().ToString());
                AVLog.Log(LogSource.SettingsProvider, "Settings collected", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SettingsProvider, "Exception collecting settings", false);
                AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
            }
        }
    }
}
