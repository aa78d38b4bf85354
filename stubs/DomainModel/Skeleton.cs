// Skeleton of the types the plug-in names in this area; filled in place or moved to their own files.
namespace Torritix.DordeTor.Client.DomainModel
{
    public class CaseDetails { }
    public enum EScanSource { }
    public enum EServiceType { }
    public enum RemoteActionTriggerdSource { }
    public enum RemoteScanCommand { }
    public enum RemoteScanStatus { }
    public class SreResponseData { }
    public class SystemRestoreCommand { }
    public enum EAppSetting { }
    public enum EClientSource { }
    public enum EFeatureSettingKeys { }
    public enum ELaunchContext { }
    public enum EProjectType { }
    public enum PrimaryTriggerCondition { }
    public enum SecondaryTriggerCondition { }
    public static class DordeTorServer { }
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
namespace Torritix.DordeTor.Client.DomainModel.DriverUpdate
{
    public enum DriverExitCode { }
    public class DriverInstallDetails { }
    public enum EOperationType { }
    public enum EAlertStatus { }
    public enum EPreference { }
    public enum ESiteConfigSettings { }
}
namespace Torritix.DordeTor.Client.DomainModel.HardwareDiags
{
    public class DiagsRunningInformation { }
}
namespace Torritix.DordeTor.Client.DomainModel.Iot
{
    public class SiteConfig { }
    public class CommandResult { }
    public class CommercialDtcCommandInfo { }
    public class CommercialDtcResponseData { }
    public class DebugLogsRequest { }
    public class DriverInstallationSts { }
    public class DriverScanDetails { }
    public class DriverUpdateProgressResponse { }
    public class DrvCatInfo { }
    public class DtcRemoteActions { }
    public enum EApiMessageId { }
    public enum ENotificationName { }
    public enum EPrerequisiteType { }
    public class ErrorDetails { }
    public class FusDetails { }
    public enum IotCaseCreationStatus { }
    public class NotificationBehavior { }
    public enum PassiveNotificationAgentEventType { }
    public class RemoteCommandInfo { }
    public class RequestDetails { }
    public class SoftwareScanRequest { }
    public class SystemRestoreReported { }
    public class TelemetryInfo { }
    public enum AlterSqlCommandType { }
    public enum AlterSqlDataType { }
    public enum CatalogTypesForCustomXml { }
    public class ConfigurePollingInterval { }
    public enum CustomCatalogRetryCodes { }
    public enum CustomNotificationState { }
    public enum EAgentEvents { }
    public enum EBiosCodeStatus { }
    public enum ECentralDataStoreEvents { }
    public enum EDebugLogType { }
    public enum EDiagnosticFlowType { }
    public enum EDriverInstallationStatus { }
    public enum EDriverOperationCategory { }
    public enum EDriverUpdateErrorCode { }
    public enum EFeatureName { }
    public enum EFeaurePath { }
    public enum EFileUploadError { }
    public enum EHwDiagScanResults { }
    public enum ENotificationStatus { }
    public enum EProductNotificationCondition { }
    public enum ERestorePoint { }
    public enum EScheulerJobEventName { }
    public enum EUWPNotificationState { }
    public enum EUploadStatus { }
    public enum EUploadType { }
    public static class EventConstants { }
    public class FolderPath { }
    public enum IotReportingSources { }
    public enum IotTelemetryMessageSource { }
    public enum NetworkStatus { }
    public enum SiteConfigurationEvents { }
    public enum SystemRestoreStatus { }
    public enum UserNotificationState { }
    public enum WindowsNotificationState { }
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
    internal static class NamespaceMarker { }
}
