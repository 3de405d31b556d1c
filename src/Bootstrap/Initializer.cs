/*
 * Creates every folder the agent writes to, at most once per process. The lock makes concurrent
 * first calls wait, so only one of them creates the folders and the others return.
 */
using System.IO;
using AppPaths;

namespace Bootstrap
{
    /// <summary>
    /// Makes sure the agent's folders exist, once per process.
    /// </summary>
    public static class Initializer
    {
        private static readonly object _lock = new object();
        private static bool _initialized;

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                foreach (string folder in new[]
                {
                    AppPaths2.GetLogsDirectory(), AppPaths2.GetOutputPath(), AppPaths2.GetOffloadCollectionPath(),
                    AppPaths2.GetOffloadCollectionReadOnlyPath(), AppPaths2.AppDataPath(), AppPaths2.GetDataDirectory(),
                    AppPaths2.GetConfigDir(), AppPaths2.GetSysmonRootDir(), AppPaths2.GetThorDirectory()
                })
                {
                    // CreateDirectory leaves an existing folder as it is. If any call throws,
                    // _initialized stays false, so the next Initialize tries every folder again.
                    Directory.CreateDirectory(folder);
                }
                _initialized = true;
            }
        }
    }
}
