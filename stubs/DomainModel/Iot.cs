// Stand-in for the host's IoT domain model (Torritix.DordeTor.Client.DomainModel.Iot): enums and DTOs, plain data.
using System.Text.Json.Serialization;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;

namespace Torritix.DordeTor.Client.DomainModel.Iot
{
    public enum EApiMessageId
    {
        ClosingUI, DriverAndDownload, DriverInstall, HardwareTest, InProgressAwaisDriverScan, RunCleanFileScan,
        RunFixPup, RunNetworkOptimizationScan, RunPerformanceScan, RunSecurityScan, RunSoftwareBoost
    }
    public enum ENotificationName
    {
        AcDisconnectForSystemRestore, AcPowerRequiredAvailable, AcPowerRequiredCancelled, CtkSprinklrAction,
        DriverInstallationRebootRequired, DriverInstalltionAcPowerRequired, DrvCatEndSessionInitiated,
        IotRemoteAction, IotRemoteActionInformation, IotTDScanReboot, RemoteActionFromDTC, RemoteActionFromSprinklr,
        RemoteActionPromptNotificationFailed, RemoteActionPromptTimeoutNotificationFailed,
        RemoteActionRegisteredFailed, RemoteActionReminderFromSprinklr, SystemReboot,
        SystemRestoreConsentAfterTwoHours, SystemRestoreFirstConsentAfterTwoHours, SystemRestoreInformation,
        SystemRestoreInitiateDeferAllow, SystemRestoreInitiateToast, SystemRestoreStartedAndRebootRequired,
        SystemRestoreUserDeclinedDefer
    }
    public enum EPrerequisiteType
    {
        All, ConflictingApps, ConnectionSpeedNotSufficient, Internet,
        IotlaunchDrvInsAgentAsUser, NotificationNotShownSystemNotificationTurnedOff, NotProcessed,
        ProductNotValidForTd, SecondaryPrerequisitesFailed, SuspendNotificationsPowerManagerPolicyEnabled,
        TdAssetAlreadyDeRegistered, TdCriticalAlertexist, TdIotCmdExpired, TdIsOptimizeSupport, TdServerTriggered,
        UIBusy, UIIsBusy = UIBusy,
        // The TD prerequisite check returns the Td* names; PassiveTdScanApi switches on these.
        DMAQuietMode = TdIotCmdExpired, SCGAssetDeRegistered = TdAssetAlreadyDeRegistered, UIOpenFlag = UIBusy,
        FeatureNotEnabled = TdIsOptimizeSupport, RemoteActionDisabled = TdIsOptimizeSupport,
        CriticalAlertFlag = TdCriticalAlertexist, NotificationFlag = TdServerTriggered,
        // SystemRestoreHandlerApi switches on these.
        AssetNotRegistered = TdAssetAlreadyDeRegistered, Count = TdServerTriggered,
        // RemoteActionApi switches on these.
        Admin = IotlaunchDrvInsAgentAsUser, Preference = All
    }
    public enum IotCaseCreationStatus { CaseNumberNotFound, CreationCancelled, CreationFailed, CreationSucceeded }
    public enum PassiveNotificationAgentEventType
    {
        Driver_Scan_InProgress, ExecuteCommandSilentlyWhenSatdNotificationTurnedOff, ExecutePassiveScan,
        NotificationUnavailable, RunlaterDriverInstall, ScheduleInstallOnPluginStart,
        ExecuteWithoutNotification = ExecuteCommandSilentlyWhenSatdNotificationTurnedOff
    }
    public enum AlterSqlCommandType { Add }
    public enum AlterSqlDataType { Boolean, Text }
    public enum CatalogTypesForCustomXml { CustomCatalog }
    public enum CustomCatalogRetryCodes { CatalogAlreadyExists, CatalogDownloaded, InvalidSignature }
    public enum CustomNotificationState
    {
        QUIET_MODE, SYSTEM_IDLE, SYSTEM_IN_PRESENTATION_MODE, SYSTEM_RUNNING_DIRECT3D_FULL_SCREEN, UI_BUSY,
        USER_NOT_PRESENT
    }
    public enum EAgentEvents { DriverScanOnCatalogChange }
    public enum EBiosCodeStatus { SET }
    public enum ECentralDataStoreEvents { ConnectionString, ServiceTag, WarrantyInfo }
    public enum EDebugLogType { Api, pclog }
    public enum EDiagnosticFlowType { StartDiagnostics }
    public enum EDriverInstallationStatus { Completed, Downloaded, Failure } // first: the stand-in's final responses carry a finished stage
    public enum EDriverOperationCategory { Download, Install }
    public enum EDriverUpdateErrorCode
    {
        BDBAvailableToBeginScanCheck, BDBBuildNumberMismatch, BDBPreCheckFailure, BDBSelfUpdateRequireARestart,
        BdbStateApplyPendingUpdates, BdbStateSelfUpdate, BdbStateSelfUpdateRestarting,
        BdbStateSelfUpdateRestartPending, BdbStateSelfUpdateStopped, BdbStateSelfUpdateStopping, BdbStateShutdown,
        BdbStateShuttingDown, BdbStateStopped, BdbStateStopping, OOBEQuietPeriodInProgress,
        OperationFailsCatalogRestartRequired, OutofBoxEnvironmentInProgress,
        ScanOperatonAlreadyInProgressNoParallelScansPermittedTheScan, StartingBDBBeforeScanCheck,
        SystemInformationCollectionFailed, UpdateFailed, UpgradeAndUpdateFailed
    }
    public enum EFeatureName { IotHubConnectivity, Reboot_Notification }
    public enum EFeaurePath { CustomDriverCatalogDir }
    public enum EFileUploadError { UIBusy = 1001, UploadLimitExceeded = 1003 }
    public enum EHwDiagScanResults { Cancelled, Failed, Inconclusive, Inprogress }
    public enum ENotificationStatus { Error, Failed }
    public enum EProductNotificationCondition { All }
    public enum ERestorePoint { StatusBadSeqNumber }
    public enum EScheulerJobEventName { CheckIotServiceStatus, IotOnNetworkConnectedChangeJob }
    public enum EUWPNotificationState { QuietMode }
    public enum EUploadStatus { UPLOAD_SUCCESS = 1 } // not the default, so a FusDetails without a status is no success
    public enum NetworkStatus { Connected }
    public enum SiteConfigurationEvents { IOT_ConfigurationSaved }
    public enum SystemRestoreStatus
    {
        InProgress, NotificationNotShownDsomNotValid, NotPerformedAsValidRestorePointNotFound,
        SystemRebootScheduled, SystemRestoreNotificationShownToUser, TargetRestorePointNotAvailable
    }
    public enum UserNotificationState { AcceptsNotifications, BusyMode, Presentation, PresentationMode, Quiet } // first: the stand-in's default state is a user who accepts notifications
    public enum WindowsNotificationState
    {
        AlwaysQuietMode = 9, Idle = 1, NotificationsDisable = 12, OpeningFullScreenViaDirect3dExclusivefullscreenApp = 3,
        PreSpecifiedTimeNotPresent = 4, QuietHourMode = 6, QuietTimeNotPresent = 8, ScreenProjection = 2
    }

    public class RemoteCommandInfo
    {
        public RemoteScanCommand Cmd { get; set; }
        public RemoteActionTriggerdSource src { get; set; }
        public RemoteActionTriggerdSource OriginSrc { get; set; }
        public string msgId { get; set; }
        public string userId { get; set; }
        public int channel { get; set; }
        public string dispName { get; set; }
        public List<string> Prms { get; set; }
        public long? Time { get; set; }
        public long? DtVersion { get; set; }
        public RemoteScanStatus Status { get; set; }
        public string Progress { get; set; }
    }

    public class CommandResult
    {
        public RemoteScanCommand Cmd { get; set; }
        public RemoteActionTriggerdSource src { get; set; }
        public string msgId { get; set; }
        public string userId { get; set; }
        public int channel { get; set; }
        public string ErrorCode { get; set; }
        public string DtVersion { get; set; }
        public string FileToken { get; set; }
        public Dictionary<string, object> Details { get; set; }
        public string CaseNumber { get; set; }
        public long TimeStamp { get; set; }
    }

    public class TelemetryInfo
    {
        public CommandResult CommandResult { get; set; }
    }

    public class SiteConfig
    {
        public long time { get; set; }
        public long? DtVersion { get; set; }
    }

    public class CommercialDtcCommandInfo
    {
        public List<string> msgId { get; set; }
        public RemoteActionTriggerdSource src { get; set; }
        public long time { get; set; }
        public long dtVersion { get; set; }
    }

    public class CommercialDtcResponseData
    {
        public CommercialDtcData data { get; set; }
    }

    public class CommercialDtcData
    {
        public List<DtcRemoteActionMessage> getRemoteActionMessages { get; set; }
    }

    public class DtcRemoteActionMessage
    {
        public RemoteScanCommand cmd { get; set; }
        public DtcMessageConfig config { get; set; }
        public string messageId { get; set; }
        [JsonPropertyName("params")]
        public List<string> Params { get; set; }
    }

    public class DtcMessageConfig
    {
        public int retry { get; set; }
        public bool sendProgress { get; set; }
        public int timeout { get; set; }
    }

    public class DtcRemoteActions
    {
        public List<RemoteCommandInfo> commands { get; set; }
    }

    public class DtcGraphQlQuery
    {
        public string query { get; set; }
    }

    public class DrvCatInfo
    {
        public RemoteScanStatus Status { get; set; }
    }

    public class SystemRestoreReported
    {
        public long src { get; set; }
        public long Status { get; set; }
    }

    public static class IotTelemetryMessageSource
    {
        public const long IOT_HUB = 1;
    }

    public static class IotReportingSources
    {
        public const string SYSTEM_RESTORE = "SYSTEM_RESTORE";
    }

    public class DriverInstallationSts
    {
        public string Id { get; set; }
        public DriverExitCode Sts { get; set; }
    }

    public class DriverUpdateProgressResponse
    {
        public DriverInstallInfo DriverInstallInfo { get; set; }
        public ErrorDetails ErrorInfo { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsFinalResponse { get; set; }
        public EDriverOperationCategory OperationCategory { get; set; }
        public int PercentageCompleted { get; set; }
    }

    public class DriverInstallInfo
    {
        public EDriverInstallationStatus CurrentStage { get; set; }
        public List<DriverProgress> AllDriversProgress { get; set; }
    }

    public class DriverProgress
    {
        public string DriverId { get; set; }
        public string ResultCode { get; set; }
        public string Status { get; set; }
    }

    public class ErrorDetails
    {
        public string ErrorNumber { get; set; }
        public string Description { get; set; }
    }

    public class FusDetails
    {
        public string FusId { get; set; }
        public string ErrorNumber { get; set; }
        public EUploadStatus UploadStatus { get; set; }
    }

    public class NotificationBehavior
    {
        public bool IsShownToUser { get; set; }
        public int NotificationState { get; set; }
    }

    public class RequestDetails
    {
        public string RequestId { get; set; }
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
    }

    public class SoftwareScanRequest
    {
        public string ScanID { get; set; }
        public RequestDetails RequestDetails { get; set; }
        public List<string> FixParam { get; set; }
        public bool GenerateReportOnScanComplete { get; set; }
        public bool Chatbot { get; set; }
        public Guid TriggerSourceSessionId { get; set; }
    }

    public class DebugLogsRequest
    {
        public bool IsSiteConfigCallFailed { get; set; }
    }

    public class ConfigurePollingInterval
    {
        public static int RetryAllowCount { get; set; } = 3;
        public static int RetryTimeInterval { get; set; } = 60;
        public static int RunLaterAllowCount { get; set; } = 3;
        public static int RunLaterTimeInterval { get; set; } = 120;
    }

    public static class EventConstants
    {
        public const string SystemRestoreInitiate = "SystemRestoreInitiateEvent";
        public const string PassiveScanQueuedCommandProcessEvent = "PassiveScanQueuedCommandProcessEvent";
    }

    public class FolderPath
    {
        public static string GetFolderPath(EFeaurePath path, string rootDir) => Path.Combine(rootDir ?? string.Empty, path.ToString());
    }
}
