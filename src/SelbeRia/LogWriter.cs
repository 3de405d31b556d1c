/*
 * Buffers log lines for one source in memory and lets a background thread append them to a daily
 * file. Log only appends to a StringBuilder under logLock. Every 2 seconds UpdateLoop refreshes
 * the debug flag and calls save, which swaps the buffer out under the same lock and writes it
 * outside the lock. Files live in a folder named after the source under the logs directory. The
 * constructor removes files created over 2 days ago, and save removes files not named for the last
 * seven days when the date changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using AppPaths;

namespace SelbeRia
{
    public class LogWriter
    {
        /// <summary>
        /// Pending text not yet written. Guarded by logLock, which both Log and save take.
        /// </summary>
        private StringBuilder mergedLog;
        private object logLock;

        private string mySourceName;
        private Thread update;
        /// <summary>
        /// Written only by the update thread and read by Log on caller threads. It starts false, so
        /// debug-only messages logged before the first loop pass are dropped.
        /// </summary>
        private volatile Boolean debugging;
        /// <summary>
        /// Name of the file last written. It is empty until the first save with content, which is
        /// why the first save never runs the cleanup sweep.
        /// </summary>
        private string lastUsedLogName;

        /**
         * Constructor.
         */
        public LogWriter(string sourceName)
        {
            logLock = new object();
            //Source
            mySourceName = sourceName;
            mergedLog = new StringBuilder();

            //Directory
            string folder = Path.Combine(AppPaths2.GetLogsDirectory(), mySourceName);
            // A failure to create the folder is swallowed. Later writes into the missing folder
            // then fail and are swallowed as well.
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch { }
            }

            //Cleanup
            DeleteOldFiles(folder);
            
            //Thread that constantly saves to disk.
            update = new Thread(UpdateLoop);
            // Marked as a background thread so it does not keep the process alive. It loops
            // forever and is never stopped.
            update.IsBackground = true;
            update.Name = "Log:" + sourceName;
            update.Start();
        }

        /**
         * Main thread for log writer that writes log to disk every 2 seconds.
         */
        private void UpdateLoop()
        {
            while(true)
            {
                try
                {
                    // Any exception from the debug check or from save is swallowed so the loop
                    // keeps running. The 2 second sleep follows each pass.
                    debugging = IsDebugging();
                    save();
                }
                catch { }
                Thread.Sleep(2000);
            }
        }

        /**
         * Performs disk save operation every 2 seconds.
         */
        private void save()
        {
            //Get thread logs.
            string currentLogs = null;
            lock (logLock)
            {
                //Get current log and clear.
                currentLogs = mergedLog.ToString();
                // Clearing under the lock means callers only wait for the copy, not for disk I/O.
                // Text taken here is lost if the write below fails.
                mergedLog.Clear();
            }
            // When the buffer holds only whitespace, nothing is written and no cleanup runs.
            if (String.IsNullOrWhiteSpace(currentLogs))
            {
               return;
            }

            string currentLogName = genCurrentLogName();
            List<string> seven_file_names = new List<string>();
            seven_file_names.Add(currentLogName); // must not delete current log file name.
            // Adds the names for 1 through 6 days back, giving seven kept names including today's.
            for (int i = 0; i < 6; i++)
            {
                int days = -1 * (i + 1);
                seven_file_names.Add(mySourceName + "_FilePath_History_" + DateTime.Now.AddDays(days).ToString("yyyy-MM-dd") + ".txt");
            }

            //If new log
            if (!String.IsNullOrEmpty(lastUsedLogName) && lastUsedLogName != currentLogName)
            { 
                DirectoryInfo di = new DirectoryInfo(Path.Combine(AppPaths2.GetLogsDirectory(), mySourceName));
                foreach (FileInfo file in di.GetFiles())
                {
                    if (!seven_file_names.Contains(file.Name))
                    {
                        //DELETE, because it is over our time limit that we want to save.
                        try
                        {
                            file.Delete();
                        }
                        catch { }
                    }
                }
                lastUsedLogName = currentLogName;
            }
            else
            {
                lastUsedLogName = currentLogName;
            }

            string fullLogPath = Path.Combine((Path.Combine(AppPaths2.GetLogsDirectory() ,mySourceName)), lastUsedLogName);
            
            //Persist File
            try
            {
                // Appends to the day's existing file, creating it if needed.
                File.AppendAllText(fullLogPath, currentLogs);
            }
            catch { }
            seven_file_names.Clear();
            seven_file_names = null;
        }

        /**
        * Deletes files older then 2 day, may be ran multiple times per day.
        */
        private void DeleteOldFiles(string folder)
        {
            try
            {
                string[] files = Directory.GetFiles(folder);
                // Uses creation time, not the date in the file name. A file created 49 hours ago
                // is deleted here at startup even though save would keep it.
                DateTime timeWeCare = DateTime.Now.AddDays(-2);
                foreach(string f in files)
                {
                    FileInfo info = new FileInfo(f);
                    if (info.CreationTime < timeWeCare)
                    {
                        info.Delete();
                    }
                }
            } catch (Exception) { }
        }

        /**
        * Calculates the name of the today's log file name.
        */
        private string genCurrentLogName()
        {
            return mySourceName + "_FilePath_History_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        }

        /**
        * Logs a message to global in memory
        */
        public void Log(String message, Boolean onlyIfDebug)
        {
            // The filter runs on the caller thread, using the flag last set by the update thread.
            if (onlyIfDebug && !debugging)
            {
                return;
            }
            
             //Perpare Message
             string msg = "[CHECKPOINT] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff") + " ";
            //Prepare source
            if (mySourceName != null)
            {
                // With source SigCheck and message "done", the buffered text is "[CHECKPOINT] ",
                // then the timestamp and a space, then "SigCheck::done".
                msg = msg + mySourceName + "::";
            }
            
            //Final log line.
            msg = msg + message;

            //Thread-Safe write
            lock (logLock)
            {
                mergedLog.Append(msg);
            }
        }

        /**
        * DEtects if this agent is being debugged
        */
        private Boolean IsDebugging()
        {
            Boolean debug = false;
            try
            {
                string mypath;
                using (Process current = Process.GetCurrentProcess())
                {
                    // Looks for a file named DEBUG in the same folder as the running executable.
                    mypath = Path.Combine(Path.GetDirectoryName(current.MainModule.FileName),"DEBUG");
                }
                // True when a debugger is attached or the file's trimmed text equals "true"
                // ignoring case, so " TRUE " counts. Any failure reading the process or the file
                // gives false.
                debug = (Debugger.IsAttached || (File.Exists(mypath) && File.ReadAllText(mypath).Trim().ToLower() == "true"));
            }
            catch { }
            return debug;
        }

    }
}
