namespace SelbeRia
{
    /// <summary>
    /// The sources AVLog keeps a log folder and writer for.
    /// </summary>
    public enum LogSource
    {
        SettingsProvider,
        AutorunsCollector,
        EventLogCollector,
        SysmonLogCollector,
        InventoryCollector,
        CleanupJobs,
        InDepthAnalysis,
        SecuritySoftware,
        SigCheck,
        UninstallJobs,
        MacroInfoCollector,
        ThorAnalysisCollector,
        FileAnalysisCollector,
        NetworkAdapterTrackingCollector,
        SecurityControlCollector,
        RemediationJobs,
        GenericArtifactsCollector,
        DeviceInfoCollector
    }
}
