using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security;
using System.Text.Json;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.AgentContracts;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    public class IotUtility : IIotUtility
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(IotUtility));
        private readonly IDependentPluginObject _dependentPluginObject = null;
        private readonly Utilities.Contracts.IServiceWindowLauncher _serviceWindowLauncher = null;
        private readonly string _rebootQueryStr = "SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary = 'true'";
        private const string SystemRestoreApiString = "SystemRestoreHandler";
        private const string DrvKeyIsSet = "IsDrvKeySet";
        private readonly IIotResponseHandler _iotResponseHandler = null;

        /// <summary>
        /// Instance of IotUtility class
        /// </summary>
        /// <param name="dependentPluginObject">Object containing various iot plugin dependent objects</param>
        /// <param name="serviceWindowLauncher">Instance of IServiceWindowLauncher to be used for elevations</param>
        /// <param name="iotResponseHandler">Handler used to send iot responses</param>
        public IotUtility(IDependentPluginObject dependentPluginObject, Utilities.Contracts.IServiceWindowLauncher serviceWindowLauncher, IIotResponseHandler iotResponseHandler)
        {
            this._dependentPluginObject = dependentPluginObject;
            this._serviceWindowLauncher = serviceWindowLauncher;
            this._iotResponseHandler = iotResponseHandler;
        }

        /// <summary>
        /// Decide whether all prerequisite satisfied to initialize IOT Service or not
        /// </summary>
        /// <returns>Yes or no</returns>
        public bool IsPrerequisiteMetToInitializeIotService(SecureString secureConnectionString)
        {
            bool result = false;
            try
            {
                // Check if IoT connection can be established
                List<string> connectionStringTokens = CommonUtility.GetValueFromSecureString(secureConnectionString).Split(';').ToList();

                // The DeviceId token is matched with Contains, ignoring case, and the first
                // matching token is used.
                string deviceIdToken = connectionStringTokens.Find((x) => x.Contains("DeviceId=", StringComparison.InvariantCultureIgnoreCase));
                if (string.IsNullOrEmpty(deviceIdToken))
                {
                    Logger.Error("IotConnection dropped : Invalid Connection string");
                    return false;
                }
                // The token must split into exactly one key and one value. A value that itself
                // contains '=' gives more than two parts and is rejected.
                connectionStringTokens = deviceIdToken.Split('=').ToList();
                if (connectionStringTokens.Count != 2)
                {
                    Logger.Error("IotConnection dropped : Invalid Connection string");
                    return false;
                }
                string deviceId = connectionStringTokens[1].Trim();

                // Validate the device id against actual service Tag
                DeviceDetails deviceDetails = _dependentPluginObject.CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The service tag check runs only when device details are available. If the store
                // returns null, the device ID is accepted without comparison.
                if (deviceDetails != null && !string.Equals(deviceId, deviceDetails.ServiceTag, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Error("IotConnection dropped : DeviceId in connection string did not match with actual service tag");
                    return false;
                }
                result = true;
            }
            catch (Exception ex)
            {
                // Any failure reading the secure string or the data store is logged and reported
                // as prerequisites not met, never thrown.
                Logger.Error("Error occurred while checking Prerequisites for Remote Action " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Check whether all the prerequisite are set for triggering scan overlay Notification
        /// </summary>
        /// <param name="commandInfo">Remote command info</param>
        /// <returns>Prerequisite to be used to check status in iot response</returns>
        public EPrerequisiteType PrerequisiteToPushRemoteActionNotification(RemoteCommandInfo commandInfo)
        { 
            // A user without admin rights blocks only download and common-update commands, and
            // this check comes before the busy check. Other commands fall through to the busy
            // check.
            if (!_serviceWindowLauncher.CheckAdminPrivilegesForCurrentUser())
            {
                if (commandInfo.Cmd == RemoteScanCommand.DownloadDriver || commandInfo.Cmd == RemoteScanCommand.CommonUpdatesScan)
                {
                    return EPrerequisiteType.IotlaunchDrvInsAgentAsUser;
                }
            }
            List<StateInfo> stateInfoList = _dependentPluginObject.CentralDataStore.GetCurrentAppStateAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // The UI counts as busy only when an IoT, self-initiated or startup-task owner holds
            // it. Busy states held by other owners do not block the command.
            StateInfo stateInfo = stateInfoList?.FirstOrDefault(item => (item.CurrentOwner == EScanSource.Iot || item.CurrentOwner == EScanSource.SelfInitiated || item.CurrentOwner == EScanSource.StartupTask) && item.IsUIBusy);
            if (stateInfo != null)
            {
                Logger.Info($"UI is busy due to launchContext, Current owner :{stateInfo.CurrentOwner}");
                return EPrerequisiteType.UIIsBusy;
            }
            return EPrerequisiteType.All;
        }

        /// <summary>
        /// Check whether all the prerequisite are set for triggering scan overlay Notification
        /// </summary>
        /// <param name="tdPrerequisiteInfo">Td prerequisite information</param>
        /// <param name="commandInfo">Remote command info</param>
        /// <returns>Prerequisite to be used to check status in iot response</returns>
        public EPrerequisiteType PrerequisiteToPushRemoteActionNotificationForTd(ITdPrerequisiteInfo tdPrerequisiteInfo, RemoteCommandInfo commandInfo = null)
        {
            // The checks run in priority order: expiry, then deregistration, busy state, remote
            // action enabled, then critical alerts. Only the first failing condition is reported.
            if (commandInfo != null && IsCommandTimeOut(commandInfo))
            {
                Logger.Debug($"Td command is timed out");
                return EPrerequisiteType.TdIotCmdExpired;
            }

            // tdPrerequisiteInfo must not be null. Its properties are read without a check.
            if (tdPrerequisiteInfo.TdIsAssetDeregistered)
            {
                Logger.Debug($"Td asset is already de-registered");
                return EPrerequisiteType.TdAssetAlreadyDeRegistered;
            }

            if (tdPrerequisiteInfo.TdIsSystemBusy)
            {
                return EPrerequisiteType.UIIsBusy;
            }

            if (!tdPrerequisiteInfo.TdRemoteActionEnabled)
            {
                return EPrerequisiteType.TdIsOptimizeSupport;
            }

            if (tdPrerequisiteInfo.TdCriticalAlertExist)
            {
                Logger.Warning("Case creation failed for critical alerts and Passive Maintenance scan not be initiated. Please try again later.");
                return EPrerequisiteType.TdCriticalAlertexist;
            }

            // Reaching this line means every check passed, so the server-triggered action may
            // proceed.
            return EPrerequisiteType.TdServerTriggered;
        }

        /// <summary>
        /// To check whether time stamp Time of commandInfo is expired or not
        /// </summary>
        ///  <param name="commandInfo">Instance of RemoteCommandInfo</param>
        /// <returns>Returns true if command info time exceeds then configured value</returns>
        private bool IsCommandTimeOut(RemoteCommandInfo commandInfo)
        {
            // Commands older than the configured interval are reported as expired. If Time does
            // not parse, the value stays 0 and is read as the Unix epoch, so the command counts as
            // expired.
            long.TryParse(commandInfo.Time.ToString(), out long commandTime);
            DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime createdDateTime;
            // Ten digits or fewer are read as Unix seconds and longer values as milliseconds. For
            // example, 1700000000 (10 digits) is read as seconds and 1700000000000 (13 digits) as
            // milliseconds. Both are converted to local time so they can be compared with
            // DateTime.Now.
            if (commandInfo.Time.ToString().Length <=10)
            {
                createdDateTime = unixStart.AddSeconds(commandTime).ToLocalTime();
            }
            else
            {
                createdDateTime = unixStart.AddMilliseconds(commandTime).ToLocalTime();
            }
            // When the setting is missing or zero, the interval is the 30-day default.
            int configInterval = GetTdDeadCommandTimeoutInMinutes();
            // The comparison is inclusive: a command exactly configInterval minutes old is already
            // expired.
            if (DateTime.Now.Subtract(createdDateTime).TotalMinutes >= configInterval)
            {
                Logger.Info($"Commercial: RemoteAction command expired, last updated time: {createdDateTime}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Method to check wheher the suppression enabled for Td
        /// </summary>
        /// <returns></returns>
        public bool IsSupressRemoteActionNotificationEnabled(ITdPrerequisiteInfo tdPrerequisiteInfo)
        {
            return tdPrerequisiteInfo.TdSuppressRemoteScanNotification;
        }

        /// <summary>
        /// To get scan initiate command object for release alert message
        /// </summary>
        /// <param name="MessageId">Id of message to be sent</param>
        /// <param name="command">iot command name</param>
        /// <param name="commandInfo">Instance of RemoteCommandInfo</param>
        /// <returns></returns>
        public static BaseCommand GetPassiveTdScanInitiateCommand(string MessageId, string command, RemoteCommandInfo commandInfo)
        {
            return new BaseCommand
            {
                MessageId = MessageId,
                Command = command,
                Arguments = new PassiveTdScanInitiateArguments
                {
                    RemoteCommand = commandInfo
                }
            };
        }

        /// <summary>
        /// To get scan initiate command object for release alert message
        /// </summary>
        /// <param name="MessageId">Id of message to be sent</param>
        /// <param name="command">iot command name</param>
        /// <param name="scanCommandName">scan command name</param>
        /// <param name="requestId">Id of scan request</param>
        /// <param name="commandInfo">Instance of RemoteCommandInfo</param>
        /// <returns></returns>
        public static BaseCommand GetPassiveTdScanExecuteCommand(string MessageId, string command, string scanCommandName, string requestId, RemoteCommandInfo commandInfo)
        {
            return new BaseCommand
            {
                MessageId = MessageId,
                Command = command,
                Arguments = new PassiveTdScanInExecuteArguments
                {
                    ScanCommandName = scanCommandName,
                    ScanRequestId = requestId,
                    RemoteCommand = commandInfo
                }
            };
        }

        /// <summary>
        /// Find whether timeNow (current time) is between the time range scheduleStartTime and scheduleEndTime
        /// </summary>
        /// <param name="scheduleStartTime">Scheduled driver install start time</param>
        /// <param name="scheduleEndTime">Scheduled driver install end time</param>
        /// <returns></returns>
        public static bool IsCurrentTimeBetweenTimeRange(string scheduleStartTime, string scheduleEndTime)
        {
            // If either bound is missing, no schedule window applies, so any time is accepted.
            if(string.IsNullOrEmpty(scheduleStartTime) || string.IsNullOrEmpty(scheduleEndTime))
            {
                //In case either of start time and end time is empty, no need to process further and return true
                return true;
            }

            // TimeSpan.Parse throws on text that is not a time of day such as "22:00", and the
            // exception reaches the caller.
            TimeSpan scheduleStartTimeSpan = TimeSpan.Parse(scheduleStartTime);
            TimeSpan scheduleEndTimeSpan = TimeSpan.Parse(scheduleEndTime);
            bool isPresentTimeWithInRange;

            // A start later than the end means the window wraps past midnight. For example, with
            // 22:00–06:00, both 23:00 and 05:00 are inside.
            if (scheduleStartTimeSpan > scheduleEndTimeSpan)
            {
                isPresentTimeWithInRange = DateTime.Now.TimeOfDay > scheduleStartTimeSpan || DateTime.Now.TimeOfDay < scheduleEndTimeSpan;
            }
            else
            {
                // Both bounds are exclusive, so a time exactly at the start or end is outside.
                // Equal start and end give an empty window.
                isPresentTimeWithInRange = DateTime.Now.TimeOfDay > scheduleStartTimeSpan && DateTime.Now.TimeOfDay < scheduleEndTimeSpan;
            }

            Logger.Debug($"Scheduled Driver install StartTime {scheduleStartTime}, EndTime {scheduleEndTime}, CurrentTime {DateTime.Now.TimeOfDay}, isPresentTimeWithInRange {isPresentTimeWithInRange}");
            return isPresentTimeWithInRange;
        }
                
        /// <summary>
        /// Get the EOperationType from RemoteScanCommand
        /// </summary>
        /// <param name="cmd">RemoteScanCommand</param>
        /// <returns></returns>
        public EOperationType GetOperationType(RemoteScanCommand cmd)
        {
            EOperationType operationType = EOperationType.NoUpdate;
            switch (cmd)
            {
                case RemoteScanCommand.DownloadDriver:
                    operationType = EOperationType.Download;
                    break;
                case RemoteScanCommand.ScheduledInstall:
                    operationType = EOperationType.ScheduleOfflineInstall;
                    break;
                case RemoteScanCommand.CommonUpdatesScan:
                    operationType = EOperationType.Install;
                    break;
                case RemoteScanCommand.Scan_InventoryCollector:
                    operationType = EOperationType.ScanInventoryCollector;
                    break;
                case RemoteScanCommand.Scan_DriverCatalog:
                    operationType = EOperationType.ScanDriverCatalog;
                    break;
                case RemoteScanCommand.Scan_SystemInformation:
                    operationType = EOperationType.ScanSystemInformation;
                    break;
                case RemoteScanCommand.Scan_SysInfoAndInventory:
                    operationType = EOperationType.ScanSysInfoAndInventory;
                    break;
                case RemoteScanCommand.IndevicePASearch:
                    operationType = EOperationType.IndevicePASearch;
                    break;
                case RemoteScanCommand.SystemRestore:
                    operationType = EOperationType.SystemRestore;
                    break;
            }
            return operationType;
        }

        /// <summary>
        /// Method to get the IOT specific error from driver scan error code
        /// </summary>
        /// <param name="errorDetails">Error details in scan progress response</param>
        /// <param name="defaultCode">Default error code</param>
        /// <returns></returns>
        public static IotCode MapScanErrorCode(ErrorDetails errorDetails, IotCode defaultCode)
        {
            // With no error details, the caller's default code is used unchanged.
            if (errorDetails == null)
            {
                return defaultCode;
            }

            Logger.Info("Scan Error details, Number: " + errorDetails.ErrorNumber + ", Description: " + errorDetails.Description);
            IotCode code = defaultCode;
            // ErrorNumber values not listed here keep the default code.
            switch (errorDetails.ErrorNumber)
            {
                case "InvalidCatalog":
                    code = IotCodeInformation.InvalidCommandCode;
                    break;
                case "RebootPending":
                case "RebootRequired":
                    code = IotCodeInformation.SystemRestartRequiredCode;
                    break;
                case "NotSupportedByTorritixUpdate":
                case "ScanOutputError":
                    // For these two errors, the description carries the status name that
                    // GetIotErrorCodeFromBdbStatus parses.
                    code = GetIotErrorCodeFromBdbStatus(errorDetails.Description);
                    break;
            }

            return code;
        }



        /// <summary>
        /// Method to get the IOT specific error from bdb status error code
        /// </summary>
        /// <param name="bdbScanStatusCode">bdb scan status code</param>
        /// <returns></returns>
        public static IotCode GetIotErrorCodeFromBdbStatus(string bdbScanStatusCode)
        {
            IotCode iotCode = IotCodeInformation.ScanErrorCode;

            // Enum.TryParse accepts a DriverExitCode name or a numeric string. Anything else falls
            // back to the generic scan error code.
            if (!Enum.TryParse(bdbScanStatusCode, out DriverExitCode exitCode))
            {
                return iotCode;
            }

            switch (exitCode)
            {
                case DriverExitCode.NoSystemIdFound:
                    iotCode = IotCodeInformation.NoSystemId;
                    break;
                case DriverExitCode.ERROR_CATALOG_DOWNLOAD_NOT_AVAIL:
                    iotCode = IotCodeInformation.CatalogDownloadFailure;
                    break;
                case DriverExitCode.ERROR_CATALOG_NOT_AVAIL:
                case DriverExitCode.ERROR_BACKUPCATALOG_NOT_AVAIL:
                case DriverExitCode.ERROR_MISSING_EXPCAT:
                    iotCode = IotCodeInformation.SystemNotSupportedByAvailableCatalog;
                    break;
                case DriverExitCode.ERROR_NOT_EXIST_APPLCHASSIS:
                case DriverExitCode.ERROR_UNSUPPRTDCHASSIS:
                case DriverExitCode.ERROR_NOT_EXIST_APPLICABLECOMP:
                case DriverExitCode.ERROR_LOADSITE_NOT_AVAIL:
                    iotCode = IotCodeInformation.InventoryCollectionFailed;
                    break;
            }

            return iotCode;
        }

        /// <summary>
        /// Method to get the IOT specific status for driver installation
        /// </summary>
        /// <param name="details">Telemetry details</param>
        /// <param name="scanResponse">Driver update progress response</param>
        /// <param name="commandInfo">Remote command info from IOT</param>
        /// <returns></returns>
        public Dictionary<string, object> AddingDriverDetailsInTelemetryMessage(Dictionary<string, object> details, DriverUpdateProgressResponse scanResponse, RemoteCommandInfo commandInfo)
        {
            var driverListForIot = FilteredDriverList.ValidDriverList;
            var invalidDriverList = FilteredDriverList.InValidDriverList;

            // Adding installed driver
            List<string> installedDrivers = _dependentPluginObject.CentralDataStore.GetDriverDetailsForInstalledDriversAsync()
                                                    .ConfigureAwait(false).GetAwaiter().GetResult();
            // ToList runs on the store result directly, so this line throws if the store returns
            // null.
            List<DriverInstallDetails> allInstalldriverDetails = _dependentPluginObject.CentralDataStore.GetDriverInstallDetailsAsync()
                                                    .ConfigureAwait(false).GetAwaiter().GetResult().ToList();
            List<DriverInstallationSts> drvierInstallationStatus = new List<DriverInstallationSts>();

            if (installedDrivers != null && installedDrivers.Count > 0)
            {
                //Made installed driver full unique - remove all duplicates
                installedDrivers = installedDrivers.Distinct().ToList().FindAll((x) => driverListForIot.Contains(x));

                foreach (string installedDriverId in installedDrivers)
                {
                    // scanResponse.DriverInstallInfo must be present. The lookup dereferences it
                    // without a check.
                    var matchedDriver = scanResponse.DriverInstallInfo.AllDriversProgress.FirstOrDefault(x => x.DriverId == installedDriverId.ToString());

                    // An ID already present in details is left untouched, and a driver absent from
                    // the scan response is skipped.
                    if (!details.ContainsKey(installedDriverId.ToString()) && matchedDriver != null)
                    {
                        // On-demand and common startup scans record the raw progress status
                        // directly in details. All other sources collect typed exit codes into a
                        // status list instead.
                        if (commandInfo.src == RemoteActionTriggerdSource.OnDemand || commandInfo.src == RemoteActionTriggerdSource.CommonScanStarUp)
                        {
                            details.Add(installedDriverId, matchedDriver.Status);
                        }
                        else
                        {
                            // An empty result code falls back to the stored install history. A
                            // value that still does not parse as DriverExitCode is reported as
                            // UnableToCompletepdateStatus.
                            bool enumParsingStatus = Enum.TryParse(GetDriverInstallationnStatus(matchedDriver.ResultCode, allInstalldriverDetails, installedDriverId), out DriverExitCode enumDriverInstallationSts);
                            enumDriverInstallationSts = GetDriverExitCode(enumDriverInstallationSts, enumParsingStatus);

                            drvierInstallationStatus.Add(new DriverInstallationSts()
                            {
                                Id = installedDriverId,
                                Sts = enumDriverInstallationSts
                            });
                        }
                    }
                }
            }

            //Adding Invalid Driver ID in detail message (case = torritix connect)
            AddInvalidDriverIdToList(commandInfo, invalidDriverList, drvierInstallationStatus);

            //Update driver install details in telemetry
            UpdateDriverInstallDetailsInfo(details, invalidDriverList, drvierInstallationStatus, commandInfo);

            // Restore point details are added last. Any failure there is logged inside the method
            // and does not drop the driver details already collected.
            UpdateRestorePointDetails(details);

            Logger.Info("<< AddingDriverDetailsInTelemetryMessage : " + JsonSerializer.Serialize(details));

            return details;
        }
        /// <summary>
        /// Get driver installation status
        /// </summary>
        /// <param name="driverStatus"></param>
        /// <param name="allInstalldriverDetails"></param>
        /// <param name="installedDriverId"></param>
        /// <returns></returns>
        private static string GetDriverInstallationnStatus(string driverStatus, List<DriverInstallDetails> allInstalldriverDetails, string installedDriverId)
        {
            // Stored history is consulted only when the scan gave no result code. Of the matching
            // DordeTor installs for this ID, the last one wins.
            if (string.IsNullOrEmpty(driverStatus) && allInstalldriverDetails != null && allInstalldriverDetails.Count > 0)
            {
                var installResult = allInstalldriverDetails?.Where(x => x.DriverScanDetails.DriverId.Equals(installedDriverId) && x.InstallType == EScanSource.DordeTor)?.LastOrDefault();
                if (installResult != null)
                {
                    driverStatus = installResult.InstallationErrorCode.ToString();
                }
            }
            return driverStatus;

        }
        /// <summary>
        /// Get driver exitcode
        /// </summary>
        /// <param name="currentExitCode"></param>
        /// <param name="enumParsingStatus"></param>
        /// <returns></returns>
        private static DriverExitCode GetDriverExitCode(DriverExitCode currentExitCode, bool enumParsingStatus)
        {
            if (!enumParsingStatus)
            {
                return DriverExitCode.UnableToCompletepdateStatus;
            }
            return currentExitCode;
        }

        /// <summary>
        /// Adding invalid driver Id
        /// </summary>
        /// <param name="commandInfo"></param>
        /// <param name="invalidDriverList"></param>
        /// <param name="drvierInstallationStatus"></param>
        private static void AddInvalidDriverIdToList(RemoteCommandInfo commandInfo, List<string> invalidDriverList, List<DriverInstallationSts> drvierInstallationStatus)
        {
            if (commandInfo.src == RemoteActionTriggerdSource.Ats)
            {
                foreach (var item in invalidDriverList)
                {
                    drvierInstallationStatus.Add(new DriverInstallationSts()
                    {
                        Id = item,
                        Sts = DriverExitCode.InvalidDriverId
                    });
                }
            }
        }

        /// <summary>
        /// To Get SystemLastReboot Date Time
        /// </summary>
        /// <returns>system time</returns>
        public DateTime GetSystemLastRebootDateTime()
        {
            string errorMessage = string.Empty;
            DateTime lastBootUpTime = DateTime.MinValue;

            try
            {
                // The WMI query returns at most the primary OS instance. First throws if the query
                // returns no instance, which is handled as a failure below.
                ManagementObjectSearcher sercher = new ManagementObjectSearcher(new SelectQuery(_rebootQueryStr));
                var result = sercher.Get().Cast<ManagementBaseObject>().First();
                // LastBootUpTime is in the WMI CIM datetime format. ManagementDateTimeConverter
                // turns it into a local DateTime.
                lastBootUpTime = ManagementDateTimeConverter.ToDateTime(result["LastBootUpTime"].ToString());
            }
            catch (Exception queryException)
            {
                errorMessage = queryException.Message;
            }

            // On any query failure, the current time is returned instead of DateTime.MinValue.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                lastBootUpTime = DateTime.Now;
            }
            return lastBootUpTime;
        }

        // Method to update driver install details in telemetry message
        private static void UpdateDriverInstallDetailsInfo(Dictionary<string, object> details,
                                                           List<string> invalidDriverList,
                                                           List<DriverInstallationSts> driverInstallationStatus, RemoteCommandInfo commandInfo)
        {
            // TestResult is always reset to PASSED here, overwriting any earlier value, before the
            // warning rules are applied.
            details["TestResult"] = TestResult.PASSED;

            // check invalid driver id list count if count for invalid driver id is there then add not applicable driver details
            if (invalidDriverList != null && invalidDriverList.Count > 0 && commandInfo.src != RemoteActionTriggerdSource.Ats)
            {
                // add another list named as not applicable driver and add not applicable driver and test result will be changed
                details["NotApplicableDrivers"] = new List<string>();

                // add not applicable driver id in not applicable driver list in details
                details["NotApplicableDrivers"] = invalidDriverList;

                // change test result as warning if any one driver from received driver list or all driver list is not applicable
                details["TestResult"] = TestResult.WARNING;
            }

            // check if any driver is failed, if we are getting failed driver then test result will be warning 
            if (driverInstallationStatus != null && driverInstallationStatus.Count > 0)
            {
                // A single driver with Failure status is enough to downgrade the result to
                // WARNING.
                if (driverInstallationStatus.FindAll((x) => x.Sts == DriverExitCode.Failure).Count > 0)
                {
                    details["TestResult"] = TestResult.WARNING;
                }
            }

            // Only Ats receives the typed per-driver status list.
            if (commandInfo.src == RemoteActionTriggerdSource.Ats)
            {
                details["ApplicableDrvs"] = driverInstallationStatus;
            }
        }

        /// <summary>
        /// To get system restore command object
        /// </summary>
        /// <param name="command">iot command name</param>
        /// <param name="commandInfo">Instance of SystemRestoreCommand</param>
        /// <returns></returns>
        public BaseCommand GetSystemRestoreCommand(string command, SystemRestoreCommand commandInfo)
        {

            return new BaseCommand
            {
                MessageId = SystemRestoreApiString,
                Command = command,
                Arguments = new SystemRestoreArguments
                {
                    SystemRestoreCommand = commandInfo
                }
            };
        }

        private void UpdateRestorePointDetails(Dictionary<string, object> details)
        {
            try
            {
                var restorePoints = _dependentPluginObject.DriverManager.GetFilteredRestorePointDetailsAsync().GetAsyncResult();
                if (restorePoints == null || restorePoints.Count == 0)
                {
                    return;
                }

                Logger.Info(">> Update restore point details in telemetry message");
                // The newest point is chosen by ModifiedTime. Only that one point is reported, as
                // a one-item list.
                var restorePoint = restorePoints.OrderByDescending(x => x.RestorePointInfo?.ModifiedTime).FirstOrDefault();
                var systemRestorePoint = new SystemRestorePoint
                {
                    seqNo = restorePoint.RestorePointInfo.SequenceNumber,
                    crtTime = restorePoint.RestorePointInfo.ModifiedTime.ToUnixTimeStamp()
                };

                details["RestorePoint"] = new List<SystemRestorePoint> { systemRestorePoint };
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so that telemetry is still returned without the
                // RestorePoint entry.
                Logger.Error("Exception in UpdateRestorePointDetails : " + ex.Message);
            }
        }

        /// <summary>
        /// IOT Code to notify end user, if Pre check bdb error code matches the predefined IOT error code
        /// </summary>
        /// <param name="bdbPreCheckErrorNumer"> BDB pre check error code</param>
        /// <returns>IOT Code</returns>
        public static string GetIotErrorCodeFromBdbPreCheck(string bdbPreCheckErrorNumer)
        {
            var iotErrorCode = string.Empty;
            // Codes that do not parse, or that have no mapping below, give an empty string, which
            // means no end-user notification.
            if (!Enum.TryParse(bdbPreCheckErrorNumer, out EDriverUpdateErrorCode exitCode))
            {
                return string.Empty;
            }
            switch (exitCode)
            {
                case EDriverUpdateErrorCode.BDBAvailableToBeginScanCheck:
                    iotErrorCode = IotCodeInformation.BdbStateUnAvailable.Code;
                    break;
                case EDriverUpdateErrorCode.StartingBDBBeforeScanCheck:
                    iotErrorCode = IotCodeInformation.BdbStateStarting.Code;
                    break;
                case EDriverUpdateErrorCode.ScanOperatonAlreadyInProgressNoParallelScansPermittedTheScan:
                    iotErrorCode = IotCodeInformation.OperationInProgress.Code;
                    break;
                case EDriverUpdateErrorCode.OutofBoxEnvironmentInProgress:
                    iotErrorCode = IotCodeInformation.BdbStateOOBEInProgress.Code;
                    break;
                case EDriverUpdateErrorCode.OOBEQuietPeriodInProgress:
                    iotErrorCode = IotCodeInformation.BdbStateQuietPeriodPostOOBE.Code;
                    break;
                case EDriverUpdateErrorCode.BDBSelfUpdateRequireARestart:
                case EDriverUpdateErrorCode.OperationFailsCatalogRestartRequired:
                    iotErrorCode = IotCodeInformation.SystemRestartRequiredCode.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateSelfUpdate:
                    iotErrorCode = IotCodeInformation.BdbStateSelfUpdate.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateSelfUpdateRestartPending:
                    iotErrorCode = IotCodeInformation.BdbStateSelfUpdateRestartPending.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateSelfUpdateStopping:
                    iotErrorCode = IotCodeInformation.BdbStateSelfUpdateStopping.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateSelfUpdateStopped:
                    iotErrorCode = IotCodeInformation.BdbStateSelfUpdateStopped.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateSelfUpdateRestarting:
                    iotErrorCode = IotCodeInformation.BdbStateSelfUpdateRestarting.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateApplyPendingUpdates:
                    iotErrorCode = IotCodeInformation.BdbStateApplyPendingUpdates.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateStopping:
                    iotErrorCode = IotCodeInformation.BdbStateStopping.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateShuttingDown:
                    iotErrorCode = IotCodeInformation.BdbStateShuttingDown.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateStopped:
                    iotErrorCode = IotCodeInformation.BdbStateStopped.Code;
                    break;
                case EDriverUpdateErrorCode.BdbStateShutdown:
                    iotErrorCode = IotCodeInformation.BdbStateShutdown.Code;
                    break;
                case EDriverUpdateErrorCode.SystemInformationCollectionFailed:
                    iotErrorCode = IotCodeInformation.BdbStatePrecheckFailed.Code;
                    break;
                case EDriverUpdateErrorCode.BDBBuildNumberMismatch:
                    iotErrorCode = IotCodeInformation.BdbStatePluginNotLoaded.Code;
                    break;
            }
            return iotErrorCode;
        }

        /// <summary>
        /// Add Or update driver Install status with default status in case driver id is not resulted from BDB
        /// 
        /// </summary>
        /// <param name="applicableDriversStsList">Driver install status list</param>
        /// <param name="newDriverList">New driver id which status is not returned from drive scan</param>
        public static void AddAndUpdateDriverStatusWithDefaultValue(List<DriverInstallationSts> applicableDriversStsList, List<string> newDriverList)
        {
            // Reassigning the parameter does not reach the caller. Entries are added to the
            // caller's list only when a non-null list is passed.
            if (applicableDriversStsList == null)
            {
                applicableDriversStsList = new List<DriverInstallationSts>();
            }
            if (newDriverList == null || newDriverList.Count == 0)
            {
                return;
            }
            // Every ID gets the default status. No check is made for IDs already in the list, so
            // duplicates are possible.
            foreach (var id in newDriverList)
            {
                applicableDriversStsList.Add(new DriverInstallationSts()
                {
                    Id = id,
                    Sts = DriverExitCode.UnableToCompletepdateStatus
                });
            }
        }

        /// <summary>
        /// Get Telemetry details data from RemoteCommanInfo
        /// This method will be used when driver id id is received in IoT command
        /// In case not found in DataSource
        /// </summary>
        /// <param name="remoteCommandInfo">iot command info</param>
        /// <returns></returns>
        public static Dictionary<string, object> GetDetailsDataFromRemoteCommandInfo(RemoteCommandInfo remoteCommandInfo)
        {
            Dictionary<string, object> details = new Dictionary<string, object>
            {
                ["TestResult"] = TestResult.PASSED
            };

            // A default status list is built only for Ats driver downloads. Every other command
            // gets only TestResult PASSED.
            if (remoteCommandInfo != null &&
                remoteCommandInfo.Cmd == RemoteScanCommand.DownloadDriver &&
                remoteCommandInfo.src == RemoteActionTriggerdSource.Ats)
            {
                List<DriverInstallationSts> drvierInstallationStatus = new List<DriverInstallationSts>();
                AddAndUpdateDriverStatusWithDefaultValue(drvierInstallationStatus, remoteCommandInfo.Prms);
                details["ApplicableDrvs"] = drvierInstallationStatus;
            }
            return details;
        }

        /// <summary>
        /// To Get command Expiry Time stamp for TD
        /// </summary>
        /// <returns>system time</returns>
        public int GetTdDeadCommandTimeoutInMinutes()
        {
            // When the setting is missing or "0", this returns the default of 43200 minutes.
            int timeoutInMinutes = DomainModel.IotConstants.TdDeadCommandTimeoutInMinutes;
            string iotDeadCommandValue = this._dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.RemoteActionCommandExpiryInterval).GetAsyncResult();
            // Convert.ToInt32 throws FormatException or OverflowException on a non-numeric or
            // out-of-range setting, and nothing here catches it.
            if (string.IsNullOrEmpty(iotDeadCommandValue) || Convert.ToInt32(iotDeadCommandValue) == 0)
            {
                Logger.Info("RemoteAction command expiry config value not exists");
            }
            else
            {
                timeoutInMinutes = Convert.ToInt32(iotDeadCommandValue);
                // The setting is stored in days and converted to minutes. For example, 2 becomes 2
                // * 24 * 60 = 2880 minutes.
                timeoutInMinutes = timeoutInMinutes * 24 * 60;
            }
            return timeoutInMinutes;
        }

        /// <summary>
        /// Check if any IoT command exists in datastore other than Smart Maintenance scan
        /// </summary>
        /// <returns>IoT pending commands</returns>
        public static bool IsPendingCommandsAvailable(IIotDataAccess iotDataAccess)
        {
            // Commands are counted as pending only after deserialization. Malformed JSON makes
            // Deserialize throw out of this method.
            IEnumerable<IotCommand> availableCommands = iotDataAccess.GetAllIotCommands();

            if (availableCommands == null || !availableCommands.Any())
            {
                Logger.Info("No pending commands available");
                return false;
            }

            List<RemoteCommandInfo> remoteCommandInfoList = new List<RemoteCommandInfo>();
            foreach (IotCommand availableCommand in availableCommands)
            {
                remoteCommandInfoList.Add(JsonSerializer.Deserialize<RemoteCommandInfo>(availableCommand.RecievedCommand));
            }

            // Smart Maintenance scan uses IoT in 3.9. Filtered driver download & SMD scans from availble IoT command in data store.
            List<RemoteCommandInfo> pendingIotCommandList = remoteCommandInfoList.Where(x => x.Cmd != RemoteScanCommand.DownloadDriver && x.Cmd != RemoteScanCommand.Scan_SmdDriverCatalog).ToList();
            return pendingIotCommandList.Count > 0;
        }

        /// <summary>
        /// To check BIOS Code Status if set or not
        /// </summary>
        public static void UpdateBiosPasswordInfo(Dictionary<string, object> telemetryDetails, ICentralDataStore centralDataStore)
        {
            List<DriverScanDetails> savedDrivers = centralDataStore.GetAllLastScanDriverDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ToList();
            if(savedDrivers is null || savedDrivers.Count == 0)
            {
                return;
            }
            
            // Matching ignores case. One driver reporting SET is enough. An IsBiosPasswordSet
            // value of null would throw here.
            if (savedDrivers.Any(driverDetails => driverDetails.IsBiosPasswordSet.Equals(EBiosCodeStatus.SET.ToString(),StringComparison.InvariantCultureIgnoreCase)))
            {
                if (telemetryDetails == null)
                {
                    telemetryDetails = new Dictionary<string, object>();
                }
                // Dictionary.Add throws ArgumentException if the key already exists, so the method
                // must not be called twice on the same details. A dictionary created just above is
                // not seen by the caller.
                telemetryDetails.Add(DrvKeyIsSet, true);
            }
        }

        public void ProcessErrorFromResponse(MessageResponse response,DriverUpdateProgressResponse scanresponse, RemoteCommandInfo commandInfo, string errorCode, IIoTEventHandlers _ioTEventHandlers)
        {
            // Check ErrorInfo for error occured
            if (scanresponse.ErrorInfo != null || response.ResponseData == null || response.ErrorDetails != null) 
            {
                Logger.Error("Error occured while processing driver scan progress message");
                // Driver catalog scans report a code mapped from the error details rather than the
                // supplied errorCode. Both paths deregister the progress handler so that no
                // further progress messages are processed.
                if (commandInfo.Cmd == RemoteScanCommand.Scan_SmdDriverCatalog)
                {
                    _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, IotUtility.MapScanErrorCode(response.ErrorDetails, IotCodeInformation.ScanErrorCode).Code);
                    _ioTEventHandlers.DeregisterDriverScanProgressMessage();
                    return;
                }
                _iotResponseHandler.SendErrorResponse(commandInfo, errorCode);
                _ioTEventHandlers.DeregisterDriverScanProgressMessage();
            }
        }

        public static T1 GetDesiredPropertyCommandInfo<T1>(Microsoft.Azure.Devices.Shared.TwinCollection desiredProperties, string lookupNodeName) where T1: class
        {
            T1 twinCollectionKeyInfo;
            twinCollectionKeyInfo = default(T1);
            try
            {
                if (desiredProperties.Contains(lookupNodeName))
                {
                    // The node is deserialized from its JSON text. A missing node or a
                    // deserialization failure gives null, and failures are logged rather than
                    // thrown.
                    twinCollectionKeyInfo = JsonSerializer.Deserialize<T1>(desiredProperties[lookupNodeName].ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while getting CommercialDtcCommandInfo from desired properties. " + ex.Message);
            }
            return twinCollectionKeyInfo;
        }

        public static EScanSource GetOriginScanSource(EScanSource originalScour, RemoteCommandInfo commandInfo)
        {
            EScanSource originScanSource = originalScour;
            // Only SelfInitiatedCD overrides the source. Every other origin keeps the caller's
            // value.
            if (commandInfo.OriginSrc == RemoteActionTriggerdSource.SelfInitiatedCD)
            {
                originScanSource = EScanSource.SelfInitiatedCD;
            }
            return originScanSource;
        }
    }
}
