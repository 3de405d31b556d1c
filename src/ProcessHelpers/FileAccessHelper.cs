using System.IO;

namespace ProcessHelpers
{
    /// <summary>
    /// Lets a helper program run and read the file it is handed.
    /// </summary>
    public static class FileAccessHelper
    {
        /// <summary>
        /// Clears ReadOnly and Hidden on the executable and on the file.
        /// </summary>
        public static void GrantAccess(string executablePath, string filePath)
        {
            foreach (string path in new[] { executablePath, filePath })
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, File.GetAttributes(path) & ~(FileAttributes.ReadOnly | FileAttributes.Hidden));
                }
            }
        }

        public static void AddExecutableOperation(string executablePath, string filePath)
        {
            GrantAccess(executablePath, filePath);
        }

        public static void SetFileAccess(string executablePath, string filePath)
        {
            GrantAccess(executablePath, filePath);
        }

        public static void EnsureAccess(string executablePath, string filePath)
        {
            GrantAccess(executablePath, filePath);
        }

        public static void PrepareFileAccess(string executablePath, string filePath)
        {
            GrantAccess(executablePath, filePath);
        }
    }
}
