using System.IO;
using AppPaths;

namespace SelbeRia
{
    /// <summary>
    /// Folders of the outside tools the agent runs and of their configuration.
    /// </summary>
    public static class GlobalSettings
    {
        public static readonly string DIR_3RDPARTY = Path.Combine(AppPaths2.GetInstallFolder(), "3rdParty");
        public static readonly string DIR_CONFIG = AppPaths2.GetConfigDir();
    }
}
