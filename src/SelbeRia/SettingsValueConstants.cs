namespace SelbeRia
{
    /// <summary>
    /// Setting keys and fixed folder and file names of the Thor analysis.
    /// </summary>
    public static class SettingsValueConstants
    {
        /// <summary>
        /// Setting: the server that sends Thor traces and download addresses.
        /// </summary>
        public const string ServerAddress = "ServerAddress";

        /// <summary>
        /// Setting: a local server to fetch the Thor package from when the main server has none.
        /// </summary>
        public const string ThorLocalServer = "ThorLocalServer";

        /// <summary>
        /// Setting: handed on to the scanner as its debug switch.
        /// </summary>
        public const string ServiceDebugEnabled = "ServiceDebugEnabled";

        public const string OldThorFolder = "ThorOld";
        public const string LatestThorFolder = "ThorLatest";

        /// <summary>
        /// The folder inside an unpacked package that holds the scanner's files.
        /// </summary>
        public const string OldThorScannerFolder = "thor-old";
        public const string LatestThorScannerFolder = "thor-latest";
    }
}
