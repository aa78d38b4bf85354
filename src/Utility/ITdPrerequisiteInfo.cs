namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// A read-only snapshot of the conditions that decide whether a remote action notification can
    /// be shown. Any one of the blocking flags is enough to prevent it.
    /// </summary>
    public interface ITdPrerequisiteInfo
    {
        /// <summary>
        /// Specifies whether remote action is enabled in IoT
        /// </summary>
        bool TdRemoteActionEnabled { get; }

        /// <summary>
        /// Specifies suppress reboot notification value from IoT
        /// </summary>
        bool TdSuppressRebootNotification { get; }

        /// <summary>
        /// Specifies whether scan is suppressed from IoT
        /// </summary>
        /// <remarks>Scan is suppressed when Reboot or Battery is not available</remarks>
        bool TdSuppressRemoteScanNotification { get; }

        /// <summary>
        /// Specifies whether asset is registered from IoT or not
        /// </summary>
        bool TdIsAssetDeregistered { get; }

        /// <summary>
        /// Specifies whether critical alert exists on the system from Task Dispatcher
        /// </summary>
        bool TdCriticalAlertExist { get; }

        /// <summary>
        /// Specifies whether auto upgrade is in progress or not from Task Dispatcher
        /// </summary>
        bool TdAutoUpgradeIsInProgress { get; }

        /// <summary>
        /// Specifies whether system is busy or not from Task Dispatcher
        /// </summary>
        bool TdIsSystemBusy { get; }

        /// <summary>
        /// Specifies whether system restart required or not from Task Dispatcher
        /// </summary>
        bool TdSystemRestartRequired { get; }

        /// <summary>
        /// Gets or sets whether power adapter required from Task Dispatcher
        /// </summary>
        bool IsPowerAdapterRequired { get; }

        /// <summary>
        /// Specifies whether remote is connected or not from Task Dispatcher
        /// </summary>
        bool IsRemoteConnected { get; }

        /// <summary>
        /// Check whether the client is in CustomCatalog Mode or not from Task Dispatcher
        /// </summary>
        bool IsSystemInCustomCatalogMode { get; }
    }
}
