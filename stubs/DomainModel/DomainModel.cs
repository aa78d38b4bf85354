// Stand-in for the host's shared domain model (enums and DTOs in Torritix.DordeTor.Client.DomainModel): plain data.
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.DomainModel
{
    public enum EScanSource
    {
        Application, DordeTor, DTC, Iot, IoTInternal, Legacy_Passive, Plugin, Remote, RemoteScan,
        SA_Hardware_Diagnostics, ScanTimerClick, SelfInitiated, SelfInitiatedCD, StartupTask, TaskProvider,
        Technical_Direct
    }
    public enum EServiceType { DataSanitization, HPAS, IOT_ActiveEngagement }
    public enum RemoteActionTriggerdSource
    {
        // Scheduled is the COMMERCIAL_DTC value (parser stores one, CommercialDtcApi checks the other); SelfInitiatedCD = 16 keeps later values.
        Unknown, Ats, COMMERCIAL_DTC, CommercialDtc, CommonScanStarUp, DirectToClient, EventBased, External_app,
        IOT, MDM, OnDemand, Other, PPID, PuppyToClient, RemoteVirusScanCron, Scheduled = COMMERCIAL_DTC, SelfInitiatedCD = 16, Sprinklr,
        TD = PuppyToClient, Technical_Direct = PuppyToClient, UI = 20, CTK = Sprinklr // the TD source: the twin sends PuppyToClient, the handlers test TD / Technical_Direct
    }
    public enum RemoteScanCommand
    {
        Undefined = 0, AvScan, bScan, BulkCollection, CheckDriverCatalog, COMMERCIAL_SCAN, CommercialDtc,
        CommonUpdatesScan, CustomCatalog = DrvCat, DiskCleanup = 9, DownloadDriver, Security = 11, driverCheck = 12,
        driverDetails, DriverPack, DrvCat, DrvCatRemoteInstallation = DrvCat, drvCat, FixPupScan = 18, GetAll_ScanDecompress,
        HardwareRemediation, HardwareScan, HighPerformace, Hwscan, IndevicePASearch, Install, NetworkOptimizer,
        PupRemoval, Scan_DriverCatalog, Scan_InventoryCollector, Scan_SmdDriverCatalog, Scan_SysInfoAndInventory,
        Scan_SystemInformation, ScanAndUpload, ScheduledInstall, SystemRestore, ThreatDefenseScan,
        TriggerAndInstall = driverDetails, TriggerScan = driverCheck, // PassiveTdScanApi's names for IotPlugin's driver commands
        hwRemediation = HardwareRemediation // declared last so ToString() gives "hwRemediation" (router id)
    }
    public enum RemoteScanStatus
    {
        Undefined, AcceptedPendingUserInput, Cancelled, Cancle, Completed, Done, DownloadScanResultsSuccess, Failed,
        FileDownloaded, hwRemediationCompleted, hwRemediationPending, InProgress = 12, Installing,
        InstallInProgress, InstallScheduled, InternalProgress, Invalid, Irrelevant, LocalExecutionError, Pending,
        PostInstallConditionFailed, Processing, Progressing, PupRemovalProgressing, ReprovisioningTriggered,
        RequestFinished, RequestReceived, ScanCompleted, ScanCompletedWithError, Scheduled, SoftwareScanStarted,
        Started, Success, TelemetrySent, Unknown, UserCancelled, Complete,
        Initiated = Pending // the consent status the TnC page shows; values of the others unchanged
    }
    public enum EAppSetting
    {
        DtcCommandExecutionTime, IotCommercialCommandExpiryPeriod, IoTCommercialPowerAdapterAttempts, IotEnabled,
        IsRemoteDiagActive, IsSystemRestartRequired, IsTdSystemRestartRequired, LanguageSetting,
        LastSiteConfigValidatedTime, NotificationExpiryTimeStamp, Onetimeinvokeoobe,
        RemoteActionCommandExpiryInterval, RequestID, ServiceCount
    }
    public enum EClientSource { Plugin }
    public enum EFeatureSettingKeys { IotCommercialCommandExpiryPeriod, MaxHoursQueryOnDemand, SprinklrChannels }
    public enum ELaunchContext { DriverScan, Plugin, Seamless, Service, StandaloneScanner, ToastNotification }
    public enum EProjectType { Consumer, Commercial }
    public enum PrimaryTriggerCondition
    {
        EventLog, IdleState, OnNetworkConnectedChange, Time, TimeInterval, Timer, Weather,
        Timeinterval = TimeInterval
    }
    public enum SecondaryTriggerCondition { CalendarInterval, DeviceUnLock }

    public class CaseDetails
    {
        public string LastUpdatedOn { get; set; }
    }

    public class SreResponseData
    {
        public string Command { get; set; }
        public double CurrValue { get; set; }
        public double MaxValue { get; set; }
        public bool IsRedirectRequired { get; set; }
        public string ScanStage { get; set; }
        public string StageStatus { get; set; }
    }

    public class SystemRestoreCommand
    {
        public long Source { get; set; }
        public int Sequence { get; set; }
    }

    public static class DordeTorServer
    {
    }

    public enum TestResult { Pass, Failed, UserAborted, ConnectionAbort, Fail, PASSED, RemediationFailed, Success, WARNING }

    public class PassiveNotificationAgentEventInfo
    {
        public RemoteCommandInfo CommandInfo { get; set; }
        public PassiveNotificationAgentEventType EventType { get; set; }
    }

    public class PassiveTdScanInitiateArguments : IArguments
    {
        public RemoteCommandInfo RemoteCommand { get; set; }
    }

    public class PassiveTdScanInExecuteArguments : IArguments
    {
        public RemoteCommandInfo RemoteCommand { get; set; }
        public string ScanCommandName { get; set; }
        public string ScanRequestId { get; set; }
    }

    public class PassiveScanRunLaterArguments : IArguments
    {
        public RemoteCommandInfo RemoteCommand { get; set; }
        public ENotificationName ScanCommandName { get; set; }
    }

    public class StateInfo
    {
        public EOperationType OperationType { get; set; }
        public EScanSource CurrentOwner { get; set; }
        public ELaunchContext Context { get; set; }
        public bool IsUIBusy { get; set; }
        public bool IsServiceBusy { get; set; }
    }

    public class AntiVirus
    {
        public long Id { get; set; }
        public int FilesScanned { get; set; }
        public int TotalUnknowns { get; set; }
        public int UploadedtoSGS { get; set; }
        public int VirusDetected { get; set; }
        public int VirusDeleted { get; set; }
        public int SpywareDeleted { get; set; }
    }

    public class AntiVirusDetails
    {
        public string ID { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
    }

    public class SpywareDetails
    {
        public string Id { get; set; }
        public string Group { get; set; }
        public string Desc { get; set; }
        public string Location { get; set; }
    }

    public class PupFixAvailable
    {
        public List<PupGroup> Group { get; set; }
    }

    public class PupGroup
    {
        public string Name { get; set; }
    }

    public class CustomCatalogDetails
    {
        public string CatalogID { get; set; }
        public string CatalogRevision { get; set; }
        public bool DCRMEnabled { get; set; }
    }

    public class SystemRestorePoint
    {
        public long seqNo { get; set; }
        public long crtTime { get; set; }
    }

    public class SystemRestoreArguments : IArguments
    {
        public SystemRestoreCommand SystemRestoreCommand { get; set; }
    }

    public class AlertDetails
    {
        public EAlertStatus AlertStatus { get; set; }
        public bool IsEnqueued { get; set; }
        public string Commodity { get; set; }
        public AlertRecommendations AlertRecommendations { get; set; }
    }

    public class AlertRecommendations
    {
        public string RecommendationStatus { get; set; }
    }

    public class SelectedDeviceInfo
    {
        public string DeviceId { get; set; }
        public string ScriptFileName { get; set; }
    }

    public class RunTestRequest
    {
        public RequestDetails RequestDetails { get; set; }
        public string Language { get; set; }
        public List<SelectedDeviceInfo> SelectedDevices { get; set; }
    }

    public class InstallDetails
    {
        public string Build { get; set; }
        public string Version { get; set; }
        public string ProgramDataDir { get; set; }
    }

    public class DeviceDetails
    {
        public string ServiceTag { get; set; }
        public DateTime LastBootUpTime { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel.DriverUpdate
{
    public enum DriverExitCode
    {
        ERROR_BACKUPCATALOG_NOT_AVAIL, ERROR_CATALOG_DOWNLOAD_NOT_AVAIL, ERROR_CATALOG_NOT_AVAIL,
        ERROR_LOADSITE_NOT_AVAIL, ERROR_MISSING_EXPCAT, ERROR_NOT_EXIST_APPLCHASSIS, ERROR_NOT_EXIST_APPLICABLECOMP,
        ERROR_UNSUPPRTDCHASSIS, Failure, InvalidDriverId, NoSystemIdFound, PowerAdapterRequired, ProcessKilled,
        Reboot, RebootRequired, RebootRequired_UpdateNotComplete, UnableToCompletepdateStatus
    }
    public enum EOperationType
    {
        BoostPerformanceScan, Download, DriverDownload, DriverInstall, DriverInstallation, DriverUpdate, FilesScan,
        FixPup, HardwareDiagnostics, Idle, IndevicePASearch, Install, IotCommercialDriverScan,
        NetworkOptimizationScan, NoUpdate, PassiveScan, PerformanceScan, ScanDriverCatalog, ScanInventoryCollector,
        ScanSysInfoAndInventory, ScanSystemInformation, ScheduleOfflineInstall, SecurityScan, SystemRestore,
        TenantWorkload
    }
    public enum EAlertStatus { Active }
    public enum EPreference { CustomCatalogCheckNeeded, TdRemoteConfigEnabled, TdRemoteSuppressRebootNotification }
    public enum ESiteConfigSettings
    {
        DriverHasteEndTime, DriverHasteStartTime, IsDeRegistered, ScheduleEndTime, ScheduleStartTime
    }

    public class DriverScanDetails
    {
        public string RecordID { get; set; }
        public string DriverId { get; set; }
        public string IsBiosPasswordSet { get; set; }
    }

    public class DriverInstallDetails
    {
        public DriverScanDetails DriverScanDetails { get; set; }
        public EScanSource InstallType { get; set; }
        public DriverExitCode InstallationErrorCode { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel.HardwareDiags
{
    public class SystemInformation
    {
    }

    public class DiagsRunningInformation
    {
        public DiagsScriptInfo Scripts { get; set; }
    }

    public class DiagsScriptInfo
    {
        public string ResultKey { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel.BIOSUpdate
{
    internal static class NamespaceMarker { }
}

namespace Torritix.DordeTor.Client.DomainModel.BootAlert
{
    internal static class NamespaceMarker { }
}

namespace Torritix.DordeTor.Client.DomainModel.DataStore
{
    internal static class NamespaceMarker { }
}

namespace Torritix.DordeTor.Client.DomainModel.Iot.ReportMessage
{
    internal static class NamespaceMarker { }
}

namespace Torritix.DordeTor.Client.DomainModel.Notification
{
    internal static class NamespaceMarker { }
}

namespace Torritix.DordeTor.Client.DomainModel.Policy
{
    internal static class NamespaceMarker { }
}

namespace Torritix.DordeTor.Client.DomainModel.Sanitization
{
    public class SanitizationParameters
    {
        public long CommandTime { get; set; }
    }
}
