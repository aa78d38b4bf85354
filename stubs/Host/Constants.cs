// Stand-in for the host's shared constants, and the host namespaces the files import without using a type from them.
namespace Torritix.DordeTor
{
    public static class Constants
    {
        public const string LogPrefix = "PassiveScan";
        public const int DefaultDeferralLimit = 2;
        public const int NotificationReScheduleTriggerIntervalInMinutes = 60;
        public const string SchedulerIDForNotificationJob = "IotPassiveScanNotificationJob";
        public const string SchedulerForRunLaterNotificationJob = "IotPassiveScanRunLaterNotificationJob";
        public const string SchedulerIDForDriverDownlaod = "ScheduleDownloadedDriverInstallEvent";
        /// <summary>Number of progress segments reported for a scan.</summary>
        public const int TotalMessageSegment = 10;
    }

    public static class ScanProgress
    {
        /// <summary>Progress level at which a scan starts.</summary>
        public const int InitializingScan = 0;
    }
}

namespace Torritix.DordeTor.Client.Services
{
    /// <summary>The device's registration details as the central data store keeps them.</summary>
    public class RegisterResponse
    {
        public string RegistrationId { get; set; }
        public string ConnectionString { get; set; }
    }
}

namespace CentralizedMessageRouter
{
    internal static class NamespaceMarker
    {
    }
}

namespace Torritix.DordeTor.Iot
{
    internal static class NamespaceMarker
    {
    }
}
