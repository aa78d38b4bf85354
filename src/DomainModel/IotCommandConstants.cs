using Torritix.DordeTor.Client.DomainModel;
using static Torritix.DordeTor.Client.DomainModel.DordeTorServer;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Has constant of Remote action
    /// </summary>
    public static class IotCommandConstants
    {
        #region Constants for event IDs where remote action and device twins get executed.

        /// <summary>
        /// Event to show notification for passive scan.
        /// </summary>
        public const string PassiveNotificationAgentEvent = "PassiveNotificationAgentEvent";

        /// <summary>
        /// Event for Starting Passive scan run later
        /// </summary>
        public const string StartPassiveScanRunLaterEvent = "StartPassiveScanRunLaterEvent";

        /// <summary>
        /// Event for Starting Passive scan initiate
        /// </summary>
        public const string StartPassiveScanInitiateEvent = "StartPassiveScanInitiateEvent";

        /// <summary>
        /// Event for Starting System restore initiate
        /// </summary>
        public const string SystemRestoreInitiateEvent = "SystemRestoreInitiateEvent";

        /// <summary>
        /// Event for Bad Restore Point Sequence Number
        /// </summary>
        public const string BadRestorePointSequenceNumberEvent = "BadRestorePointSequenceNumberEvent";

        /// <summary>
        /// Event to check IoT service status every hour.
        /// </summary>
        public const string CheckIotServiceStatusEveryHour = "CheckIotServiceStatusEveryHour";

        /// <summary>
        /// Event to check schedule downloaded driverInstall command
        /// </summary>
        public const string ScheduleDownloadedDriverInstallEvent = "ScheduleDownloadedDriverInstallEvent";

        #endregion Constants for event IDs where remote action and device twins get executed.
    }

    /// <summary>
    /// Types of messages device send to cloud
    /// </summary>
    public enum IotMessageType
    {
        /// <summary>
        /// Reported property json
        /// </summary>
        Reported,

        /// <summary>
        /// Telemetry message
        /// </summary>
        Telemetry
    }

    /// <summary>
    /// Specifies Iot command types which SAP can process.
    /// </summary>
    public enum IotCommandType
    {
        /// <summary>
        /// The default value 0, meaning no recognized command type. Member names are in mixed case;
        /// wherever the name is turned into text, renaming a member changes that text.
        /// </summary>
        None,
        /// <summary>
        /// The remote action command type.
        /// </summary>
        RemoteAction,
        /// <summary>
        /// The remediation command type.
        /// </summary>
        remediation,
        /// <summary>
        /// The custom add-on command type.
        /// </summary>
        customAddOn,
        /// <summary>
        /// The data erase command type. Its casing differs from EIoTCommand.DataErase, so the two
        /// enums do not share names one to one.
        /// </summary>
        dataErase,
        /// <summary>
        /// The feature elevation command type.
        /// </summary>
        featureElevation,
        /// <summary>
        /// The driver catalog command type. Its name matches IotConstants.DrvCatCommand
        /// "drvCat".
        /// </summary>
        drvCat,
        /// <summary>
        /// The system restore command type. Its name matches the "sysRestore" client node of
        /// EIoTCommand.SystemRestore and IotConstants.SystemRestoreCommand.
        /// </summary>
        sysRestore
    }
}
