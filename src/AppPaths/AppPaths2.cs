using System;
using System.IO;
using System.IO.Compression;

namespace AppPaths
{
    /// <summary>
    /// Every folder the agent uses lives under one install folder: the folder holding the agent's
    /// own assembly.
    /// </summary>
    public static class AppPaths2
    {
        public static string GetInstallFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetInstallDirectory()
        {
            return GetInstallFolder();
        }

        public static string GetDirectoryPath()
        {
            return GetInstallFolder();
        }

        public static string GetAppDirectory()
        {
            return GetInstallFolder();
        }

        public static string GetExecutingDirectory()
        {
            return GetInstallFolder();
        }

        public static string DebugPath()
        {
            return GetInstallFolder();
        }

        public static string GetBaseProgramDataPath()
        {
            return GetInstallFolder();
        }

        public static string GetLogsDirectory()
        {
            return Path.Combine(GetInstallFolder(), "Logs");
        }

        public static string GetOutputPath()
        {
            return Path.Combine(GetInstallFolder(), "Output");
        }

        public static string GetOffloadCollectionPath()
        {
            return Path.Combine(GetInstallFolder(), "OffloadCollection");
        }

        public static string GetOffloadCollectionReadOnlyPath()
        {
            return Path.Combine(GetOffloadCollectionPath(), "ReadOnly");
        }

        public static string AppDataPath()
        {
            return Path.Combine(GetInstallFolder(), "AppData");
        }

        public static string GetDataDirectory()
        {
            return Path.Combine(GetInstallFolder(), "Data");
        }

        public static string GetConfigDir()
        {
            return Path.Combine(GetInstallFolder(), "Config");
        }

        public static string GetSysmonRootDir()
        {
            return Path.Combine(GetInstallFolder(), "Sysmon");
        }

        public static string GetThorDirectory()
        {
            return Path.Combine(GetInstallFolder(), "Thor");
        }

        /// <summary>
        /// Makes the folder the process's current directory; a service starts in the system
        /// folder.
        /// </summary>
        public static void SetCurrentProcessPath(string folder)
        {
            Directory.SetCurrentDirectory(folder);
        }

        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Deletes the files and folders inside the folder and keeps the folder itself.
        /// </summary>
        public static void EmptyFolderContents(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            DirectoryInfo folder = new DirectoryInfo(path);
            foreach (FileInfo file in folder.GetFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo child in folder.GetDirectories())
            {
                child.Delete(true);
            }
        }

        /// <summary>
        /// Packs the offload collection folder, its ReadOnly part included, into
        /// Output/OffloadCollection.zip, replacing the last one. Failures are logged and swallowed,
        /// because the Scheduler's loop has no catch around this call.
        /// </summary>
        public static void CreateOffloadCollectionFile()
        {
            try
            {
                string zipPath = Path.Combine(GetOutputPath(), "OffloadCollection.zip");
                Directory.CreateDirectory(GetOutputPath());
                DeleteFile(zipPath);
                ZipFile.CreateFromDirectory(GetOffloadCollectionPath(), zipPath);
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(nameof(CreateOffloadCollectionFile), "Error creating the offload collection file.", false);
                Logging.Logger.Log(nameof(CreateOffloadCollectionFile), ex.Message ?? "", false);
                Logging.Logger.Log(nameof(CreateOffloadCollectionFile), ex.StackTrace ?? "", false);
            }
        }
    }
}
