/*
 * Runs one background pass that checks an enable setting, fetches the device's log filter entries
 * from an API, and for each entry brings a local monitoring service into the wanted state before
 * running an export helper. The helpers share state through instance fields.
 * InitializeCollectorSettings loads the wanted and last-installed settings.
 * FindServiceExecutablePath and DetermineSysmonActions set the per-entry path and flags.
 * ApplyFilterConfig reads all of these to choose between installing, reinstalling, reapplying the
 * config or leaving the service alone. A per-source hash kept in a text file under the data folder
 * tells whether an entry's config changed since it was last applied, and failures inside the
 * thread are logged rather than thrown out of it.
 */
using AppPaths;
using Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessHelpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using TextUtils;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Working state lives in instance fields rather than being passed between methods, so the call
    /// order in ThreadCollection matters: settings first, then the per-entry service lookup, then
    /// DetermineSysmonActions, then ApplyFilterConfig.
    /// </summary>
    public class SysmonLogCollector
    {
        private Thread _thread;

        /// <summary>
        /// These are the wanted settings. InitializeCollectorSettings fills them from the settings
        /// provider, using defaults for missing values, and expands environment variables in the
        /// install directory. UpdateSysmonSettingsFile writes these four values to the settings
        /// file after an install or reinstall.
        /// </summary>
        private string _executableName;
        private string _installDirectory;
        private string _serviceName;
        private string _serviceOption;

        /// <summary>
        /// These are the values read back from the settings file by InitializeCollectorSettings;
        /// they stay null when the file is missing or unreadable. A null _installedExecutableName
        /// makes DetermineSysmonActions choose a fresh install, and it stops ThreadCollection from
        /// purging when collection is disabled.
        /// </summary>
        private string _installedExecutableName;
        private string _installedDirectory;
        private string _installedServiceName;
        private string _installedServiceOption;

        /// <summary>
        /// _sysmonDataDir is the hash data folder under the monitoring root, and the settings file
        /// and every per-source hash file sit inside it, so PurgeSysmon deleting it also clears
        /// them. _sysmonBinaryPath starts as install directory plus executable name and is replaced
        /// by a found service's image path.
        /// </summary>
        private string _sysmonDataDir;
        private string _pathToUpcomingConfigurationFile;
        private string _sysmonBinaryPath;
        private string _pathToSysmonSettingsFile;
        /// <summary>
        /// True when the combined hash of the wanted settings differs from that of the settings
        /// file, including when the file is absent. It leads to a reinstall only when no existing
        /// service was found and the recorded service is installed.
        /// </summary>
        private bool _settingsChanged;
        /// <summary>
        /// Image path of a monitoring service already registered on the machine, or null or blank
        /// when none was found. It is set per filter entry, and DetermineSysmonActions and
        /// ApplyFilterConfig read it to take the branch that never installs.
        /// </summary>
        private string _serviceExecutablePath;

        /// <summary>
        /// Action flags set by DetermineSysmonActions and read by ApplyFilterConfig.
        /// DetermineSysmonActions sets at most one of them, with install taking priority over
        /// reinstall, and reinstall over not running.
        /// </summary>
        private bool _shouldInstall;
        private bool _shouldReinstall;
        private bool _sysmonNotRunning;
        /// <summary>
        /// Set once by the constructor. It only controls whether the export helper's error log is
        /// copied into the agent log, and it is separate from the enable setting that
        /// ThreadCollection checks.
        /// </summary>
        private bool _isLogEnabled;
       
        /// <summary>
        /// Reads the enable-log flag file once, so later changes to that file take effect only in a
        /// new instance. A missing file leaves the log copy off.
        /// </summary>
        public SysmonLogCollector()
        {
            _sysmonDataDir = Path.Combine(AppPaths2.GetSysmonRootDir(), Constants.HashDataDirectory);
            var enablePath = Path.Combine(AppPaths2.GetConfigDir(), Constants.EnableSysmonLogFileName);
            // The file text is trimmed and lowercased before the comparison, so a file containing
            // " Yes " is compared as "yes".
            _isLogEnabled = File.Exists(enablePath) && File.ReadAllText(enablePath).Trim().ToLower() == Constants.EnableSysmonLog;

            Console.WriteLine(Constants.SysmonLogCollectorAlive);
        }

        /// <summary>
        /// Returns at once; the work runs on a background thread, which does not keep the process
        /// alive on exit. Each call starts a new thread over the same instance and overwrites
        /// _thread.
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(new ThreadStart(ThreadCollection));
            _thread.Name = Constants.SysmonLogCollectorThreadName;
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>
        /// Performs one full pass: load the settings, check the enable setting, fetch the filter
        /// entries, then reconcile the service and run the export helper entry by entry. Being
        /// public, it can also be called directly on the caller's thread.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonLogCollectorThreadStarted, false);
            try
            {
                // Must come first. It sets the paths, the installed values used by the purge check
                // below, and the _settingsChanged flag that DetermineSysmonActions reads.
                InitializeCollectorSettings();

                // A missing, unparseable or false setting disables collection. For example, "True"
                // parses to true, while "yes" fails TryParse and counts as disabled. A purge is
                // attempted only when the settings file recorded an installed executable.
                if (!bool.TryParse(SettingsProvider.GetInstance().GetSetting(Constants.SysmonLogSettingEnabledKey), out bool isLogEnabled) || !isLogEnabled)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonLogCollectionNotEnabled, false);
                    if (!string.IsNullOrEmpty(_installedExecutableName) && !string.IsNullOrEmpty(_sysmonDataDir))
                    {
                        PurgeSysmon(_installedExecutableName, _sysmonDataDir);
                    }
                    return;
                }

                AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonLogCollectionEnabled, true);
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();

                AVLog.Log(LogSource.SysmonLogCollector, Constants.DeviceGuidSupplied + deviceGuid + Constants.DeviceGuidSuppliedSuffix, false);

                // The id is logged before this check, so an empty value shows in the log. Null or
                // empty ends the pass before any request is sent.
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SysmonLogCollector, Constants.DeviceGuidNotSupplied, false);
                    return;
                }

                JArray jsonData = RetrieveLogFiltersForDevice(deviceGuid);

                // RetrieveLogFiltersForDevice returns null for a failed call, a blank result or a
                // body that is not a JSON array, so those cases and an empty array all end the
                // pass here.
                if (jsonData == null || jsonData.Count == 0)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, Constants.JsonResponseNull, false);
                    return;
                }

                AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.JsonResponseTotalNoOfRecords, jsonData.Count), false);

                // The archived config folder is deleted recursively at the start of every enabled
                // pass that received at least one entry.
                string pathToArchivedConfigFiles = Path.Combine(AppPaths2.GetSysmonRootDir(), Constants.ArchivedConfigFilesDirectory);

                if (Directory.Exists(pathToArchivedConfigFiles))
                {
                    Directory.Delete(pathToArchivedConfigFiles, true);
                }

                // Entries that are not JSON objects are skipped without a log line. Only
                // EventLogNotFoundException is handled per entry; any other exception leaves the
                // loop for the outer catch, so later entries wait for the next pass.
                foreach (var sysmonLogFilterConfig in jsonData)
                {
                    try
                    {
                        var jObject = sysmonLogFilterConfig as JObject;
                        if (jObject != null)
                        {
                            if (jObject != null)
                            {
                                var logSourceName = JsonExtensions.GetPropertyString(jObject, Constants.LogSourceName);
                                // From the tag, the code reads the wanted config hash and the
                                // config content for ApplyFilterConfig, the service name copied
                                // into the export options, and the value under
                                // AgentSettingsKeyV1ExecutablePath, which is passed to the service
                                // lookup as an extra name.
                                var logSourceTag = JsonExtensions.GetNestedObject(jObject, Constants.LogSourceTag);

                                if (logSourceTag != null)
                                {
                                    // The stored value is null on the first run for a source, or
                                    // when the name resolves outside the hash folder.
                                    // ApplyFilterConfig treats null as differing from any hash in
                                    // the filter config.
                                    var hash = FetchSysmonHash(logSourceName);
                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.CollectSysmonLog + logSourceName + Constants.StoredHashLabel + (hash ?? Constants.NotInitialized) + Constants.CollectSysmonLogSuffix, true);

                                    // A monitor service already present on the machine takes
                                    // priority. When one is found, its registered image path
                                    // replaces the binary path built from settings, and the
                                    // install branch in ApplyFilterConfig is skipped.
                                    _serviceExecutablePath = FindServiceExecutablePath((logSourceTag[Constants.AgentSettingsKeyV1ExecutablePath])?.ToString());

                                    // A blank result leaves _sysmonBinaryPath as it was.
                                    // ApplyFilterConfig then takes the branch that copies the
                                    // bundled binary to that path.
                                    if (!TextHelper.IsNullOrBlank(_serviceExecutablePath))
                                    {
                                        _sysmonBinaryPath = _serviceExecutablePath;
                                    }

                                    // Order matters: DetermineSysmonActions reads the
                                    // _serviceExecutablePath set just above, and ApplyFilterConfig
                                    // reads the flags it sets. ApplyFilterConfig catches its own
                                    // failures, so the export below still runs when updating the
                                    // service fails.
                                    DetermineSysmonActions();

                                    ApplyFilterConfig(logSourceTag, logSourceName, hash);
                                   
                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ExportingSysmonEvents, true);

                                    // All four export paths are built in the agent config folder
                                    // and are reused for every entry, so each entry overwrites the
                                    // previous entry's files.
                                    string exportHelperPath = Path.Combine(AppPaths2.GetConfigDir(), "sysmonconfig-export.xml");
                                    string exportOptionsFile = Path.Combine(AppPaths2.GetConfigDir(), "sysmonconfig-export-out.xml");
                                    string outputFile = Path.Combine(AppPaths2.GetConfigDir(), Constants.ExportOutputFileName);
                                    string exportErrorLogFile = Path.Combine(AppPaths2.GetConfigDir(), "ErrorLogWhenRunningSysmon.txt");

                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.AttemptingToStart + exportHelperPath, true);
                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ExportingConfigTo + exportOptionsFile, true);

                                    ProcessStartInfo startInfo = new ProcessStartInfo(exportHelperPath);

                                    // Files left by an earlier run are deleted first, so the
                                    // error-log check after the helper exits only sees output
                                    // written by this run.
                                    if (File.Exists(exportOptionsFile))
                                        File.Delete(exportOptionsFile);
                                    if (File.Exists(outputFile))
                                        File.Delete(outputFile);
                                    if (File.Exists(exportErrorLogFile))
                                        File.Delete(exportErrorLogFile);

                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ExportOutputFileLabel + outputFile, true);

                                    // The options hold the output format and file, the environment
                                    // setting, the entry's service name taken from the tag, and
                                    // the error log path with CreateErrorLogKey set to true.
                                    JObject exportOptions = new JObject();
                                    exportOptions.Add(Constants.OutputFormatKey, Constants.OutputFormatValue);
                                    exportOptions.Add(Constants.OutputFileKey, outputFile);
                                    exportOptions.Add(Constants.EnvironmentKey, SettingsProvider.GetInstance().GetSetting(Constants.EnvironmentSettingKey));
                                    exportOptions.Add(Constants.ServiceName, logSourceTag[Constants.ServiceName]);
                                    exportOptions.Add(Constants.ErrorLogFileKey, exportErrorLogFile);
                                    exportOptions.Add(Constants.CreateErrorLogKey, true);

                                    File.WriteAllText(exportOptionsFile, exportOptions.ToString(Newtonsoft.Json.Formatting.None));

                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ExportOptionsWritten, true);
                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.RunningExportHelper, true);
                                   
                                    // The options path is placed between the OpeningQuote and
                                    // ClosingQuote constants. UseShellExecute false starts the
                                    // helper directly, and CreateNoWindow hides its window.
                                    startInfo.Arguments = Constants.OpeningQuote + exportOptionsFile + Constants.ClosingQuote;
                                    startInfo.UseShellExecute = false;
                                    startInfo.CreateNoWindow = true;
                                   
                                    FileAccessHelper.GrantAccess(exportHelperPath, exportOptionsFile);

                                    // Blocks with no timeout, so the next entry starts only after
                                    // the helper has exited.
                                    var process = Process.Start(startInfo);
                                    process.WaitForExit();
                                    process.Dispose();

                                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ExportHelperFinished, false);

                                    // The error log is copied into the agent log only when the
                                    // constructor found the enable-log flag file. A non-empty
                                    // error log does not stop the pass.
                                    if (_isLogEnabled && File.Exists(exportErrorLogFile))
                                    {
                                        string contents = File.ReadAllText(exportErrorLogFile);

                                        AVLog.Log(LogSource.SysmonLogCollector, Constants.ExportHelperErrorLogHeader, true);
                                        AVLog.Log(LogSource.SysmonLogCollector, Constants.ExportHelperErrorLogPrefix + contents, true);
                                    }
                                }
                                else
                                {
                                    // This is not an EventLogNotFoundException, so it skips the
                                    // per-entry catch and ends the loop at the outer catch.
                                    throw new Exception(Constants.LogSourceTagNotFound + logSourceName + Constants.Dot);
                                }

                                logSourceTag = null;
                            }

                            jObject = null;
                        }
                    }
                    catch (EventLogNotFoundException e)
                    {
                        // An EventLogNotFoundException from any step of this entry is logged, and
                        // the loop moves on to the next entry.
                        AVLog.Log(LogSource.SysmonLogCollector, Constants.EventLogNotfoundException, false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
                    }
                }

                if (jsonData != null)
                {
                    jsonData.Clear();
                    jsonData = null;
                }
            }
            catch (Exception e)
            {
                // Any other failure ends the pass here; the finished message below is logged
                // either way.
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredDuringSysmonLogCollection, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonLogCollectorThreadFinished, false);
        }

        /// <summary>
        /// Sends one request holding the method name, the device id, the machine name and fixed OS
        /// and product values, and returns the parsed array. Null comes back on a transport
        /// exception, an unsuccessful or blank response, or a body that is not a JSON array. Parse
        /// errors are swallowed without a log line, and the "received" message is logged in every
        /// case that does not throw.
        /// </summary>
        private JArray RetrieveLogFiltersForDevice(string deviceGuid)
        {
            JArray jsonData = null;
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.RequestingLogSourceFilters, true);
                // The API host is read from the settings provider on every call, and no client is
                // kept between passes.
                APIClient client = new APIClient(SettingsProvider.GetInstance().GetSetting(Constants.HostKey));
                JObject payload = new JObject{
                 { Constants.MethodKey, Constants.GetSysmonLogFiltersMethodName},
                 { Constants.DeviceGuidKey, deviceGuid},
                 { Constants.ComputerNameKey, System.Environment.MachineName},
                 { Constants.OperatingSystemKey, Constants.OperatingSystemName },
                 { Constants.ProductVersionKey, Constants.ProductVersion } };

                var response = client.Call(payload);

                if (response.Success && !string.IsNullOrWhiteSpace(response.Result))
                {
                    try
                    {
                        jsonData = JArray.Parse(response.Result);
                    }
                    catch { }
                }
                payload = null;

                AVLog.Log(LogSource.SysmonLogCollector, Constants.LogSourceFiltersReceived, false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileRequestingLogSourceFilters, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }

            return jsonData;
        }
        /// <summary>
        /// Returns the stored text exactly as written, with no trimming. ApplyFilterConfig compares
        /// it with ordinal string equality, so extra whitespace in the file counts as a change.
        /// </summary>
        private string FetchSysmonHash(string logSource)
        {
            string hash = null;
            // Construct the path to the hash file inside HashData folder
            string path = GetHashFilePath(logSource);

            // Check if the file exists
            if (path != null && File.Exists(path))
            {
                hash = File.ReadAllText(path);
            }
            return hash;
        }
        /// <summary>
        /// Throws when the source name escapes the hash folder. That exception reaches
        /// ApplyFilterConfig's catch after the service has already been started.
        /// </summary>
        private void PersistSysmonHash(string logSource, string hash)
        {
            // The folder is created here because a reinstall earlier in the same entry may have
            // deleted it through PurgeSysmon.
            if (!Directory.Exists(Path.Combine(AppPaths2.GetSysmonRootDir(), Constants.HashDataDirectory)))
            {
                Directory.CreateDirectory(Path.Combine(AppPaths2.GetSysmonRootDir(), Constants.HashDataDirectory));
            }
            var filename = GetHashFilePath(logSource);
            if (filename == null)
            {
                throw new UnauthorizedAccessException("Log source name does not resolve to a file inside the hash data folder.");
            }
            // Replaces the previous hash for this source; the next pass reads it through
            // FetchSysmonHash.
            File.WriteAllText(filename, hash);
        }
        /// <summary>
        /// Maps a source name to the name plus the text extension inside the hash folder, or
        /// returns null when the resolved path falls outside that folder. For example, "web"
        /// resolves inside the folder, while "..\web" resolves to its parent and gives null.
        /// </summary>
        private static string GetHashFilePath(string logSource)
        {
            string baseDir = Path.GetFullPath(Path.Combine(AppPaths2.GetSysmonRootDir(), Constants.HashDataDirectory));
            string path = Path.GetFullPath(Path.Combine(baseDir, logSource + Constants.TextFileExtension));
            // The separator is appended so a sibling folder sharing the prefix does not pass: with
            // a base of C:\Data\Hash, the path C:\Data\Hash2\x.txt fails the check. The comparison
            // ignores case, as Windows paths do.
            string prefix = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path : null;
        }
        /// <summary>
        /// Returns null when the file is missing, unreadable or not a JSON object, and logs only
        /// the last two cases. InitializeCollectorSettings treats null as nothing recorded.
        /// </summary>
        private JObject ReadSysmonSettingFile(string fileName)
        {
            JObject data = null;
            try
            {
                if (File.Exists(fileName))
                {
                    data = JObject.Parse(File.ReadAllText(fileName));
                }
            }
            catch (System.Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.CouldNotReadSysmonSettingsFile, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
            return data;
        }
        /// <summary>
        /// Writes the four wanted values under the constant keys, replacing the whole file; it is
        /// called right after InstallSysmon on both install paths. A failure is only logged, so the
        /// installation is not undone.
        /// </summary>
        private void UpdateSysmonSettingsFile(string fileName)
        {
            try
            {
                JObject obj = new JObject();
                obj[Constants.AgentSettingsKeyV1Md5Key] = _executableName;
                obj[Constants.Sha1Key] = _installDirectory;
                obj[Constants.AgentSettingsKeyV1Sha256Key] = _serviceName;
                obj[Constants.ExecutablePathKeyV1] = _serviceOption;

                // Creates the data folder first, because PurgeSysmon deletes it during a reinstall
                // just before this runs.
                new FileInfo(fileName).Directory.Create();

                File.WriteAllText(fileName, obj.ToString(Newtonsoft.Json.Formatting.Indented));
                obj = null;
            }
            catch (System.Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.CouldNotUpdateSysmonSettingsFile, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }
        /// <summary>
        /// Loads the wanted settings from the provider, loads the last applied ones from the
        /// settings file, and sets _settingsChanged to whether they differ. Failures are logged and
        /// leave the fields as they were.
        /// </summary>
        private void InitializeCollectorSettings()
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.InitializingCollectorSettings, true);

                _pathToSysmonSettingsFile = Path.Combine(_sysmonDataDir, Constants.SysmonSettingsFileName);

                AVLog.Log(LogSource.SysmonLogCollector, Constants.SettingsFilePathPrefix + _pathToSysmonSettingsFile + Constants.SettingsFilePathSuffix, true);

                // Read and initialize configuration parameters from Settings Provider
                _executableName = SettingsProvider.GetInstance().GetSetting(Constants.ExecutableNameSettingKey) ?? Constants.DefaultExecutableName;
                // GetSetting is called twice here, once to test for null and once for the value.
                // Both the setting and the default have environment variables expanded, so
                // %ProgramFiles%\X becomes the real program files path.
                _installDirectory = SettingsProvider.GetInstance().GetSetting(Constants.InstallDirectorySettingKey) != null ? System.Environment.ExpandEnvironmentVariables(SettingsProvider.GetInstance().GetSetting(Constants.InstallDirectorySettingKey)) : System.Environment.ExpandEnvironmentVariables(Constants.DefaultInstallDirectory);
                _serviceName = (SettingsProvider.GetInstance().GetSetting(Constants.ServiceNameSettingKey)) ?? Constants.DefaultServiceName;
                _serviceOption = (SettingsProvider.GetInstance().GetSetting(Constants.ServiceOptionSettingKey)) ?? Constants.DefaultServiceOption;

                //Gather the hash of the values of the configuration parameters.
                int hashOfServiceConfigArgs = _executableName.GetHashCode() ^ _installDirectory.GetHashCode() ^ _serviceName.GetHashCode() ^ _serviceOption.GetHashCode();

                //Initialize
                int settingsFileContentsHashValue = -1;
                // When the file is missing or unreadable, the installed fields keep their earlier
                // values and the file hash stays -1.
                JObject currentStatus = ReadSysmonSettingFile(_pathToSysmonSettingsFile);

                if (currentStatus != null)
                {
                    // Each stored value is trimmed, but the wanted values from the provider are
                    // not, so stray whitespace in a setting gives a different hash code.
                    _installedExecutableName = currentStatus?["MD5"]?.ToString().Trim();
                    _installedDirectory = currentStatus?["SHA1"]?.ToString().Trim();
                    _installedServiceName = currentStatus?["SHA256"]?.ToString().Trim();
                    _installedServiceOption = currentStatus?["ExecutablePath"]?.ToString().Trim();

                    // The four hash codes are combined with XOR, and the result is only compared
                    // with the combined hash of the wanted values; it is never stored.
                    settingsFileContentsHashValue = _installedExecutableName.GetHashCode() ^ _installedDirectory.GetHashCode() ^ _installedServiceName.GetHashCode() ^ _installedServiceOption.GetHashCode();
                }

                // For example, if only the service option differs, one XOR input changes, and the
                // totals differ whenever the two option strings have different hash codes.
                // _settingsChanged then becomes true.
                _settingsChanged = settingsFileContentsHashValue != hashOfServiceConfigArgs;

                // Both paths are built from the wanted install directory. _sysmonBinaryPath may be
                // replaced per entry by an existing service's image path.
                _pathToUpcomingConfigurationFile = Path.Combine(_installDirectory, Constants.ConfigurationFileName);
                _sysmonBinaryPath = Path.Combine(_installDirectory, _executableName);

                currentStatus = null;
                AVLog.Log(LogSource.SysmonLogCollector, Constants.CollectorSettingsInitialized, false);
            }
            catch (System.Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileInitializingCollectorSettings, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }
        /// <summary>
        /// Returns the executable path of a matching registered service, or null when none matches
        /// or the lookup fails. A name matches when it equals a candidate or starts with it,
        /// ignoring case: with the candidate "mon", services "Mon" and "mon64" both match.
        /// </summary>
        private string FindServiceExecutablePath(string serviceName)
        {
            string result = null;

            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.LookingForSysmonService, true);

                // The default service name is always a candidate. The name from the tag is only
                // added to it.
                List<string> candidateNames = new List<string>() { Constants.DefaultSysmonServiceName}; // Varsayılan

                if (!TextHelper.IsNullOrBlank(serviceName))
                    candidateNames.Add(serviceName); 

                AVLog.Log(LogSource.SysmonLogCollector, Constants.PossibleNames + string.Join(Constants.Space, candidateNames) + Constants.PossibleNamesSuffix, true);

                ServiceController svc = null;
                var services = ServiceController.GetServices();
                // The loop does not stop at a match, so when several services match, the last one
                // in the enumeration wins.
                for (int i = 0; i < services.Length; i++) 
                {
                    var service = services[i];
                    if (candidateNames.Any(name => name.ToLower().Equals(service.ServiceName.ToLower()) || service.ServiceName.ToLower().StartsWith(name.ToLower())))
                        svc = service;
                }

                if (svc != null)
                {
                    AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonServiceWasFound + svc.ServiceName + Constants.SysmonServiceWasFoundSuffix, true);

                    // The service name goes into a WMI query. Single quotes in it are
                    // backslash-escaped before ClosingSingleQuote is appended.
                    using (ManagementObjectSearcher mos = new ManagementObjectSearcher(Constants.SelectPathnameFromWin32ServiceWhere + svc.ServiceName.Replace("'", "\\'") + Constants.ClosingSingleQuote))
                    {
                        ManagementObject mo = mos.Get().Cast<ManagementObject>().FirstOrDefault();
                        if (mo != null)
                        {
                            // The raw Win32_Service PathName can include quotes and command-line
                            // arguments after the executable; only the executable's path is kept.
                            result = mo[Constants.PathName].ToString().Replace("\"", "").Trim();
                            // The path is cut after the first occurrence of the extension
                            // constant, which drops any arguments. For example, with ".exe" as the
                            // extension, "C:\T\mon64.exe" -n becomes C:\T\mon64.exe; a path
                            // without the extension is kept whole.
                            int extensionIndex = result.IndexOf(Constants.ExeExtension, StringComparison.OrdinalIgnoreCase);
                            if (extensionIndex >= 0)
                                result = result.Substring(0, extensionIndex + Constants.ExeExtension.Length);
                        }
                    }
                }
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ServiceImagePathPrefix + result + Constants.ServiceImagePathSuffix, false);

            }
            catch (System.Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileLookingForSysmonService, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
            return result;
        }
        /// <summary>
        /// True when any registered service's name equals the argument's file name without
        /// extension, ignoring case, so both "mon64" and "C:\T\mon64.exe" find a service named
        /// Mon64. The flag set inside the predicate is replaced by the FirstOrDefault result, and
        /// an exception during enumeration is logged.
        /// </summary>
        private bool IsServiceInstalled(string serviceNameOrPath)
        {
            var isServiceInstalled = false;
            try
            {
                isServiceInstalled = ServiceController.GetServices().ToList().Where((x) =>
                {
                    try
                    {
                        isServiceInstalled = x.ServiceName.ToLower() == Path.GetFileNameWithoutExtension(serviceNameOrPath).ToLower();
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileComparingServiceName, false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
                    }
                    return isServiceInstalled;
                }).FirstOrDefault() != null;

            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileCheckingServiceInstalled, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }

            return isServiceInstalled;
        }
        /// <summary>
        /// Finds the first service whose name equals the argument's file name without extension,
        /// ignoring case, and returns true only when that service's Status is Running. The flag is
        /// reset after the search because the predicate used it as scratch space, so a missing
        /// service gives false.
        /// </summary>
        private bool IsServiceRunning(string serviceNameOrPath)
        {
            bool isRunning = false;
            try
            {
                var service = ServiceController.GetServices().ToList().Where((x) =>
                {
                    try
                    {
                        isRunning = x.ServiceName.ToLower() == Path.GetFileNameWithoutExtension(serviceNameOrPath).ToLower();
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileComparingServiceName, false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
                    }

                    return isRunning;
                }).FirstOrDefault();

                isRunning = false;

                if (service != null && service.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    isRunning = true;
                }

            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileCheckingServiceRunning, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }

            return isRunning;
        }

        /// <summary>
        /// Starts the service named after the binary's file name without extension; for example,
        /// C:\T\mon64.exe looks for mon64. A missing or already running service is left alone. A
        /// start failure or a timeout after the 10-second WaitForStatus is caught and logged, so
        /// the caller goes on to persist the hash either way.
        /// </summary>
        private void StartService(string serviceExecutablePath)
        {
            try
            {
                var service = ServiceController.GetServices().ToList().Where((x) =>
                {
                    bool svcFound = false;
                    try
                    {
                        svcFound = x.ServiceName.ToLower() == Path.GetFileNameWithoutExtension(serviceExecutablePath).ToLower();

                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileComparingServiceNameToStart, false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
                    }

                    return svcFound;
                }).FirstOrDefault();

                if (service != null && service.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, Constants.CouldNotStartSysmonService, false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
                    }
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccuredDuringStartingSysmon, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }
        /// <summary>
        /// Overwrites the destination and creates its folder if needed. Failures are logged and
        /// rethrown, so ApplyFilterConfig stops before installing and the hash is not persisted,
        /// which makes the next pass retry.
        /// </summary>
        private void ProtectedFileCopy(string source, string destination)
        {
            try
            {
                // Creating the destination folder lets the first copy go into an install directory
                // that does not exist yet.
                if (!Directory.Exists(Path.GetDirectoryName(destination)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                }
                File.Copy(source, destination, true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileCopyingSysmonFile, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
                throw;
            }
        }
        /// <summary>
        /// Sets the install, reinstall and not-running flags for ApplyFilterConfig. All three are
        /// reset on both paths, so no flag carries over from the previous source.
        /// </summary>
        private void DetermineSysmonActions()
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.CheckingSysmonState, true);

                // When an existing service was found, install and reinstall are never chosen.
                // _sysmonNotRunning is set when that service is stopped, and also when no service
                // matches the path's file name, because IsServiceRunning returns false in that
                // case too.
                if (!TextHelper.IsNullOrBlank(_serviceExecutablePath))
                {
                    bool? isRunning = IsServiceRunning(_serviceExecutablePath);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.ServiceRunning, _serviceExecutablePath, isRunning), true);

                    _shouldInstall = false;
                    _shouldReinstall = false;
                    _sysmonNotRunning = false;

                    if (isRunning == false)
                    {
                        _sysmonNotRunning = true;
                    }

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.SysmonNotRunningTrigger, _sysmonNotRunning), false);
                }
                else
                {
                    // Without a recorded service name, both checks are false, which leads to a
                    // fresh install below.
                    bool isServiceRunning = TextHelper.IsNullOrBlank(_installedServiceName) ? false : IsServiceRunning(_installedServiceName);
                    bool isSysmonInstalled = TextHelper.IsNullOrBlank(_installedServiceName) ? false : IsServiceInstalled(_installedServiceName);

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.PulledSysmonServiceRunningTrigger, _installedServiceName, isServiceRunning), true);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.PulledSysmonServiceInstalledTrigger, _installedServiceName, isSysmonInstalled), true);

                    _shouldInstall = false;
                    _shouldReinstall = false;
                    _sysmonNotRunning = false;
                    // Priority order: install when nothing is recorded or the recorded service is
                    // gone, otherwise reinstall when the settings changed, otherwise reapply when
                    // the service is stopped. For example, a service that is recorded and
                    // installed but has a new service option gets a reinstall even while it is
                    // running.
                    if (_installedExecutableName == null || !isSysmonInstalled)
                    {
                        _shouldInstall = true;
                    }
                    else if (_settingsChanged)
                    {
                        _shouldReinstall = true;
                    }
                    else if (!isServiceRunning)
                    {
                        _sysmonNotRunning = true;
                    }

                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.InstallSysmonTrigger, _shouldInstall), false);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.ReinstallSysmonTrigger, _shouldReinstall), false);
                    AVLog.Log(LogSource.SysmonLogCollector, string.Format(Constants.SysmonNotRunningTrigger, _sysmonNotRunning), false);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileCheckingSysmonState, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }
        /// <summary>
        /// Applies one entry. The entry's hash under AgentSettingsKeyV1Md5Key is compared with the
        /// stored one: a null entry hash never counts as changed, while a non-null entry hash
        /// against a null stored hash does. When neither a flag nor a changed hash calls for work,
        /// nothing is written, started or persisted.
        /// </summary>
        private void ApplyFilterConfig(JObject filterConfig, string sourceName, string hash)
        {
            try
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.UpdatingSysmon, false);
                string hashInFilterConfig = filterConfig[Constants.AgentSettingsKeyV1Md5Key]?.ToString();
                var hashChanged = hashInFilterConfig != null ? !hashInFilterConfig.Equals(hash) : false;

                // Any flag or a changed hash leads to writing the config, attempting a start and
                // storing the entry's hash. The branch below decides between reconfiguring an
                // existing service and using the bundled binary.
                if (_shouldInstall || _shouldReinstall || _sysmonNotRunning || hashChanged)
                {
                    WriteConfigurationFile(_pathToUpcomingConfigurationFile, JsonExtensions.GetPropertyString(filterConfig, Constants.ConfigurationContentKey));
                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ConfigurationWrittenTo + _pathToUpcomingConfigurationFile + Constants.ConfigurationWrittenToSuffix, true);

                    // An existing service is only reconfigured, and only when it is stopped or the
                    // hash changed. Here _sysmonBinaryPath holds that service's image path.
                    if (!TextHelper.IsNullOrBlank(_serviceExecutablePath))
                    {
                        AVLog.Log(LogSource.SysmonLogCollector, Constants.InstalledSysmonPrefix + _serviceExecutablePath + Constants.InstalledSysmonSuffix, true);

                        if (File.Exists(_sysmonBinaryPath) && File.Exists(_pathToUpcomingConfigurationFile) && (_sysmonNotRunning || hashChanged))
                        {
                            AVLog.Log(LogSource.SysmonLogCollector, Constants.ApplyingConfiguration, true);

                            ApplySysmonConfiguration(_sysmonBinaryPath, _pathToUpcomingConfigurationFile);
                            AVLog.Log(LogSource.SysmonLogCollector, Constants.ConfigurationApplied, true);
                        }
                    }
                    else
                    {
                        // The bundled binary is copied over _sysmonBinaryPath every time this
                        // branch runs, even for a plain reapply. A copy failure is rethrown and
                        // aborts the entry before the start attempt and before the hash is stored.
                        ProtectedFileCopy(Path.Combine(AppPaths2.GetConfigDir(), Constants.BundledSysmonExecutableName), _sysmonBinaryPath);
                        AVLog.Log(LogSource.SysmonLogCollector, Constants.CopyingSysmonTo + _sysmonBinaryPath + Constants.CopyingSysmonToSuffix, true);

                        if (File.Exists(_sysmonBinaryPath) && File.Exists(_pathToUpcomingConfigurationFile))
                        {
                            // Follows the same priority as DetermineSysmonActions: install, then
                            // reinstall, then reapply to a stopped service, then apply a changed
                            // hash. A reinstall purges using the recorded executable name and then
                            // installs under the wanted one.
                            if (_shouldInstall)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.InstallingSysmon, true);
                                InstallSysmon(_sysmonBinaryPath, _pathToUpcomingConfigurationFile, _executableName, _serviceOption);
                                UpdateSysmonSettingsFile(_pathToSysmonSettingsFile);
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonInstalled, true);
                            }
                            else if (_shouldReinstall)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.ReinstallingSysmon, true);
                                PurgeSysmon(_installedExecutableName, _sysmonDataDir);
                                InstallSysmon(_sysmonBinaryPath, _pathToUpcomingConfigurationFile, _executableName, _serviceOption);
                                UpdateSysmonSettingsFile(_pathToSysmonSettingsFile);
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonReinstalled, true);
                            }
                            else if (_sysmonNotRunning)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.ReapplyingConfigurationToStoppedSysmon, true);
                                ApplySysmonConfiguration(_sysmonBinaryPath, _pathToUpcomingConfigurationFile);
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.ConfigurationReapplied, true);
                            }
                            else if (hashChanged)
                            {
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.ApplyingChangedConfiguration, true);
                                ApplySysmonConfiguration(_sysmonBinaryPath, _pathToUpcomingConfigurationFile);
                                AVLog.Log(LogSource.SysmonLogCollector, Constants.ChangedConfigurationApplied, true);
                            }
                            AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonUpdated, false);
                        }
                    }

                    // Reached even when the binary or config file was missing and nothing ran;
                    // StartService then does nothing if no service matches the binary's name. The
                    // hash is stored whatever the start result.
                    StartService(_sysmonBinaryPath);
                    PersistSysmonHash(sourceName, hashInFilterConfig);

                    AVLog.Log(LogSource.SysmonLogCollector, Constants.SysmonStartedAndHashStored, false);
                }
                else
                {
                    AVLog.Log(LogSource.SysmonLogCollector, Constants.CurrentlyInstalledSysmonNotUpdated, false);
                }
            }
            catch (System.Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileUpdatingSysmon, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Runs the binary with the install arguments and the config path, echoes its output to the
        /// console, waits for it to exit, and then configures the service. Nothing happens when the
        /// binary file is missing.
        /// </summary>
        private void InstallSysmon(string sysmonBinaryPath, string configurationFilePath, string executableName, string serviceOption)
        {
            try
            {
                if (File.Exists(sysmonBinaryPath))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(Constants.OpeningQuote + sysmonBinaryPath + Constants.ClosingQuote);
                    startInfo.Arguments = Constants.InstallArgumentsPrefix + configurationFilePath + Constants.ClosingQuote;
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;

                    var process = Process.Start(startInfo);
                    // Standard output is read to the end before WaitForExit, because waiting first
                    // could block once the child fills the redirected pipe.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        Console.WriteLine(line);
                    }
                    process.WaitForExit();
                    // Runs only after the installer process has exited and before its process
                    // object is disposed.
                    ConfigureSysmonService(executableName, serviceOption);
                    process.Dispose();
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileInstallingSysmon, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Runs the service control executable to set the service option on the service named after
        /// the executable; a blank option is skipped and logged. The name is the lowercased
        /// executable name with the extension constant removed, so Mon64.exe becomes mon64 when the
        /// constant is ".exe".
        /// </summary>
        private void ConfigureSysmonService(string executableName, string serviceOption)
        {
            try
            {
                if (!TextHelper.IsNullOrBlank(serviceOption))
                {
                    string serviceName = executableName?.ToLower()?.Replace(Constants.ExeExtension, "");
                    ProcessStartInfo startInfo = new ProcessStartInfo(Constants.ServiceControlExecutable);
                    // Each double quote in the option gets a backslash before it, so a"b becomes
                    // a\"b, before the value is placed between the separator and ClosingQuote.
                    startInfo.Arguments = Constants.ServiceConfigArgumentsPrefix + serviceName + Constants.ServiceConfigArgumentsSeparator + serviceOption.Replace("\"", "\\\"") + Constants.ClosingQuote;
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;

                    var process = Process.Start(startInfo);
                    process.WaitForExit();
                    process.Dispose();
                    startInfo = null;

                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ServiceConfiguredPrefix + serviceOption + Constants.ServiceConfiguredSuffix, true);
                }
                else
                {
                    AVLog.Log(LogSource.SysmonLogCollector, Constants.ServiceOptionNotSupplied, false);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileConfiguringSysmonService, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Uninstalls through the copy of the executable in the Windows folder, then deletes that
        /// copy and the whole data directory along with its settings and hash files. If no such
        /// copy exists, nothing is done and the data directory is kept. A failure is logged and the
        /// remaining steps are skipped.
        /// </summary>
        private void PurgeSysmon(string executableName, string dataDirectory)
        {
            try
            {
                // Environment variables are expanded after combining, so an executable name that
                // holds %VAR% still resolves.
                string installedBinary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), executableName);
                installedBinary = Environment.ExpandEnvironmentVariables(installedBinary);

                if (File.Exists(installedBinary))
                {
                    var process = Process.Start(new ProcessStartInfo(Constants.OpeningQuote + installedBinary + Constants.ClosingQuote)
                    {
                        Arguments = Constants.UninstallArguments,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    process.WaitForExit();
                    process.Dispose();
                    File.Delete(installedBinary);
                    Directory.Delete(dataDirectory, true);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhilePurgingSysmon, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Empty or null contents leave any existing file unchanged, and the old config is then
        /// applied. Other failures are rethrown to abort ApplyFilterConfig.
        /// </summary>
        private void WriteConfigurationFile(string configurationFilePath, string contents)
        {
            try
            {
                FileInfo configurationFileInfo = new FileInfo(configurationFilePath);
                if (!Directory.Exists(configurationFileInfo.Directory.FullName))
                {
                    configurationFileInfo.Directory.Create();
                }

                if (!string.IsNullOrEmpty(contents))
                {

                    // The old file is deleted before writing. If the write then fails, the
                    // exception is rethrown and no config file is left at this path.
                    if (File.Exists(configurationFilePath))
                    {
                        File.Delete(configurationFilePath);
                    }

                    File.WriteAllText(configurationFilePath, contents);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredSavingSysmonFile, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
                throw;
            }
        }

        /// <summary>
        /// Reconfigures through the copy in the Windows folder that has the same file name as
        /// sysmonBinaryPath, not through sysmonBinaryPath itself; C:\T\mon64.exe, for example,
        /// leads to mon64.exe in the Windows folder. If that copy is missing, the method returns
        /// without running anything.
        /// </summary>
        private void ApplySysmonConfiguration(string sysmonBinaryPath, string configurationFilePath)
        {
            try
            {
                string installedBinary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Path.GetFileName(sysmonBinaryPath));
                installedBinary = Environment.ExpandEnvironmentVariables(installedBinary);

                if (File.Exists(installedBinary))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(Constants.OpeningQuote + installedBinary + Constants.ClosingQuote);
                    startInfo.Arguments = Constants.ApplyConfigArgumentsPrefix + configurationFilePath + Constants.ClosingQuote;
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;

                    var process = Process.Start(startInfo);
                    // Output is drained before waiting for exit, for the same pipe reason as in
                    // InstallSysmon, and is echoed only to the console.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string line = process.StandardOutput.ReadLine();
                        Console.WriteLine(line);
                    }
                    process.WaitForExit();
                    process.Dispose();
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, Constants.ExceptionOccurredWhileApplyingSysmonConfig, false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }
        }
    }
}
