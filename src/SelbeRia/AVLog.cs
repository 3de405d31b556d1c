/*
 * Routes log messages from named parts of the program to one LogWriter per part. The static
 * constructor first maps each LogSource value to a folder name, then creates one LogWriter per
 * source from that map. Both dictionaries must therefore list the same sources, and the first map
 * must be filled before the second is built. Each LogWriter starts its own background flushing
 * thread, so the first use of AVLog starts 18 such threads. The two Log overloads only look up the
 * writer and forward the message to it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SelbeRia
{
	/// <summary>
	/// One instance per process. Both dictionaries are built once in the static constructor and are
	/// only read afterwards, so concurrent Log calls do nothing but lookups.
	/// </summary>
	public static class AVLog
	{
		/// <summary>
		/// Folder name per source. The LogWriter also uses each value as its file-name prefix,
		/// thread name and message tag, so renaming a value moves that source's logs to a new
		/// folder.
		/// </summary>
		private static Dictionary<LogSource,string> LogFolderBySource;
		/// <summary>
		/// One writer per source, built from LogFolderBySource. A source missing here makes Log
		/// throw KeyNotFoundException.
		/// </summary>
		private static Dictionary<LogSource,LogWriter> LogWriterBySource;

		/**
		 * Static constructor.
		 */
		static AVLog()
		{
			//Do not change
			LogFolderBySource = new Dictionary<LogSource,string>();
			LogFolderBySource.Add(LogSource.SettingsProvider, "SettingsProvider");
			LogFolderBySource.Add(LogSource.AutorunsCollector, "AutorunsCollector");
			LogFolderBySource.Add(LogSource.EventLogCollector, "EventLogCollector");
			LogFolderBySource.Add(LogSource.SysmonLogCollector, "SysmonLogCollector");
			LogFolderBySource.Add(LogSource.InventoryCollector, "InventoryCollector");
			LogFolderBySource.Add(LogSource.CleanupJobs, "CleanupJobs");
			LogFolderBySource.Add(LogSource.InDepthAnalysis, "InDepthAnalysis");
			LogFolderBySource.Add(LogSource.SecuritySoftware, "SecuritySoftware");
			LogFolderBySource.Add(LogSource.SigCheck, "SigCheck");
			LogFolderBySource.Add(LogSource.UninstallJobs, "UninstallJobs");
			LogFolderBySource.Add(LogSource.MacroInfoCollector, "MacroInfoCollector");
			LogFolderBySource.Add(LogSource.ThorAnalysisCollector, "ThorAnalysisCollector");
			LogFolderBySource.Add(LogSource.FileAnalysisCollector, "FileAnalysisCollector");
			LogFolderBySource.Add(LogSource.NetworkAdapterTrackingCollector, "NetworkAdapterTrackingCollector");
			LogFolderBySource.Add(LogSource.SecurityControlCollector, "SecurityControlCollector");
            LogFolderBySource.Add(LogSource.RemediationJobs, "RemediationJobs");
            LogFolderBySource.Add(LogSource.GenericArtifactsCollector, "GenericArtifactsCollector");
            LogFolderBySource.Add(LogSource.DeviceInfoCollector, "DeviceInfoCollector");
            


            // Writers are created one after another, with a 50 ms pause before each. With 18
            // sources the static constructor sleeps about 900 ms, and that delay falls on
            // whichever thread first touches AVLog.
            LogWriterBySource = new Dictionary<LogSource,LogWriter>();
            System.Threading.Thread.Sleep(50);
			// Each entry reads its folder name from the first map, so a source added to the enum
			// needs a line in both lists.
			LogWriterBySource.Add(LogSource.SettingsProvider, new LogWriter(LogFolderBySource[LogSource.SettingsProvider]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.AutorunsCollector, new LogWriter(LogFolderBySource[LogSource.AutorunsCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.EventLogCollector, new LogWriter(LogFolderBySource[LogSource.EventLogCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.SysmonLogCollector, new LogWriter(LogFolderBySource[LogSource.SysmonLogCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.InventoryCollector, new LogWriter(LogFolderBySource[LogSource.InventoryCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.CleanupJobs, new LogWriter(LogFolderBySource[LogSource.CleanupJobs]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.InDepthAnalysis, new LogWriter(LogFolderBySource[LogSource.InDepthAnalysis]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.SecuritySoftware, new LogWriter(LogFolderBySource[LogSource.SecuritySoftware]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.SigCheck, new LogWriter(LogFolderBySource[LogSource.SigCheck]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.UninstallJobs, new LogWriter(LogFolderBySource[LogSource.UninstallJobs]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.MacroInfoCollector, new LogWriter(LogFolderBySource[LogSource.MacroInfoCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.ThorAnalysisCollector, new LogWriter(LogFolderBySource[LogSource.ThorAnalysisCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.FileAnalysisCollector, new LogWriter(LogFolderBySource[LogSource.FileAnalysisCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.NetworkAdapterTrackingCollector, new LogWriter(LogFolderBySource[LogSource.NetworkAdapterTrackingCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.SecurityControlCollector, new LogWriter(LogFolderBySource[LogSource.SecurityControlCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.RemediationJobs, new LogWriter(LogFolderBySource[LogSource.RemediationJobs]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.GenericArtifactsCollector, new LogWriter(LogFolderBySource[LogSource.GenericArtifactsCollector]));
            System.Threading.Thread.Sleep(50);
            LogWriterBySource.Add(LogSource.DeviceInfoCollector, new LogWriter(LogFolderBySource[LogSource.DeviceInfoCollector]));

        }

        /**
         * Call when log to leave open log for all write operation, closing needed for time based export.
         */
        public static void Log(LogSource source, string message,Boolean onlyIfDebug)
		{
            // An unknown source throws KeyNotFoundException from the dictionary indexer. With
            // onlyIfDebug false, the message is buffered whatever the debug state.
            LogWriterBySource[source].Log(message, onlyIfDebug);
        }

        /**
        * Call when log to leave open log for all write operation, closing needed for time based export.
        */
        public static void Log(LogSource source, string message)
        {
            // Passes true, so messages sent through this overload are dropped unless the writer
            // currently sees an attached debugger or the DEBUG file.
            LogWriterBySource[source].Log(message, true);
        }
	}
}
