/*
 * Holds the string constants of the SysmonLogCollector. These are settings keys with their
 * defaults, the field names of its settings record, and file and folder names. They also include
 * server request and reply keys, the export helper's option keys, command-line pieces, and thread
 * and log texts. Many are fragments meant to be joined: a prefix ending in a quote needs a value
 * and ClosingQuote after it, and a Prefix constant pairs with its Suffix. The format strings use
 * numbered placeholders for string.Format.
 */
namespace SelbeRia.Collections
{
    /// <summary>
    /// Names, keys and log messages of the SysmonLogCollector.
    /// </summary>
    public static class Constants
    {
        #region Settings keys and their defaults

        /// <summary>
        /// The collection switch. Unlike the keys below, it has no Default constant beside it.
        /// </summary>
        public const string SysmonLogSettingEnabledKey = "sysmon_log_enabled";
        /// <summary>
        /// The server address the log source filters are asked from.
        /// </summary>
        public const string HostKey = "SysmonApiRoot";
        /// <summary>
        /// Handed on to the export helper as its environment.
        /// </summary>
        public const string EnvironmentSettingKey = "environment";
        /// <summary>
        /// The monitor's executable name.
        /// </summary>
        public const string ExecutableNameSettingKey = "sysmon_executable_name";
        /// <summary>
        /// Same text as BundledSysmonExecutableName, so by default the installed binary and the
        /// bundled one share a name.
        /// </summary>
        public const string DefaultExecutableName = "Sysmon64.exe";
        /// <summary>
        /// The folder the monitor is installed into; environment variables are expanded.
        /// </summary>
        public const string InstallDirectorySettingKey = "sysmon_install_directory";
        /// <summary>
        /// Stored with the variable in it. On a machine whose SystemRoot is C:\Windows, it expands
        /// to C:\Windows.
        /// </summary>
        public const string DefaultInstallDirectory = "%SystemRoot%";
        /// <summary>
        /// The monitor's service name.
        /// </summary>
        public const string ServiceNameSettingKey = "sysmon_service_name";
        /// <summary>
        /// Differs from DefaultSysmonServiceName, which is Sysmon, so the two defaults name
        /// different services.
        /// </summary>
        public const string DefaultServiceName = "Sysmon64";
        /// <summary>
        /// The start option the monitor's service is given after install.
        /// </summary>
        public const string ServiceOptionSettingKey = "sysmon_service_option";
        /// <summary>
        /// The value given to sc.exe start=; ServiceConfigArgumentsSeparator shows how it is
        /// quoted.
        /// </summary>
        public const string DefaultServiceOption = "auto";

        #endregion

        #region Keys of the settings record, fixed by InitializeCollectorSettings

        /// <summary>
        /// These four are the record's field names. Renaming one means a record written with the
        /// old name no longer matches.
        /// </summary>
        public const string AgentSettingsKeyV1Md5Key = "MD5";
        public const string Sha1Key = "SHA1";
        public const string AgentSettingsKeyV1Sha256Key = "SHA256";
        /// <summary>
        /// Same text as AgentSettingsKeyV1ExecutablePath, so the settings record and the server
        /// reply use one field name.
        /// </summary>
        public const string ExecutablePathKeyV1 = "ExecutablePath";

        #endregion

        #region Files and folders

        public const string HashDataDirectory = "HashData";
        public const string TextFileExtension = ".txt";
        /// <summary>
        /// The settings record's file; its fields use the keys of the region above.
        /// </summary>
        public const string SysmonSettingsFileName = "SysmonSettings.json";
        public const string ArchivedConfigFilesDirectory = "ArchivedConfigFiles";
        /// <summary>
        /// The configuration file written into the install folder.
        /// </summary>
        public const string ConfigurationFileName = "sysmonconfig.xml";
        /// <summary>
        /// The bundled monitor binary in the Config folder.
        /// </summary>
        public const string BundledSysmonExecutableName = "Sysmon64.exe";
        public const string ExportOutputFileName = "sysmon-events.json";
        /// <summary>
        /// A file in the Config folder that, holding this text, copies the export helper's error
        /// log into the agent log.
        /// </summary>
        public const string EnableSysmonLogFileName = "sysmonlog";
        public const string EnableSysmonLog = "yes";
        public const string ExeExtension = ".exe";

        #endregion

        #region Server request and reply

        public const string MethodKey = "Method";
        public const string GetSysmonLogFiltersMethodName = "GetSysmonLogFilters";
        public const string DeviceGuidKey = "DeviceGuid";
        public const string ComputerNameKey = "ComputerName";
        public const string OperatingSystemKey = "OperatingSystem";
        public const string OperatingSystemName = "Windows";
        public const string ProductVersionKey = "ProductVersion";
        /// <summary>
        /// A fixed literal, so the reported version changes only when this constant is edited.
        /// </summary>
        public const string ProductVersion = "1.0";
        public const string LogSourceName = "LogSourceName";
        /// <summary>
        /// The object of one log source: its ServiceName, ExecutablePath, MD5 and
        /// ConfigurationContent.
        /// </summary>
        public const string LogSourceTag = "LogSourceTag";
        public const string AgentSettingsKeyV1ExecutablePath = "ExecutablePath";
        /// <summary>
        /// A field of the LogSourceTag object, apart from ServiceNameSettingKey, which names the
        /// agent setting.
        /// </summary>
        public const string ServiceName = "ServiceName";
        public const string ConfigurationContentKey = "ConfigurationContent";

        #endregion

        #region Keys of the export helper's option file

        public const string OutputFormatKey = "OutputFormat";
        public const string OutputFormatValue = "json";
        /// <summary>
        /// OutputFileKey, EnvironmentKey, ErrorLogFileKey and CreateErrorLogKey are field names of
        /// the option file. EnvironmentKey is distinct from EnvironmentSettingKey, which names the
        /// agent setting.
        /// </summary>
        public const string OutputFileKey = "OutputFile";
        public const string EnvironmentKey = "Environment";
        public const string ErrorLogFileKey = "ErrorLogFile";
        public const string CreateErrorLogKey = "CreateErrorLog";

        #endregion

        #region Command lines

        /// <summary>
        /// Opens a quoted path; also starts a program path.
        /// </summary>
        public const string OpeningQuote = "\"";
        /// <summary>
        /// Closes a quoted path.
        /// </summary>
        public const string ClosingQuote = "\"";
        /// <summary>
        /// Ends with an opening quote, so a path and ClosingQuote must follow. With
        /// C:\Windows\sysmonconfig.xml the arguments read -accepteula -i
        /// "C:\Windows\sysmonconfig.xml".
        /// </summary>
        public const string InstallArgumentsPrefix = "-accepteula -i \"";
        /// <summary>
        /// Same shape as the install prefix: followed by a path and ClosingQuote, it reads -c
        /// "path".
        /// </summary>
        public const string ApplyConfigArgumentsPrefix = "-c \"";
        /// <summary>
        /// Contains no opening quote, so it needs no closing piece.
        /// </summary>
        public const string UninstallArguments = "-u force";
        public const string ServiceControlExecutable = "sc.exe";
        /// <summary>
        /// Joined as prefix, service name, separator, option and ClosingQuote. With Sysmon64 and
        /// auto this gives config Sysmon64 start= "auto". The space after start= belongs to the
        /// separator, as sc.exe expects it there.
        /// </summary>
        public const string ServiceConfigArgumentsPrefix = "config ";
        public const string ServiceConfigArgumentsSeparator = " start= \"";
        /// <summary>
        /// The default service name looked for among the installed services.
        /// </summary>
        public const string DefaultSysmonServiceName = "Sysmon";
        /// <summary>
        /// Opens a WQL string literal, so the service name and ClosingSingleQuote must follow. With
        /// Sysmon64 the query is SELECT PathName FROM Win32_Service WHERE Name = 'Sysmon64'.
        /// </summary>
        public const string SelectPathnameFromWin32ServiceWhere = "SELECT PathName FROM Win32_Service WHERE Name = '";
        public const string ClosingSingleQuote = "'";
        /// <summary>
        /// The property read from each result; it matches the selected column.
        /// </summary>
        public const string PathName = "PathName";

        #endregion

        #region Thread

        public const string SysmonLogCollectorThreadName = "SysmonLogCollector";
        public const string SysmonLogCollectorAlive = "SysmonLogCollector initialized";

        #endregion

        #region Log messages

        public const string SysmonLogCollectorThreadStarted = "Sysmon log collection started";
        public const string SysmonLogCollectorThreadFinished = "Sysmon log collection finished";
        public const string SysmonLogCollectionNotEnabled = "Sysmon log collection is not enabled";
        public const string SysmonLogCollectionEnabled = "Sysmon log collection is enabled";
        /// <summary>
        /// With DeviceGuidSuppliedSuffix it wraps the GUID in square brackets, as in Device guid:
        /// [g].
        /// </summary>
        public const string DeviceGuidSupplied = "Device guid: [";
        public const string DeviceGuidSuppliedSuffix = "]";
        public const string DeviceGuidNotSupplied = "No device guid, giving up";
        public const string JsonResponseNull = "No log sources to collect";
        /// <summary>
        /// One placeholder. string.Format with 3 gives 3 log source(s) to collect.
        /// </summary>
        public const string JsonResponseTotalNoOfRecords = "{0} log source(s) to collect";
        public const string CollectSysmonLog = "Collecting log source ";
        public const string StoredHashLabel = ", stored hash ";
        public const string NotInitialized = "<none>";
        public const string CollectSysmonLogSuffix = "";
        public const string ExportingSysmonEvents = "Exporting the monitor's events";
        /// <summary>
        /// Ends with a space so a path can follow directly; the same holds for the two labels after
        /// it.
        /// </summary>
        public const string AttemptingToStart = "Starting export helper ";
        public const string ExportingConfigTo = "Export options file: ";
        public const string ExportOutputFileLabel = "Export output file: ";
        public const string ExportOptionsWritten = "Export options written";
        public const string RunningExportHelper = "Running the export helper";
        public const string ExportHelperFinished = "Export helper finished";
        public const string ExportHelperErrorLogHeader = "EXPORT HELPER ERROR LOG";
        public const string ExportHelperErrorLogPrefix = "********************";
        public const string LogSourceTagNotFound = "No log source tag for ";
        public const string Dot = ".";
        public const string EventLogNotfoundException = "Event log not found";
        public const string ExceptionOccurredDuringSysmonLogCollection = "Exception during the sysmon log collection";
        public const string RequestingLogSourceFilters = "Requesting log source filters";
        public const string LogSourceFiltersReceived = "Log source filters received";
        public const string ExceptionOccurredWhileRequestingLogSourceFilters = "Exception requesting log source filters";
        public const string CouldNotReadSysmonSettingsFile = "Could not read the sysmon settings record";
        public const string CouldNotUpdateSysmonSettingsFile = "Could not update the sysmon settings record";
        public const string InitializingCollectorSettings = "Initializing collector settings";
        public const string SettingsFilePathPrefix = "Settings record: ";
        public const string SettingsFilePathSuffix = "";
        public const string CollectorSettingsInitialized = "Collector settings initialized";
        public const string ExceptionOccurredWhileInitializingCollectorSettings = "Exception initializing collector settings";
        public const string LookingForSysmonService = "Looking for an installed monitor service";
        /// <summary>
        /// Ends with an opening bracket that PossibleNamesSuffix closes; Space is available as the
        /// separator between names.
        /// </summary>
        public const string PossibleNames = "Possible service names: [";
        public const string Space = " ";
        public const string PossibleNamesSuffix = "]";
        public const string SysmonServiceWasFound = "Service found: ";
        public const string SysmonServiceWasFoundSuffix = "";
        public const string ServiceImagePathPrefix = "Service image path: [";
        public const string ServiceImagePathSuffix = "]";
        public const string ExceptionOccurredWhileLookingForSysmonService = "Exception looking for the monitor service";
        /// <summary>
        /// Same text as the next constant, so the log alone does not tell the two cases apart.
        /// </summary>
        public const string ExceptionOccurredWhileComparingServiceName = "Exception comparing a service name";
        public const string ExceptionOccurredWhileComparingServiceNameToStart = "Exception comparing a service name";
        public const string ExceptionOccurredWhileCheckingServiceInstalled = "Exception checking whether the service is installed";
        public const string ExceptionOccurredWhileCheckingServiceRunning = "Exception checking whether the service is running";
        public const string CouldNotStartSysmonService = "Could not start the monitor service";
        public const string ExceptionOccuredDuringStartingSysmon = "Exception starting the monitor service";
        public const string ExceptionOccurredWhileCopyingSysmonFile = "Exception copying the monitor binary";
        public const string CheckingSysmonState = "Checking the monitor's state";
        /// <summary>
        /// Two placeholders filled in order. With Sysmon64 and true it reads Service Sysmon64
        /// running: True.
        /// </summary>
        public const string ServiceRunning = "Service {0} running: {1}";
        public const string SysmonNotRunningTrigger = "Not running: {0}";
        /// <summary>
        /// Two placeholders each, filled in order as in ServiceRunning.
        /// </summary>
        public const string PulledSysmonServiceRunningTrigger = "Recorded service {0} running: {1}";
        public const string PulledSysmonServiceInstalledTrigger = "Recorded service {0} installed: {1}";
        /// <summary>
        /// One placeholder each. With true, these read Install: True and Reinstall: True.
        /// </summary>
        public const string InstallSysmonTrigger = "Install: {0}";
        public const string ReinstallSysmonTrigger = "Reinstall: {0}";
        public const string ExceptionOccurredWhileCheckingSysmonState = "Exception checking the monitor's state";
        public const string UpdatingSysmon = "Updating the monitor";
        /// <summary>
        /// Ends with a space so the written path can follow directly, as do InstalledSysmonPrefix
        /// and CopyingSysmonTo.
        /// </summary>
        public const string ConfigurationWrittenTo = "Configuration written to ";
        public const string ConfigurationWrittenToSuffix = "";
        public const string InstalledSysmonPrefix = "Installed monitor: ";
        public const string InstalledSysmonSuffix = "";
        public const string ApplyingConfiguration = "Applying the configuration";
        public const string ConfigurationApplied = "Configuration applied";
        public const string CopyingSysmonTo = "Bundled monitor copied to ";
        public const string CopyingSysmonToSuffix = "";
        public const string InstallingSysmon = "Installing the monitor";
        public const string SysmonInstalled = "Monitor installed";
        public const string ReinstallingSysmon = "Reinstalling the monitor";
        public const string SysmonReinstalled = "Monitor reinstalled";
        public const string ReapplyingConfigurationToStoppedSysmon = "Reapplying the configuration to a stopped monitor";
        public const string ConfigurationReapplied = "Configuration reapplied";
        public const string ApplyingChangedConfiguration = "Applying a changed configuration";
        public const string ChangedConfigurationApplied = "Changed configuration applied";
        public const string SysmonUpdated = "Monitor updated";
        public const string SysmonStartedAndHashStored = "Monitor service started and hash stored";
        public const string CurrentlyInstalledSysmonNotUpdated = "Installed monitor is up to date";
        public const string ExceptionOccurredWhileUpdatingSysmon = "Exception updating the monitor";
        public const string ExceptionOccurredWhileInstallingSysmon = "Exception installing the monitor";
        /// <summary>
        /// The option goes between prefix and suffix. With auto the message reads Service option
        /// auto applied.
        /// </summary>
        public const string ServiceConfiguredPrefix = "Service option ";
        public const string ServiceConfiguredSuffix = " applied";
        public const string ServiceOptionNotSupplied = "No service option given";
        public const string ExceptionOccurredWhileConfiguringSysmonService = "Exception configuring the monitor service";
        public const string ExceptionOccurredWhilePurgingSysmon = "Exception removing the monitor";
        public const string ExceptionOccurredSavingSysmonFile = "Exception writing the configuration file";
        public const string ExceptionOccurredWhileApplyingSysmonConfig = "Exception applying the configuration";

        #endregion
    }
}
