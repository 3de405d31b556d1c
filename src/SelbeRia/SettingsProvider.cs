using System;
using System.IO;
using AppPaths;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// Reads the agent's settings from settings.json in the install folder. The file is read again
    /// when it has changed, since the Scheduler re-reads intervals after each run.
    /// </summary>
    public class SettingsProvider
    {
        private static SettingsProvider _instance;
        private static readonly object _instanceLock = new object();

        private readonly object _settingsLock = new object();
        private JObject _settings = new JObject();
        private DateTime _loadedWriteTime = DateTime.MinValue;

        public static SettingsProvider GetInstance()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new SettingsProvider();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The value under key as text, or null when the key or the file is missing.
        /// </summary>
        public string GetSetting(string key)
        {
            JToken value = GetSettings()[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }
            return value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
        }

        public string GetDeviceGuid()
        {
            return GetSetting("device_guid");
        }

        /// <summary>
        /// A copy of the whole settings object.
        /// </summary>
        public JObject GetSettings()
        {
            lock (_settingsLock)
            {
                Reload();
                return (JObject)_settings.DeepClone();
            }
        }

        private void Reload()
        {
            string path = Path.Combine(AppPaths2.GetInstallFolder(), "settings.json");
            try
            {
                DateTime writeTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                if (writeTime == _loadedWriteTime)
                {
                    return;
                }
                // Taken first, so a bad file is logged once and the last good settings are kept.
                _loadedWriteTime = writeTime;
                _settings = writeTime == DateTime.MinValue ? new JObject() : JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SettingsProvider, "Could not read settings file " + path, false);
                AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
            }
        }
    }
}
