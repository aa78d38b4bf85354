using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Holds Constant for Iot
    /// </summary>
    public static class IotConstants
    {
        /// <summary>
        /// Specifies cancel button ID
        /// </summary>
        public const string CancelBtnClick = "Cancel";

        /// <summary>
        /// Specifies the property name for Time.
        /// </summary>
        public const string UpdatedTime = "Time";

        /// <summary>
        /// Specifies notification timeout value in millisecond(mSec).
        /// </summary>
        public const int NotificationTimeOutInMilliSeconds = 180000; //180 Seconds = 3 MINUTES or 0.05 HOUR

        /// <summary>
        /// Specifies terms and condition timeout value in millisecond(mSec).
        /// </summary>
        public const int TNCTimeOutInInMilliSeconds = 420000; // 420 Seconds = 7 MINUTES or 0.12 HOUR

        /// <summary>
        /// Specifies scan response received timeout value in millisecond(mSec).
        /// </summary>
        public const int ScanResponseTimeOutInInMilliSeconds = 1200000; //1200 Seconds = 20 MINUTES or 0.33 HOUR

        /// <summary>
        /// Specifies the time interval at which notification is checked
        /// </summary>
        public const int ConnectionCheckIntervalMinutes = 5;

        /// <summary>
        /// Specifies the time for WAC termsandconditions session
        /// </summary>
        public const int IotSessionTimeInHour = 2;

        /// <summary>
        /// Specifies the time to wait for iot task to reach server for warranty case.
        /// </summary>
        public const double IotArrivalTimeOut = 60;

        /// <summary>
        /// Specifies the close button status.
        /// </summary>
        public const string UIClose = "Close";

        /// <summary>
        /// Specifies that remote action command will be timeout and will not execute after 30 days
        /// </summary>
        public const int TdDeadCommandTimeoutInMinutes = 43200;

        /// <summary>
        /// Specifies that remote action command will be Expired and will not execute after 30 days
        /// </summary>
        public const int TdDeadCommandTimeoutInDays = 30;

        /// <summary>
        /// Specifies sprinklr action reminder time (7 minutes)
        /// </summary>
        public const int SprinklrReminderTimeInMilliSeconds = 420000; //420 Seconds = 7 MINUTES

        /// <summary>
        /// Specifies Terminate call job time in 10 minute = 600seconds
        /// </summary>
        public const int TerminateCallIntervalinSecs = 600;

        /// <summary>
        /// Specifies the Scan ID for Pup fx
        /// </summary>
        public const string FixPupScanId = "035E68FF-FAF0-47E7-861C-A55A664FAB5E";

        /// <summary>
        /// Command to Install all the drivers via Remote commands.
        /// </summary>
        public const string DriverFixCommandPageName = "IotExpanddriverdetails";

        /// <summary>
        /// Specifies Event Guid for Scheduling prepare run later job
        /// </summary>
        public const string ScheduleRunLaterJobEventdId = "08A9D39C-0543-43F9-9484-CCAC9066D624";

        /// <summary>
        /// Specifies Event Guid for Scheduling Notification job
        /// </summary>
        public const string ScheduleNotificationJobEventdId = "E8A03566-DE7F-4189-8DC3-14B3ED75AB3E";

        /// <summary>
        /// Specifies maximum number of times passive scan notification age reminder can refresh
        /// </summary>
        public const int MaxRunLaterScanDeferrals = 2;

        /// <summary>
        /// Specifies the system restore command
        /// </summary>
        public const string SystemRestoreCommand = "sysRestore";

        /// <summary>
        /// Specifies system restore point name
        /// </summary>
        public const string BDBRestorePointName = "Torritix Client Management Service";

        /// <summary>
        /// Specifies Event Guid for Scheduling system restore job.
        /// </summary>
        public const string SystemRestoreJobEventId = "876986CF-9CF9-4630-9ABB-EF42F8BA5725";

        /// <summary>
        /// Specifies Event Guid for Scheduling bad system restore sequence number job.
        /// </summary>
        public const string BadSystemRestoreSequenceNumberEventId = "A526F3BC-A7A7-4C08-8D1B-9DF71B3A8462";

        /// <summary>
        /// CommandType is Scan
        /// </summary>
        public const string ScanCommand = "Scan";

        /// <summary>
        /// CommandType is DownloadInstall
        /// </summary>
        public const string InstallCommand = "DownloadInstall";

        /// <summary>
        /// CommandType is Download
        /// </summary>
        public const string DownloadCommand = "Download";

        /// <summary>
        /// Constant for Driver Catalog
        /// </summary>
        public const string DrvCatCommand = "drvCat";

        /// <summary>
        /// Specifies the Node Name for Commercial Dtc
        /// </summary>
        public const string CommercialDtcNodeName = "RemoteActionV2";

        /// <summary>
        /// Specifies that remote action command will be timeout and will not execute after 3 minutes
        /// </summary>
        public const int CommercialDtcCommandTimeoutinMinutes = 3;
    }

    /// <summary>
    /// Specifies the Iot setting keys
    /// </summary>
    public enum IotSettingKey
    {
        /// <summary>
        /// Specifies the app setting item for Commercial Dtc
        /// </summary>
        CommercialDtc,

        /// <summary>
        /// Specifies the app setting item for CommercialDtcCommands
        /// </summary>
        CommercialDtcCommands
    }
}
