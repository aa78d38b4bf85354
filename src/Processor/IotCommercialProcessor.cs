using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.DomainModel.Notification;
using ILogger = Torritix.DordeTor.Client.Logger.ILogger;
using LogManager = Torritix.DordeTor.Client.Logger.LogManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.Iot.Processor
{
    //IoT Commercial Implementation
    public class IotCommercialProcessor : IIotProcessor
    {
        /// Instance variable for (ILogger)
        private readonly ILogger Logger = LogManager.GetLogger(typeof(IotCommercialProcessor));
        /// Instance variable for (IIotResponseHandler).
        private readonly IIotResponseHandler _iotResponseHandler;

        /// Instance variable for (IIotDataAccess).
        private readonly IIotDataAccess _iotDataAccess;

        /// Instance variable for (IIotFileUploadManager).
        private readonly IIotFileUploadManager _iotFileUploadManager;

        /// Instance variable for (IIoTEventHandlers).
        private readonly IIoTEventHandlers _ioTEventHandlers;

        /// Instance variable for (IAgent).
        private readonly IAgent _iotAgent;

        /// Instance variable for (IIotScanProgressHelper).
        private readonly IIotScanProgressHelper _iotScanProgressHelper;

        /// Instance variable for (IDependentPluginObject).
        private readonly IDependentPluginObject _dependentPluginObject;

        /// Instance variable for (IIotUtility).
        private readonly IIotUtility _iotUtility;

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="IotCommercialProcessor"/> class.
        /// </summary>
        /// <param name="iotResponseHandler">Iot Response Handler instance</param>
        /// <param name="iotDataAccess">Iot Data Access instance</param>
        /// <param name="iotFileUploadManager">Iot File Upload Manager instance</param>
        /// <param name="ioTEventHandlers">IoT EventHandlers instance</param>
        /// <param name="iotScanProgressHelper">IoT ScanProgressHelper instance</param>
        /// <param name="dependentPluginObject">dependentPluginObject interface instance</param>
        /// <param name="iotUtility">IIotUtility interface instance</param>
        public IotCommercialProcessor(
            IIotResponseHandler iotResponseHandler,
            IIotDataAccess iotDataAccess,
            IIotFileUploadManager iotFileUploadManager,
            IIoTEventHandlers ioTEventHandlers,
            IIotScanProgressHelper iotScanProgressHelper,
            IDependentPluginObject dependentPluginObject,
            IIotUtility iotUtility)

        {
            _iotResponseHandler = iotResponseHandler;
            _iotDataAccess = iotDataAccess;
            _iotFileUploadManager = iotFileUploadManager;
            _ioTEventHandlers = ioTEventHandlers;
            // The agent comes from the static service container rather than the constructor, so it
            // must be set up before this class is built.
            _iotAgent = IotServiceContainer.Agent;
            _iotScanProgressHelper = iotScanProgressHelper;
            _dependentPluginObject = dependentPluginObject;
            _iotUtility = iotUtility;
        }
        #endregion

        /// <inheritdoc/>
        public bool IsCommercialProject()
        {
            return true;
        }
        /// <inheritdoc/>
        public void DeleteExpiredCommand()
        {
        }
        /// <inheritdoc/>
        /// <remarks>
        /// Processes the mdm and drvcat for driver scan for commercial responses
        /// </remarks>
        public bool ProcessTDandDrvCatforDriverScan(RemoteCommandInfo commandInfo, MessageResponse message)
        {
            try
            {
                //to call if and only if upgrade and update failed caused by reboot, if the src is from MDM or DrvCat
                if ((commandInfo.src == RemoteActionTriggerdSource.MDM) && (message.ErrorDetails != null) && (message.ErrorDetails.ErrorNumber == EDriverUpdateErrorCode.UpgradeAndUpdateFailed.ToString() || message.ErrorDetails.ErrorNumber == EDriverUpdateErrorCode.UpdateFailed.ToString()))
                {
                    //updating the response details with  details in DriverUpdateProgressResponse for  remote mdm driver scan so tht it will sent to td and send feedback
                    _iotUtility.ProcessErrorFromResponse(message, (DriverUpdateProgressResponse)message.ResponseData, commandInfo, IotCodeInformation.SystemRestartRequiredCode.Code, _ioTEventHandlers);
                    //to clear the progress data in global message collection since we are logging the ovrarching failure
                    _iotScanProgressHelper.InitializeMessageSegment(ScanProgress.InitializingScan);
                    // True tells the caller the message is fully handled; false means neither MDM
                    // failure nor DrvCat install matched.
                    return true;
                }
                else if (commandInfo.Cmd == RemoteScanCommand.DrvCatRemoteInstallation)
                {
                    //deregistering the driver install message for replacing with scan message
                    _ioTEventHandlers.DeregisterDriverScanProgressMessage();
                    // DrvCat status is moved to Installing before the scan notice is raised, and
                    // after the install progress message is deregistered.
                    _iotResponseHandler.UpdateReportedPropertyfrDrvCat(new DrvCatInfo { Status = RemoteScanStatus.Installing });
                    //remove the current state of running operation for commercial driver scan and remote scan
                    _dependentPluginObject.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.IotCommercialDriverScan, EScanSource.RemoteScan).GetAwaiter().GetResult();
                    var notificationEventInfo = new PassiveNotificationAgentEventInfo { CommandInfo = commandInfo, EventType = PassiveNotificationAgentEventType.Driver_Scan_InProgress };
                    var eventArgs = new EventManagerArgs(null) { EventName = "C19CF0D9-83BE-4CA4-954D-91F715677362", Tag = notificationEventInfo };
                    //raising scan message immediately after deregistering drivermessage to avoid erasing the scan message
                    Task.Run(() => { _iotAgent.RaiseEvent("C19CF0D9-83BE-4CA4-954D-91F715677362", this, eventArgs); });
                    //to clear the progress data in global message collection since we are logging the ovrarching failure
                    _iotScanProgressHelper.InitializeMessageSegment(ScanProgress.InitializingScan);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in ProcessTDandDrvCatforDriverScan : {ex}");
            }
            return false;
        }
        /// <inheritdoc/>
        /// <remarks>
        /// Processes the telemetry message to td
        /// </remarks>
        public bool ProcessErrorTelemerytoTd(RemoteCommandInfo commandInfo, Dictionary<string, object> details, MessageResponse message, IIotScanningData ScanningData, ITdPrerequisiteInfo TdPrerequisiteInformation, string installationStatus)
        {
            try
            {
                // If ResponseData is not a DriverUpdateProgressResponse, the cast throws. The
                // catch below logs it and the method returns false, which also happens for any
                // non-MDM source.
                var scanResponse = (DriverUpdateProgressResponse)message.ResponseData;

                //to call only if the src is from MDM or DrvCat
                if (commandInfo.src == RemoteActionTriggerdSource.MDM)
                {
                    // This must be set before IsPowerAdapterRequired runs, because
                    // SetRebootRequired reads it on the suppressed and aborted power adapter
                    // paths.
                    ScanningData.IsRebootRequired = scanResponse.DriverInstallInfo.AllDriversProgress.Any(x => x.ResultCode.EqualsAny(DriverExitCode.RebootRequired.ToString(), DriverExitCode.ProcessKilled.ToString(), DriverExitCode.RebootRequired_UpdateNotComplete.ToString()));
                    // When this returns true, the power adapter path has already reported or shown
                    // a notice, so reboot handling and the success report below are skipped.
                    if (IsPowerAdapterRequired(commandInfo, details, scanResponse, message, TdPrerequisiteInformation, ScanningData))
                    {
                        return true;
                    }
                    if (scanResponse.DriverInstallInfo.AllDriversProgress.Any(x => x.ResultCode.EqualsAny(DriverExitCode.RebootRequired.ToString(), DriverExitCode.ProcessKilled.ToString(), DriverExitCode.RebootRequired_UpdateNotComplete.ToString())))
                    {
                        Logger.Info("Final response installation status : " + installationStatus + " but one of the driver Requires Reboot");
                        HandlePostInstallationCondition(commandInfo, details, scanResponse, message, TdPrerequisiteInformation, ScanningData);
                        return true;
                    }

                    // The scheduled install event is removed from both the agent and the scheduler
                    // only on the clean path with no reboot-type result codes.
                    ResetScheduleJobForDriverInstallation();
                    SendTelemetryMessageToTd(commandInfo, details, scanResponse, message, IotCodeInformation.SuccessCode.Code, RemoteScanStatus.Success);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in ProcessErrorTelemerytoTd : {ex}");
            }
            return false;
        }

        /// <inheritdoc/>
        /// <remarks>Method to handle post driver installation condition</remarks>
        public void HandlePostInstallationCondition(RemoteCommandInfo commandInfo, Dictionary<string, object> details, DriverUpdateProgressResponse driverUpdateProgressResponse, MessageResponse message, ITdPrerequisiteInfo TdPrerequisiteInformation, IIotScanningData scanningData)
        {
            try
            {
                // Any completed install clears the AC power attempt counter, so a later install
                // starts at 0.
                _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IoTCommercialPowerAdapterAttempts, "0", encrypt: false); //Resetting consent to 0 since consent is successful
                if (HandleSystemRestartNotification(commandInfo, TdPrerequisiteInformation, scanningData))
                {
                    Logger.Info("Reboot Notification Status:System Restart Required");
                }
                // Success is reported whether or not a restart notice was shown.
                SendTelemetryMessageToTd(commandInfo, details, driverUpdateProgressResponse, message, IotCodeInformation.SuccessCode.Code, RemoteScanStatus.Success);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in HandlePostInstallationCondition : {ex}");
            }
        }
        /// <inheritdoc/>
        /// <remarks>Method to update command timeout period</remarks>
        public void UpdateCommandTimeoutPeriod()
        {
            try
            {
                Logger.Info("Executing SaveCommercialCommandExpiryPeriod method");
                dynamic Periodfromfeature = _dependentPluginObject.PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.IotCommercialCommandExpiryPeriod, ELaunchContext.DriverScan, null).ConfigureAwait(false).GetAwaiter().GetResult();
                // A feature value of null, empty, "0" or a negative number stores the default of
                // 30. A value such as "45" is stored as given. A non-numeric value makes
                // Convert.ToInt32 throw, and the catch logs it and saves nothing.
                if (string.IsNullOrEmpty(Periodfromfeature) || Convert.ToInt32(Periodfromfeature) <= 0)
                {
                    // default scenario 30 min will be saved once TD respond for driver scan request
                    // Currently driver install taking a long time but command timeout by then
                    _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IotCommercialCommandExpiryPeriod, (30).ToString(), encrypt: false).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                else
                {
                    _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IotCommercialCommandExpiryPeriod, Periodfromfeature, false).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Error occurred while saving CommercialCommandExpiryPeriod | " + ex.Message);
            }
        }

        #region privateMethod


        /// <summary>
        /// Method to check whether AC Adapter is required
        /// </summary>
        private bool IsPowerAdapterRequired(RemoteCommandInfo commandInfo, Dictionary<string, object> details, DriverUpdateProgressResponse scanResponse, MessageResponse message, ITdPrerequisiteInfo TdPrerequisiteInformation, IIotScanningData scanningData)
        {
            if (TdPrerequisiteInformation.IsPowerAdapterRequired)
            {
                Logger.Info($"RemoteAction: IsPowerAdapterRequired : True");
                //To avoid erasing of driver install message we deregister and agent will register once power adapter notification is triggered
                _ioTEventHandlers.DeregisterDriverScanProgressMessage();
                // With remote scan notices suppressed, the install is reported as
                // PostInstallConditionFailed at once, and the attempt counter is left untouched.
                if (TdPrerequisiteInformation.TdSuppressRemoteScanNotification)
                {
                    Logger.Info("SuppressRemoteScanNotification enabled");
                    SetRebootRequired(scanningData);
                    SendTelemetryMessageToTd(commandInfo, details, scanResponse, message, IotCodeInformation.SuccessCode.Code, RemoteScanStatus.PostInstallConditionFailed);
                    return true;
                }

                //To get the AC power adapter consent count from DB
                int powerAdapterRetryCount = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IoTCommercialPowerAdapterAttempts).GetAsyncResult().GetIntFromString();
                //Displays notification ACPower required thrice to the customer if the customer snooze 
                if (powerAdapterRetryCount < 2)
                {
                    //resetting  In-Progress Command Retry count to allow processing of TD Task after that continue to display notifications
                    if (_iotDataAccess.GetInProgressCommand().RetryCount >= 2)
                    {
                        _iotDataAccess.UpdateInProgressCommandRetryCount(isResetRetryCount: true);
                    }
                    //Process the notifications and get the behavior selected by user
                    var notificationBehavior = _dependentPluginObject.NotificationManager.ProcessNotificationAsync(ENotificationName.DriverInstalltionAcPowerRequired, commandInfo.Cmd.ToString()).GetAsyncResult();
                    //No notification behavior indicates failure to display notification
                    if (notificationBehavior == null)
                    {
                        Logger.Info("RemoteAction: Failed to display Ac Power required notification");
                        _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(ENotificationName.DriverInstalltionAcPowerRequired, ENotificationStatus.Failed, commandInfo.Cmd.ToString());
                        _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.UnknownErrorCode.Code);
                    }
                }
                //Telemetry to be sent for the third attempt irrespective of notification behavior (Acknowledge or Snooze)
                if (powerAdapterRetryCount >= 2)
                {
                    Logger.Info("RemoteAction: PC Adapter required notification Exceeded hence aborting installation");
                    //Resetting consent count to 0
                    _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IoTCommercialPowerAdapterAttempts, "0", encrypt: false);
                    SetRebootRequired(scanningData);
                    SendTelemetryMessageToTd(commandInfo, details, scanResponse, message, IotCodeInformation.SuccessCode.Code, RemoteScanStatus.PostInstallConditionFailed);
                    return true;
                }
                // Only reached when a notice was attempted (count 0 or 1). The counter still
                // advances when the notice failed to display.
                _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IoTCommercialPowerAdapterAttempts, (powerAdapterRetryCount + 1).ToString());
                return true;
            }
            //Resetting value to zero if power Adapter is not required
            _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IoTCommercialPowerAdapterAttempts, "0", encrypt: false);
            return false;
        }

        /// <summary>
        /// Set rebootRequired to save in AppSettings
        /// </summary>
        private void SetRebootRequired(IIotScanningData ScanningData)
        {
            if (ScanningData.IsRebootRequired)
            {
                // The flag is cleared after saving so a later call with the same scanning data
                // does not save it again.
                Logger.Info("Setting IsTdSystemRestartRequired value in power adapter scenario");
                _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsTdSystemRestartRequired, true.ToString(), encrypt: false);
                ScanningData.IsRebootRequired = false;
            }
        }
        /// <summary>
        /// Unregister scheduler event
        /// </summary>
        private void ResetScheduleJobForDriverInstallation()
        {
            // 2. Unregister from schedule exe
            _iotAgent.UnregisterForEvent("ScheduleDownloadedDriverInstallEvent");

            // 3. Unregister from schedule manager
            _dependentPluginObject.Schedular.UnRegisterAsync("ScheduleDownloadedDriverInstallEvent").ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Method to send Telemetry message to Td
        /// </summary>
        private void SendTelemetryMessageToTd(RemoteCommandInfo commandInfo, Dictionary<string, object> details, DriverUpdateProgressResponse scanResponse, MessageResponse message, string errorCode, RemoteScanStatus status)
        {
            Logger.Info(">> SendTelemetryMessageToTd");
            //Upload ClickFeed Zip to TD
            bool uploadstatus = _iotFileUploadManager.TryUploadClickFeed(commandInfo, out FusDetails fusDetails);
            Logger.Info($"File Upload status: {uploadstatus}");
            // fusDetails can be null after a failed upload, which leaves fusId null here.
            string fusId = fusDetails?.FusId;
            //Adds FileName,Count,Code and ResultCode to telemetry message
            details = _iotUtility.AddingDriverDetailsInTelemetryMessage(details, scanResponse, commandInfo);

            if (commandInfo.Cmd == RemoteScanCommand.DrvCatRemoteInstallation)
            {
                _iotResponseHandler.UpdateReportedPropertyfrDrvCat(new DrvCatInfo { Status = status });
            }
            else
            {
                // Progress is copied from the message so the reported property shows how far the
                // command got.
                _iotResponseHandler.UpdateReportedProperty(new RemoteCommandInfo { Cmd = commandInfo.Cmd, src = commandInfo.src, Status = status, Progress = message.Progress.ToString() });
            }
            //update status to success only if file upload successful in Success scenarios
            if (errorCode == IotCodeInformation.SuccessCode.Code && string.IsNullOrEmpty(fusId))
            {
                errorCode = IotCodeInformation.UploadFailedCode.Code;
            }
            _iotResponseHandler.SendMessageDeviceToCloud(new CommandResult { Cmd = commandInfo.Cmd, src = commandInfo.src, ErrorCode = errorCode, DtVersion = commandInfo.DtVersion.ToString(), FileToken = fusId, Details = details, CaseNumber = string.Empty,TimeStamp = DateTime.Now.ToUnixTimeStamp() });
            // The progress message is deregistered once the result is sent, so no further progress
            // follows the final result.
            _ioTEventHandlers.DeregisterDriverScanProgressMessage();
            // The in-progress command ends Completed for every status sent here, including
            // PostInstallConditionFailed. This starts the next queued command, so it comes last.
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
        }

        /// <summary>
        /// Method to handle system Restart notification and sending respective
        /// notification to user.
        /// </summary>
        /// <param name="commandInfo">Instance of RemoteCommandInfo.</param>
        /// <param name="TdPrerequisiteInformation">Instance of TdPrerequisiteInformation</param>
        /// <param name="ScanningData">Instance of IIotScanningData</param>
        /// <returns>True, if show reboot notification.</returns>
        private bool HandleSystemRestartNotification(RemoteCommandInfo commandInfo, ITdPrerequisiteInfo TdPrerequisiteInformation, IIotScanningData ScanningData)
        {
            if (!TdPrerequisiteInformation.TdSystemRestartRequired)
            {
                Logger.Info($"system restart check after installation: false");
                return false;
            }

            // The restart flag is persisted before the suppress check, so it is kept even when the
            // reboot notice is suppressed. Clearing IsRebootRequired afterwards stops
            // SetRebootRequired from saving it again.
            _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsTdSystemRestartRequired, true.ToString(), encrypt: false);
            ScanningData.IsRebootRequired = false;

            if (TdPrerequisiteInformation.TdSuppressRebootNotification)
            {
                //Suppress Reboot notification
                Logger.Info("Suppress Reboot Notification check : true");
                // Returns true even when suppressed, because the restart is still required; only
                // the notice is skipped.
                return true;
            }

            var notificationBehavior = _dependentPluginObject.NotificationManager.ProcessNotificationAsync(ENotificationName.DriverInstallationRebootRequired, commandInfo.Cmd.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
            //No notification behavior indicates failure to display notification
            if (notificationBehavior == null)
            {
                Logger.Info("RemoteAction: Failed to display System restart required notification");
                _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(ENotificationName.DriverInstallationRebootRequired, ENotificationStatus.Failed, commandInfo.Cmd.ToString());
            }
            // Also returns true when the notice failed to display. The caller only logs, then
            // still sends the success telemetry.
            return true;
        }

        #endregion
    }
}
