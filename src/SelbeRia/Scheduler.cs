/*
 * Drives the agent's periodic collection loop. One background thread wakes once a minute, or every
 * ten seconds in debug mode, and runs each collector whose pass counter has reached its interval,
 * then resets that counter. The constructor stores itself in the static instance that the static
 * interval setters write into, so those setters need a constructed Scheduler first. Start launches
 * the loop thread when the use_server setting has a value; otherwise it stops the host two seconds
 * later. Stop clears the flag the loop checks at the top of each pass and signals the host's wait
 * event.
 */
using SelbeRia.Autoruns;
using SelbeRia.Collections;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace SelbeRia
{
    public class Scheduler
    {
        // Default to 10 minutes interval, but allow the
        // settings file to over-ride it
        private int _inventoryCollectInterval = 10;
        /// <summary>
        /// Every interval counts loop passes, not minutes. A pass lasts the sleep time plus the
        /// time the collectors take, so the default of 10 is about ten minutes normally and about
        /// 100 seconds in debug mode. A value of zero or less makes its collector run on every
        /// pass.
        /// </summary>
        private int _sysmonLogCollectInterval = 10;
        private int _eventLogCollectInterval = 10;
        private int _inDepthAnalysisCollectInterval = 10;
        private int _macroInfoCollectInterval = 10;
        /// <summary>
        /// From here down, except _remediationJobInterval, the loop never refreshes a value from
        /// settings; only the static setters change it. No setter exists for the five fields above,
        /// which the loop re-reads after each run instead.
        /// </summary>
        private int _securityControlCollectInterval = 10;
        private int _networkAdapterCollectInterval = 10;
        private int _thorCollectInterval = 10;
        private int _fileAnalysisCollectInterval = 10;
        private int _securitySoftwareCollectInterval = 10;
        private int _autorunsCollectInterval = 10;
        /// <summary>
        /// Gates InventoryCollector in the loop; SetInventoryInterval is its only writer.
        /// </summary>
        private int _inventoryAutorunsCollectInterval = 10;
        private int _remediationJobInterval = 10;
        private int _genericArtifactsJobInterval = 10;

        /// <summary>
        /// Set by every constructor call, so the most recently built Scheduler is the one that
        /// Instance and the static setters refer to; null until then.
        /// </summary>
        private static Scheduler _Instance = null;
        /// <summary>
        /// Wait event supplied by the host; null when built through the parameterless or bool-only
        /// constructors.
        /// </summary>
        private AutoResetEvent _waiter;
        private Thread _writeThread;
        /// <summary>
        /// Written by Start and Stop on the caller's thread, and read by the loop thread at the top
        /// of each pass.
        /// </summary>
        private bool _runInteractively;
        private string _currentProcessFilePath;
        /// <summary>
        /// Shortens the loop sleep from 60 to 10 seconds; only the constructor sets it.
        /// </summary>
        private bool _debugMode;
        /// <summary>
        /// Fixed in the constructor from IsInteractive; it decides which branch Start takes.
        /// </summary>
        private bool _interactiveMode;

        public static Scheduler Instance
        {
            get
            {
                return _Instance;
            }
        }

        /// <summary>
        /// Only ever raises the interval: with the field at 10, "5" leaves 10 and "30" sets 30.
        /// Unparsable or null text falls back to 10, and since the field starts at 10 and is never
        /// lowered it cannot drop below 10. Throws NullReferenceException if no Scheduler has been
        /// constructed.
        /// </summary>
        public static void SetInventoryInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            if (interval > _Instance._inventoryAutorunsCollectInterval)
            {
                _Instance._inventoryAutorunsCollectInterval = interval;
            }
        }

        /// <summary>
        /// Like the setters below, this parses the text as a pass count, falls back to 10 when
        /// parsing fails (null included), and stores the value with no range check. The loop sees
        /// the new value at its next check, and the counter is not reset: lowering from 30 to 5
        /// while the counter is at 12 runs the collector on the very next pass.
        /// </summary>
        public static void SetAutorunsInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._autorunsCollectInterval = interval;
        }

        public static void SetSecuritySoftwareInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._securitySoftwareCollectInterval = interval;
        }

        public static void SetFileAnalysisInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._fileAnalysisCollectInterval = interval;
        }

        public static void SetThorInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._thorCollectInterval = interval;
        }

        public static void SetNetworkAdapterInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._networkAdapterCollectInterval = interval;
        }

        /// <summary>
        /// Writes the interval that gates SecurityControlCollector.
        /// </summary>
        public static void SetSecurityBenchmarkInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._securityControlCollectInterval = interval;
        }

        /// <summary>
        /// The loop also calls this after each remediation run with the remediation_job_interval
        /// setting, so a value set here lasts only until that run; a missing setting then resets it
        /// to 10.
        /// </summary>
        public static void SetRemediationJobInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._remediationJobInterval = interval;
        }

        public static void SetGenericArtifactsJobInterval(string intervalAsString)
        {
            int interval = 0;
            if (!int.TryParse(intervalAsString, out interval))
            {
                interval = 10;
            }

            _Instance._genericArtifactsJobInterval = interval;
        }

        /// <summary>
        /// Debug can still be switched on by an attached debugger or, in interactive mode, by the
        /// -debug argument.
        /// </summary>
        public Scheduler() :
            this(null, false)
        { }

        public Scheduler(bool debug) : 
            this(null, debug)
        { }

        /// <summary>
        /// Debug mode ends up true if the argument says so, if a debugger is attached at
        /// construction time, or, in interactive mode, if any command-line argument equals -debug.
        /// </summary>
        public Scheduler(AutoResetEvent waiter, bool debug)
        {
            Logging.Logger.LogMessage($@"Creating Scheduler.", true);
            _debugMode = debug;

            _Instance = this;
            _waiter = waiter;

            // Trying to attach a debugger to DORDETO will allow
            // the agent to run in debug as well
            if (Debugger.IsAttached)
            {
                _debugMode = true;
            }

            if (IsInteractive())
            {
                _interactiveMode = true;

                // Using the -debug flag will put the agent into
                // debug mode
                foreach (string arg in Environment.GetCommandLineArgs().ToList())
                {
                    if (arg == "-debug")
                    {
                        _debugMode = true;
                        break;
                    }
                }

                Logging.Logger.LogMessage($@"Interactive flag is true", true);
            }
            else
            {
                _interactiveMode = false;
                // The false-case message is logged only when the host's static instance already
                // exists.
                if (SelbeRia.Instance != null)
                {
                    Logging.Logger.LogMessage($@"Interactive flag is false", false);
                }
            }

            Logging.Logger.LogMessage($@"Debug mode evaluated", false);
        }

        /// <summary>
        /// Any non-empty use_server value, even the text "false", yields true; only a null or empty
        /// value yields false.
        /// </summary>
        private bool IsInteractive()
        {
            bool isInteractive = true;
            string useServer = SettingsProvider.GetInstance().GetSetting("use_server");

            if (string.IsNullOrEmpty(useServer))
            {
                isInteractive = false;

                Logging.Logger.LogMessage($@"Setting use_server is null or empty", false);
                Logging.Logger.LogMessage($@"Defaulting to interactive false", false);
            }

            return isInteractive;
        }

        /// <summary>
        /// Exceptions thrown while starting are logged and swallowed, so the caller gets no sign
        /// that the loop did not start.
        /// </summary>
        public void Start()
        {
            try
            {
                Logging.Logger.Log(nameof(Start), $@"Starting Scheduler.", true);

                // In this branch no collection runs. A separate thread waits two seconds and then
                // stops the host through its static instance. That thread runs outside this try,
                // so an exception there is not logged here.
                if (!_interactiveMode)
                {
                    Logging.Logger.Log(nameof(Start), $@"Call AgentMode with a True", false);
                    new Thread(() =>
                    {
                        Thread.Sleep(2000);
                        SelbeRia.Instance.Stop();
                    }).Start();
                }
                else
                {
                    // Records the executable's directory in AppPaths2 before the loop thread
                    // starts, so it is already set when RunInteractively makes its first AppPaths2
                    // calls.
                    _currentProcessFilePath = Process.GetCurrentProcess().MainModule.FileName;
                    AppPaths.AppPaths2.SetCurrentProcessPath(Path.GetDirectoryName(_currentProcessFilePath));

                    // The flag must be true before the thread starts, because the loop tests it on
                    // entry and would otherwise exit at once.
                    _runInteractively = true;

                    _writeThread = new Thread(RunInteractively);
                    // As a background thread, the loop does not keep the process alive and ends
                    // with it even if Stop is never called.
                    _writeThread.IsBackground = true;
                    _writeThread.Start();

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine($@"Finished starting Scheduler.");
                    Logging.Logger.Log(nameof(Start), $@"Finished starting Scheduler.", false);
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(nameof(Start), $@"Error starting Scheduler.", false);
                Logging.Logger.Log(nameof(Start), ex.Message ?? "", false);
                Logging.Logger.Log(nameof(Start), ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Does not wait for the loop thread. The loop sees the cleared flag only after finishing
        /// its current pass and sleep, so collection can continue for up to a minute (ten seconds
        /// in debug mode) plus collector run time.
        /// </summary>
        public void Stop()
        {
            _runInteractively = false;

            if (_waiter != null)
            {
                // Releases a thread waiting on the host's event.
                _waiter.Set();
                _waiter.Set();
            }

            Logging.Logger.Log(nameof(Stop), $@"Scheduler stopped.", false);
        }

        /// <summary>
        /// Runs on the background thread started by Start. Local counters start at 10, so on the
        /// first pass every collector whose interval is 10 or less runs. One with an interval of 30
        /// first runs when its counter reaches 30, twenty passes later.
        /// </summary>
        private void RunInteractively()
        {
            Logging.Logger.Log(nameof(RunInteractively), $@"Starting interactive", true);

            int inventoryAutorunsCurrentValue = 10;
            int sysmonLogCurrentValue = 10;
            int eventLogCurrentValue = 10;
            int inDepthAnalysisCurrentValue = 10;
            int macroInfoCurrentValue = 10;
            int securityControlCurrentValue = 10;
            int networkAdapterCurrentValue = 10;
            int thorCurrentValue = 10;
            int fileAnalysisCurrentValue = 10;
            int securitySoftwareCurrentValue = 10;
            int autorunsCurrentValue = 10;
            int inventoryCurrentValue = 10;
            int remediationJobCurrentValue = 10;
            int genericArtifactsCurrentValue = 10;

            try
            {
                // Clears leftovers, then makes sure the output and offload folders exist. One try
                // covers all of it, so if the delete throws, the folders are not created. The
                // error is logged and the loop still starts.
                Logging.Logger.Log(nameof(RunInteractively), $@"Clean Up older items.", true);
                AppPaths.AppPaths2.DeleteFile(Path.Combine(AppPaths.AppPaths2.GetBaseProgramDataPath(), "agent_binariesm.zip"));
                AppPaths.AppPaths2.EmptyFolderContents(Path.Combine(AppPaths.AppPaths2.GetBaseProgramDataPath(), "agent_binaries.zipHashes"));

                if (!Directory.Exists(AppPaths.AppPaths2.GetOutputPath()))
                {
                    Directory.CreateDirectory(AppPaths.AppPaths2.GetOutputPath());
                }

                if (!Directory.Exists(AppPaths.AppPaths2.GetOffloadCollectionPath()))
                {
                    Directory.CreateDirectory(AppPaths.AppPaths2.GetOffloadCollectionPath());
                }

                if (!Directory.Exists(AppPaths.AppPaths2.GetOffloadCollectionReadOnlyPath()))
                {
                    Directory.CreateDirectory(AppPaths.AppPaths2.GetOffloadCollectionReadOnlyPath());
                }

                // ArtifactsCollected sits under the read-only offload folder, which is why it is
                // created after that folder.
                if (!Directory.Exists(Path.Combine(AppPaths.AppPaths2.GetOffloadCollectionReadOnlyPath(), "ArtifactsCollected")))
                {
                    Directory.CreateDirectory(Path.Combine(AppPaths.AppPaths2.GetOffloadCollectionReadOnlyPath(), "ArtifactsCollected"));
                }

                Logging.Logger.Log(nameof(RunInteractively), $@"Finished Clean Up older items.", false);
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(nameof(RunInteractively), $@"Error Running interactively.", false);
                Logging.Logger.Log(nameof(RunInteractively), ex.Message ?? "", false);
                Logging.Logger.Log(nameof(RunInteractively), ex.StackTrace ?? "", false);
            }

            // Each pass forces a garbage collection, runs the due collectors one after another in
            // a fixed order on this thread, advances every counter and sleeps. A slow collector
            // delays the rest and the next sleep. No try covers the Collect calls, so an exception
            // from one is unhandled on this thread.
            while (_runInteractively)
            {
                Logging.Logger.Log(nameof(RunInteractively), $@"Sleeping for the collect interval", true);
                // WaitForPendingFinalizers blocks until the finalizers queued by this collection
                // have run.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Logging.Logger.Log(nameof(RunInteractively), $@"GC Completed", false);

                // Settings and device info are collected first, then AppPaths2 creates the offload
                // collection file.
                if (inventoryCurrentValue >= _inventoryCollectInterval)
                {
                    new SettingsCollector().Collect();
                    new DeviceInfoCollector().Collect();

                    Logging.Logger.Log(nameof(RunInteractively), $@"Inventory Collect Started", true);
                    AppPaths.AppPaths2.CreateOffloadCollectionFile();
                    Logging.Logger.Log(nameof(RunInteractively), $@"Inventory Collect Ended", false);
                    // The interval is re-read from settings after each run, so a change to the
                    // setting takes effect only after the collector's next run. A missing setting
                    // becomes "10"; unparsable text makes TryParse write 0 into the field before
                    // the fallback sets 10.
                    if (!int.TryParse(SettingsProvider.GetInstance().GetSetting("inventory_collect_interval") ?? "10", out _inventoryCollectInterval))
                    {
                        _inventoryCollectInterval = 10;
                    }
                    inventoryCurrentValue = 0;

                    Logging.Logger.Log(nameof(RunInteractively), $@"_inventoryCollectInterval - {_inventoryCollectInterval}", false);
                }

                if (sysmonLogCurrentValue >= _sysmonLogCollectInterval)
                {
                    var sysmonCollector = new Collections.SysmonLogCollector();
                    sysmonCollector.Collect();

                    Logging.Logger.Log(nameof(RunInteractively), $@"Run sysmon collection", true);
                    if (!int.TryParse(SettingsProvider.GetInstance().GetSetting("sysmon_log_collect_interval") ?? "10", out _sysmonLogCollectInterval))
                    {
                        _sysmonLogCollectInterval = 10;
                    }

                    Logging.Logger.Log(nameof(RunInteractively), $@"_sysmonLogCollectInterval - {_sysmonLogCollectInterval}", false);
                    sysmonLogCurrentValue = 0;
                }

                if (eventLogCurrentValue >= _eventLogCollectInterval)
                {
                    var eventLogCollector = new Collections.EventLogCollector();
                    eventLogCollector.Collect();

                    Logging.Logger.Log(nameof(RunInteractively), $@"Starting EventLog Collection", true);
                    if (!int.TryParse(SettingsProvider.GetInstance().GetSetting("event_log_collect_interval") ?? "10", out _eventLogCollectInterval))
                    {
                        _eventLogCollectInterval = 10;
                    }
                    Logging.Logger.Log(nameof(RunInteractively), $@"_eventLogCollectInterval - {_eventLogCollectInterval}", false);
                    eventLogCurrentValue = 0;
                }

                if (inDepthAnalysisCurrentValue >= _inDepthAnalysisCollectInterval)
                {
                    var analysis = new Collections.InDepthAnalysis();
                    analysis.Collect();

                    Logging.Logger.Log(nameof(RunInteractively), $@"Starting Indepth analasysis Collection", true);
                    if (!int.TryParse(SettingsProvider.GetInstance().GetSetting("in_depth_analysis_collect_interval") ?? "10", out _inDepthAnalysisCollectInterval))
                    {
                        _inDepthAnalysisCollectInterval = 10;
                    }
                    Logging.Logger.Log(nameof(RunInteractively), $@"_inDepthAnalysisCollectInterval - {_inDepthAnalysisCollectInterval}", false);
                    inDepthAnalysisCurrentValue = 0;
                }

                if (macroInfoCurrentValue >= _macroInfoCollectInterval)
                {
                    var macroInfo = new Collections.MacroInfoCollector();
                    macroInfo.Collect();

                    Logging.Logger.Log(nameof(RunInteractively), $@"Starting Macro info", true);
                    if (!int.TryParse(SettingsProvider.GetInstance().GetSetting("macro_info_collect_interval") ?? "10", out _macroInfoCollectInterval))
                    {
                        _macroInfoCollectInterval = 10;
                    }
                    Logging.Logger.Log(nameof(RunInteractively), $@"_macroInfoCollectInterval - {_macroInfoCollectInterval}", false);
                    macroInfoCurrentValue = 0;
                }

                if (autorunsCurrentValue >= _autorunsCollectInterval)
                {
                    var autorunsCollector = new AutorunsCollector();
                    autorunsCollector.Collect();
                    autorunsCurrentValue = 0;
                }

                // SetInventoryInterval can only raise this interval, never lower it.
                if (inventoryAutorunsCurrentValue >= _inventoryAutorunsCollectInterval)
                {
                    var inventoryAutorunsCollector = new InventoryCollector();
                    inventoryAutorunsCollector.Collect();
                    inventoryAutorunsCurrentValue = 0;
                }

                if (securitySoftwareCurrentValue >= _securitySoftwareCollectInterval)
                {
                    var securitySoftware = new SecuritySoftware();
                    securitySoftware.Collect();
                    securitySoftwareCurrentValue = 0;
                }

                if (fileAnalysisCurrentValue >= _fileAnalysisCollectInterval)
                {
                    var fileAnalysisCollector = new FileAnalysisCollector();
                    fileAnalysisCollector.Collect();
                    fileAnalysisCurrentValue = 0;
                }

                if (thorCurrentValue >= _thorCollectInterval)
                {
                    var thorAnalysis = new ThorAnalysisCollector();
                    thorAnalysis.Collect();
                    thorCurrentValue = 0;
                }

                if (networkAdapterCurrentValue >= _networkAdapterCollectInterval)
                {
                    var netCollector = new NetworkAdapterTrackingCollector();
                    netCollector.Collect();
                    networkAdapterCurrentValue = 0;
                }

                if (securityControlCurrentValue >= _securityControlCollectInterval)
                {
                    var securityControl = new SecurityControlCollector();
                    securityControl.Collect();
                    securityControlCurrentValue = 0;
                }

                if (remediationJobCurrentValue >= _remediationJobInterval)
                {
                    var remediationCollector = new RemediationJobs();
                    remediationCollector.Collect();

                    // Routes the setting through the static setter, which writes into the static
                    // instance rather than this object. The two are the same only while this is
                    // the most recently constructed Scheduler.
                    SetRemediationJobInterval(SettingsProvider.GetInstance().GetSetting("remediation_job_interval"));

                    remediationJobCurrentValue = 0;
                }

                if (genericArtifactsCurrentValue >= _genericArtifactsJobInterval)
                {
                    var genericArtifactsCollector = new GenericArtifactsCollector();
                    genericArtifactsCollector.Collect();
                    genericArtifactsCurrentValue = 0;
                }

                // Chosen on every pass from _debugMode: 60 seconds normally, 10 seconds in debug
                // mode.
                int sleepTime = 60000;

                if (_debugMode)
                {
                    sleepTime = 10000;
                }

                #region Advance collector counters
                // Counters advance after the checks, so a collector that just ran has counter 1 on
                // the next pass. It runs again when the counter reaches its interval, so an
                // interval of 10 means one run every 10 passes.
                inventoryCurrentValue++;
                sysmonLogCurrentValue++;
                eventLogCurrentValue++;
                inDepthAnalysisCurrentValue++;
                macroInfoCurrentValue++;
                securityControlCurrentValue++;
                networkAdapterCurrentValue++;
                thorCurrentValue++;
                fileAnalysisCurrentValue++;
                securitySoftwareCurrentValue++;
                autorunsCurrentValue++;
                inventoryAutorunsCurrentValue++;
                remediationJobCurrentValue++;
                genericArtifactsCurrentValue++;
                #endregion

                // The sleep is not interrupted, so a Stop during it takes effect only when it
                // ends.
                Thread.Sleep(sleepTime);
            }
        }

    }
}
