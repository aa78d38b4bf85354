/*
 * Handles a queued remote-action command by reading the in-progress command from the IoT data
 * store, rebuilding it as a RemoteCommandInfo and dispatching on Cmd and src: bulk collection
 * uploads, DirectToClient and Sprinklr actions that go through a user notification, and
 * PuppyToClient commands that start a passive Td scan. Progress and results go back through
 * IIotResponseHandler as status messages, reported properties, device-to-cloud telemetry or error
 * codes, while IIotDataAccess records which commands have been handled. Two one-shot thread-pool
 * timers drive the follow-up: a notification expiry timer that reports an unclicked notification
 * or, for Sprinklr, schedules a reminder, and a reminder timer that re-queues the stored command.
 * The timer handles and the pending reminder command are instance fields shared between Invoke and
 * those callbacks, so a Cancel message or a newer Sprinklr command clears them.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.DomainModel.Notification;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    /// <summary>
    /// The RemoteAction API.
    /// </summary>
    public class RemoteActionApi : BaseHandler
    {
        #region Private Members

        /// <summary>
        /// Gives access to the policy manager, central data store, notification manager and UI
        /// plugin, all of which the notification and settings checks below call synchronously
        /// through GetAsyncResult or GetAwaiter().GetResult().
        /// </summary>
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotResponseHandler _iotResponseHandler;
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotUtility _iotUtility;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RemoteActionApi));
        /// <summary>
        /// Handle of the one-shot timer started after a notification is shown; kept so a Cancel
        /// message can unregister it before NotificationExpiredEvent fires.
        /// </summary>
        private RegisteredWaitHandle notificationTimerHandle;
        /// <summary>
        /// Handle of the one-shot Sprinklr reminder timer, unregistered when a newer Sprinklr
        /// command replaces the pending reminder.
        /// </summary>
        private RegisteredWaitHandle sprinklrCmdReminderHandle;
        /// <summary>
        /// Snapshot of the in-progress command taken when a Sprinklr notification expires; read by
        /// ReminderEventForSprinklr on a thread-pool thread and cleared when the reminder completes
        /// or is superseded.
        /// </summary>
        private InProgressCommand sprinklrReminderCmd;
        private readonly IIotFileUploadManager _iotFileUploadManager;
        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of <see cref="RemoteActionApi"/> class.
        /// </summary>
        /// <param name="dependentPluginObject"></param>
        /// <param name="iotResponseHandler"></param>
        /// <param name="iotDataAccess"></param>
        /// <param name="messageRouterManager"></param>
        /// <param name="iotUtility"></param>
        /// <param name="iotFileUploadManager"></param>
        public RemoteActionApi(IDependentPluginObject dependentPluginObject, IIotResponseHandler iotResponseHandler, IIotDataAccess iotDataAccess, IMessageRouterManager messageRouterManager, IIotUtility iotUtility, IIotFileUploadManager iotFileUploadManager) : base(messageRouterManager)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotResponseHandler = iotResponseHandler;
            _iotDataAccess = iotDataAccess;
            _iotUtility = iotUtility;
            _iotFileUploadManager = iotFileUploadManager;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Invokes the API.
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {
            // Declared outside the try so the catch can pass it to SendErrorResponse; if the
            // failure happens before deserialization, that call receives null.
            RemoteCommandInfo commandInfo = null;
            try
            {

                // A Cancel message is recognised by a parameter pair whose key and value are both
                // "Cancel"; KeyValuePair equality compares both parts, so any other value does not
                // match.
                if (message.Parameters != null && ((List<KeyValuePair<string, object>>)message.Parameters).Contains(new KeyValuePair<string, object>("Cancel", "Cancel")))
                {
                    // Stops the pending notification expiry callback first, so the timeout path
                    // cannot report on a command the user has already answered.
                    CancelNotificationExpiryEvent();
                    // List.Find returns a default pair with a null Value when no "DtVersion" key
                    // exists, so this check skips the state update rather than throwing.
                    if (((List<KeyValuePair<string, object>>)message.Parameters).Find(x => x.Key == "DtVersion").Value != null)
                    {
                        // Records a state whose unique field is the userId_channel value plus
                        // "Denied"; ProcessDtcAndSprinklrRemoteAction builds the same key from
                        // userId and channel and uses this record to block that user for six
                        // hours.
                        _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, Convert.ToInt64(((List<KeyValuePair<string, object>>)message.Parameters).Find(x => x.Key == "DtVersion").Value), ((List<KeyValuePair<string, object>>)message.Parameters).Find(x => x.Key == "userId_channel").Value.ToString() + "Denied");
                    }
                    return;
                }
                // Invoke carries no command payload of its own for the normal path; the command to
                // act on always comes from the stored in-progress record, and nothing happens when
                // none exists.
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (inProgressCommand == null)
                {
                    return;
                }
                commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                // An unknown or null status string falls back to the enum's default value instead
                // of failing the deserialized command.
                commandInfo.Status = (Enum.TryParse<RemoteScanStatus>(inProgressCommand.Status, out RemoteScanStatus result) ? result : default(RemoteScanStatus));
                // DtVersion comes from the stored record rather than the serialized JSON, so the
                // later duplicate and reminder checks use the version the data store assigned.
                commandInfo.DtVersion = inProgressCommand.DtVersion;
                Logger.Info("Processing RemoteAction Cmd: " + JsonSerializer.Serialize(commandInfo));
                HandleRemoteAction(commandInfo);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while processing request." + ex.Message);
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ErrorInProcessingRemoteAction.Code);
            }
        }

        private void HandleRemoteAction(RemoteCommandInfo commandInfo)
        {
            // Bulk collection is checked before the source, so such a command is processed as an
            // upload whatever its src is.
            if (commandInfo.Cmd == RemoteScanCommand.BulkCollection)
            {
                ProcessUploadCollection(commandInfo);
                return;
            }
            switch (commandInfo.src)
            {
                case RemoteActionTriggerdSource.Sprinklr:
                case RemoteActionTriggerdSource.DirectToClient:
                    ProcessDtcAndSprinklrRemoteAction(commandInfo);
                    break;
                case RemoteActionTriggerdSource.PuppyToClient:
                    InitiatePassiveTdScan(commandInfo);
                    break;
                // Any other source is ignored without a response to the cloud.
                default:
                    break;
            }
        }
        #endregion
        private void ProcessUploadCollection(RemoteCommandInfo commandInfo)
        {
            try
            {
                if (commandInfo.Cmd == RemoteScanCommand.BulkCollection)
                {
                    // Makes repeated delivery of the same msgId and DtVersion a no-op; the state
                    // is recorded immediately afterwards, before the upload, so a second delivery
                    // during a long upload is also skipped.
                    if (_iotDataAccess.IsRemoteActionAlreadyProcessed(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.msgId))
                        return;
                    _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.msgId);

                    Logger.Info("Sending ack for RemoteAction upload colletion through reported properties");
                    // Acknowledges the request as Pending with no progress before the upload
                    // starts, so the cloud sees the command was picked up even if the upload takes
                    // long.
                    _iotResponseHandler.UpdateReportedProperty(new RemoteCommandInfo()
                    {
                        Cmd = commandInfo.Cmd,
                        src = commandInfo.src,
                        Status = RemoteScanStatus.Pending,
                        Progress = null
                    });
                    _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Pending);
                    // The outcome is judged only from the out FusDetails; a null result or any
                    // status other than UPLOAD_SUCCESS takes the failure branch.
                    _iotFileUploadManager.TryUploadCollections(commandInfo, out FusDetails fileUploadResult);
                    if (fileUploadResult != null && fileUploadResult.UploadStatus == EUploadStatus.UPLOAD_SUCCESS)
                    {
                        // Success is reported with status Complete and progress "100", while the
                        // stored in-progress record is set to Completed.
                        SendTelemetryMessageToDTCForFileUpload(fileUploadResult, commandInfo,
                            RemoteScanStatus.Complete, "100");
                        Logger.Info("Successfully processed RemoteAction upload colletion");
                        _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
                    }
                    else
                    {
                        Logger.Error("RemoteAction for file upload colletion failed.");
                        // Failure is reported as Invalid with no progress, which makes
                        // SendTelemetryMessageToDTCForFileUpload fill in an error number even when
                        // no FusDetails came back.
                        SendTelemetryMessageToDTCForFileUpload(fileUploadResult, commandInfo, RemoteScanStatus.Invalid);
                        _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions from the upload or from the reporting helper, such as a non-numeric
                // error number, end here and produce one generic remote-action error response.
                Logger.Error("Error occured while processing RemoteAction upload colletion. " + ex.Message);
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ErrorInProcessingRemoteAction.Code);
            }
        }
        /// <summary>
        /// Sends the final result of a collection upload twice, once as a reported property and
        /// once as device-to-cloud telemetry, after normalising the error number for failures.
        /// </summary>
        private void SendTelemetryMessageToDTCForFileUpload(FusDetails fileUploadResult, RemoteCommandInfo commandInfo,
           RemoteScanStatus remoteCommandStatus, string cmdProgress=null)
        {
            // Only a Complete result carries a file token; for Invalid the token stays empty.
            string fileToken = string.Empty;
            if (remoteCommandStatus == RemoteScanStatus.Complete)
            {
                // With Complete and no FusDetails the method returns before sending either
                // message, so the cloud gets no final result in that case.
                if (fileUploadResult == null)
                {
                    Logger.Info("Colletion upload is successful but not received FusDetails.");
                    return;
                }
                fileToken = fileUploadResult?.FusId;
            }
            else if (remoteCommandStatus == RemoteScanStatus.Invalid)
            {
                // A failure without details is turned into a FusDetails carrying the generic
                // UploadCollectionsFailure code so the telemetry still has an ErrorCode.
                if (fileUploadResult == null)
                {
                    Logger.Info("Colletion upload is failed also received null FusDetails.");
                    fileUploadResult = new FusDetails();
                    fileUploadResult.ErrorNumber = IotCodeInformation.UploadCollectionsFailure.Code;
                    fileUploadResult.FusId = string.Empty;
                }
                else if (fileUploadResult != null)
                {
                    Logger.Info("Colletion upload is failed and received FusDetails with error number.");
                    // Keeps the numeric code only for UIBusy and UploadLimitExceeded and maps
                    // every other number to UploadCollectionsFailure; a non-numeric ErrorNumber
                    // makes Convert.ToInt32 throw, which the caller's catch handles.
                    switch (Convert.ToInt32(fileUploadResult.ErrorNumber))
                    {
                        case (int)EFileUploadError.UIBusy:
                            fileUploadResult.ErrorNumber = Convert.ToInt32(EFileUploadError.UIBusy).ToString();
                            break;
                        case (int)EFileUploadError.UploadLimitExceeded:
                            fileUploadResult.ErrorNumber = Convert.ToInt32(EFileUploadError.UploadLimitExceeded).ToString();
                            break;
                        default:
                            fileUploadResult.ErrorNumber = IotCodeInformation.UploadCollectionsFailure.Code;
                            break;
                    }
                }
            }
            Logger.Info("Sending final response for RemoteAction upload colletion through reported properties");
            // The reported property carries just Cmd, src, status and progress; the error details
            // go only in the telemetry message below.
            _iotResponseHandler.UpdateReportedProperty(new RemoteCommandInfo()
            {
                Cmd = commandInfo.Cmd,
                src = commandInfo.src,
                Status = remoteCommandStatus,
                Progress = cmdProgress
            });
            Logger.Info("Sending final response for RemoteAction upload colletion through Telemetry");
            // ErrorCode stays null on success when FusDetails has no error number; DtVersion is
            // sent as a string built from the nullable value.
            _iotResponseHandler.SendMessageDeviceToCloud(new CommandResult()
            {
                Cmd = commandInfo.Cmd,
                src = commandInfo.src,
                ErrorCode = fileUploadResult?.ErrorNumber,
                DtVersion = commandInfo.DtVersion.ToString(),
                FileToken = fileToken,
                Details = null,
                CaseNumber = string.Empty,
                TimeStamp = DateTime.Now.ToUnixTimeStamp()
            });
        }
        /// <summary>
        /// Runs the checks that come before a remote-action notification for DirectToClient and
        /// Sprinklr commands, then pushes the notification when the prerequisite result is
        /// Preference.
        /// </summary>
        private void ProcessDtcAndSprinklrRemoteAction(RemoteCommandInfo commandInfo)
        {
            if (commandInfo.src == RemoteActionTriggerdSource.Sprinklr)
            {
                //check if remote actions for sprinklr user is blocked from VA
                string sprinklrUserId = commandInfo.userId + commandInfo.channel.ToString() + "Denied";
                IotCommandState blockedUserState = _iotDataAccess.GetIotCommandState(sprinklrUserId, EIoTCommand.RemoteAction);
                if (blockedUserState != null && blockedUserState.UniqueField == sprinklrUserId)
                {
                    // The block lasts six hours from when the denial was recorded: a denial
                    // created at 10:00 blocks commands until 16:00, after which the command
                    // proceeds.
                    if (blockedUserState.CreatedDate.ConvertToSystemDateTimeFromUnixTimeStamp().AddHours(6) > DateTime.Now)
                    {
                        Logger.Info("Remote Actions from VA is blocked for this user for now");
                        _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
                        return;
                    }
                }
                // A newer Sprinklr command supersedes a pending reminder: its command state is
                // deleted and its timer stopped; if either DtVersion is null the lifted comparison
                // is false and the reminder is kept.
                if (sprinklrReminderCmd != null && sprinklrReminderCmd.DtVersion < commandInfo.DtVersion)
                {
                    _iotDataAccess.DeleteCommandState(EIoTCommand.RemoteAction, JsonSerializer.Deserialize<RemoteCommandInfo>(sprinklrReminderCmd.Command).msgId, sprinklrReminderCmd.DtVersion);
                    sprinklrReminderCmd = null;
                    CancelReminderEventForSprinklr();
                }
            }
            // Returns false after it has already sent its own error response, so no further
            // response is needed here.
            if (!CheckSecurityScanDoneorNotIfRemovePuptriggered(commandInfo))
                return;

            Logger.Info("Processing RemoteAction Cmd: " + JsonSerializer.Serialize(commandInfo));
            // A reminder re-run of a command already announced as Pending does not send a second
            // Pending status.
            if (!IsSprinklrReminderCommand(commandInfo))
            {
                _iotResponseHandler.SendStatusMessage(commandInfo.Cmd, RemoteScanStatus.Pending, null, commandInfo);
            }

            // Only the Preference result goes on to the notification; Admin and UIBusy send
            // specific error codes, while Internet and any other result stop without a response.
            switch (_iotUtility.PrerequisiteToPushRemoteActionNotification(commandInfo))
            {
                case EPrerequisiteType.Admin:
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.NonAdminCode.Code);
                    return;
                case EPrerequisiteType.UIBusy:
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.UIBusyCode.Code);
                    return;
                case EPrerequisiteType.Preference:

                    break;
                case EPrerequisiteType.Internet:
                default:
                    return;
            }
            PushNotificationForRemoteAction(commandInfo);
        }

        /// <summary>
        /// Chooses the notification for the command source, shows it through the notification
        /// manager and, once it is visible, starts the expiry timer whose callback reports an
        /// unclicked notification.
        /// </summary>
        private void PushNotificationForRemoteAction(RemoteCommandInfo commandInfo)
        {
            try
            {
                // DirectToClient keeps this default name and the empty profile; only Sprinklr
                // commands change them below.
                ENotificationName notificationName = ENotificationName.RemoteActionFromDTC;
                string profile = "";
                if (commandInfo.src == RemoteActionTriggerdSource.Sprinklr)
                {
                    // The stored expiry timestamp sets a two-hour window: with a notification
                    // stamped 09:00, a new Sprinklr command at 10:30 falls inside it (11:00 >
                    // 10:30) and is routed internally instead of showing a new notification.
                    DateTime timestamp = GetNotificationTimeStamp();
                    if (IsSprinklrReminderCommand(commandInfo))
                    {
                        notificationName = ENotificationName.RemoteActionReminderFromSprinklr;
                    }
                    else if (timestamp.AddHours(2) <= DateTime.Now)
                    {
                        notificationName = ENotificationName.RemoteActionFromSprinklr;
                        Dictionary<int, string> userChannels = (Dictionary<int, string>)_dependentPluginObject.PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.SprinklrChannels, ELaunchContext.Service, null).GetAsyncResult<dynamic>();
                        // The profile text is the channel name from the SprinklrChannels feature
                        // setting, or "Unknown" when the channel is not in that map, followed by "
                        // Profile " and dispName.
                        profile = (userChannels.TryGetValue(commandInfo.channel, out string channelName) ? channelName.ToString() : "Unknown") + " Profile " + commandInfo.dispName;
                    }
                    else
                    {
                        // Inside the window an internal message is sent with the stored RequestID
                        // and the ScanTimerClick scan source, and the method returns without a
                        // notification or expiry timer.
                        string requestID = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.RequestID).ConfigureAwait(false).GetAwaiter().GetResult();
                        var messageResponse = new MessageResponse();
                        messageResponse.RequestDetails = new List<RequestDetails>() {
                        new RequestDetails()
                        {
                            RequestId = requestID,
                            ScanSource = EScanSource.ScanTimerClick
                        }
                    };
                        MessageRouter.SendMessageToInternalClient(messageResponse);
                        return;
                    }
                }
                if (commandInfo.src == RemoteActionTriggerdSource.DirectToClient)
                {
                    // Only DirectToClient commands check the Windows notification setting; when it
                    // is off the UI flow is started directly, with no notification and no expiry
                    // timer.
                    if (!_dependentPluginObject.NotificationManager.IsWindowsNotificationSettingEnabledAsync().GetAsyncResult<bool>())
                    {
                        Logger.Info("Notification are disabled in Windows settings, Starting RemoteAction flow without notification");
                        InitiateRemoteActionWithoutNotification(commandInfo);
                        return;
                    }
                }
                NotificationBehavior notificationBehavior = _dependentPluginObject.NotificationManager.ProcessNotificationAsync(notificationName, profile).GetAsyncResult<NotificationBehavior>();
                // A null behaviour means the notification manager could not process the request;
                // the notification is marked failed and a generic error is sent.
                if (notificationBehavior == null)
                {
                    _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(notificationName, ENotificationStatus.Failed, "");
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.UnknownErrorCode.Code);
                    return;
                }
                if (!notificationBehavior.IsShownToUser)
                {
                    Logger.Info($"Notification not shown to user, NotificationState -{notificationBehavior.NotificationState}");
                    // Translates why the notification stayed hidden, such as quiet mode or
                    // presentation mode, into the matching error code for the cloud.
                    string errCode = GetErrorCodeBasedOnNotificationState(notificationBehavior);
                    _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(notificationName, ENotificationStatus.Failed, "").GetAsyncResult<bool>();
                    _iotResponseHandler.SendErrorResponse(commandInfo, errCode);
                    return;
                }
                // The AutoResetEvent is never signalled, so the callback runs once with timedOut
                // true after NotificationTimeOutInMilliSeconds; the handle is stored so
                // CancelNotificationExpiryEvent can stop it first.
                notificationTimerHandle = ThreadPool.RegisterWaitForSingleObject(new AutoResetEvent(false), NotificationExpiredEvent, null, IotConstants.NotificationTimeOutInMilliSeconds, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while pushing notification for Remote action " + ex.Message);
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ErrorInPushNotification.Code);
            }
        }

        /// <summary>
        /// Reads the stored notification expiry Unix timestamp; an empty setting yields
        /// DateTime.MinValue, which always places the two-hour check in
        /// PushNotificationForRemoteAction outside the window.
        /// </summary>
        private DateTime GetNotificationTimeStamp()
        {
            string notificationTimestamp = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.NotificationExpiryTimeStamp).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!string.IsNullOrEmpty(notificationTimestamp))
            {
                // A non-numeric setting makes Convert.ToInt64 throw, which the catch in
                // PushNotificationForRemoteAction turns into a push-notification error response.
                return Convert.ToInt64(notificationTimestamp).ConvertToSystemDateTimeFromUnixTimeStamp();
            }
            return DateTime.MinValue;
        }

        private void InitiateRemoteActionWithoutNotification(RemoteCommandInfo commandInfo)
        {
            // A false result from the UI plugin is reported as an unknown error; a true result
            // sends nothing here.
            if (!_dependentPluginObject.UIPlugin.InitiateIotRemoteActionFlowAsync().GetAsyncResult<bool>())
            {
                Logger.Error("Error occurred while initiating RemoteAction flow without Notiication");
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.UnknownErrorCode.Code);
            }
        }
        /// <summary>
        /// Maps the notification manager's state value onto a cloud error code; any state without a
        /// case, including ones unknown to CustomNotificationState, keeps UnknownErrorCode.
        /// </summary>
        private static string GetErrorCodeBasedOnNotificationState(NotificationBehavior notificationBehavior)
        {
            string errCode = IotCodeInformation.UnknownErrorCode.Code;
            switch ((CustomNotificationState)notificationBehavior.NotificationState)
            {
                case CustomNotificationState.USER_NOT_PRESENT:
                    errCode = IotCodeInformation.NotificationNotShownAsUserNotPresentCode.Code;
                    break;
                case CustomNotificationState.UI_BUSY:
                    errCode = IotCodeInformation.UIBusyCode.Code;
                    break;
                case CustomNotificationState.SYSTEM_RUNNING_DIRECT3D_FULL_SCREEN:
                    errCode = IotCodeInformation.NotificationNotShownSystemRunningDirect3dFullScreenCode.Code;
                    break;
                case CustomNotificationState.SYSTEM_IN_PRESENTATION_MODE:
                    errCode = IotCodeInformation.NotificationNotShownSystemInPresentationModeCode.Code;
                    break;
                case CustomNotificationState.QUIET_MODE:
                    errCode = IotCodeInformation.NotificationNotShownSystemInQuietModeCode.Code;
                    break;
                case CustomNotificationState.SYSTEM_IDLE:
                    errCode = IotCodeInformation.NotificationNotShownSystemIdleCode.Code;
                    break;
            }
            return errCode;
        }

        private void CancelNotificationExpiryEvent()
        {
            Logger.Info("Stopping IOT Notification Timer");
            if (notificationTimerHandle != null)
            {
                // Unregister(null) stops the callback from running if it has not fired yet;
                // clearing the field makes later calls harmless.
                notificationTimerHandle.Unregister(null);
                notificationTimerHandle = null;
            }
        }
        private void CancelReminderEventForSprinklr()
        {
            if (sprinklrCmdReminderHandle != null)
            {
                // Clearing the field after unregistering lets a repeated call find nothing to
                // stop.
                sprinklrCmdReminderHandle.Unregister(null);
                sprinklrCmdReminderHandle = null;
            }
        }
        /// <summary>
        /// Thread-pool callback for the Sprinklr reminder timer. It reads sprinklrReminderCmd once,
        /// since other paths may set it to null, and catches exceptions because one escaping a
        /// thread-pool callback ends the process.
        /// </summary>
        private void ReminderEventForSprinklr(object state, bool timedout)
        {
            try
            {
                Logger.Info("Trigger reminder Notification for Sprinklr");
                InProgressCommand inProgressCommand = sprinklrReminderCmd;
                if (inProgressCommand == null)
                {
                    Logger.Error("Sprinklr Reminder Cmd is null");
                    return;
                }
                RemoteCommandInfo commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                commandInfo.Status = (Enum.TryParse<RemoteScanStatus>(inProgressCommand.Status, out RemoteScanStatus result) ? result : default(RemoteScanStatus));
                commandInfo.DtVersion = inProgressCommand.DtVersion;
                // The reminder is re-queued only while the command state still records this
                // DtVersion as last executed, as written by
                // ProcessReminderNotificationForSprinklr; if a newer command replaced that state,
                // nothing is queued.
                IotCommandState iotCommandState = _iotDataAccess.GetIotCommandState(commandInfo.msgId, EIoTCommand.RemoteAction);
                if (iotCommandState != null && iotCommandState.LastExecutedDtVersion == commandInfo.DtVersion)
                {
                    // Saving the command again and taking the next one from the data store puts
                    // the reminder back into the normal command queue, where
                    // IsSprinklrReminderCommand recognises it by its matching msgId and DtVersion.
                    _iotDataAccess.SaveCommand(inProgressCommand.Command, commandInfo.DtVersion.Value, inProgressCommand.CommandType, inProgressCommand.Priority);
                    BaseCommand command = _iotDataAccess.ProcessCommand();
                    if (command != null)
                    {
                        // ProcessCommand may return another command or none; only a non-null
                        // result is routed.
                        MessageRouter.ProcessInternalRequest(command);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in ReminderEventForSprinklr method : " + ex.Message);
            }
        }
        /// <summary>
        /// Callback of the notification expiry timer, running on a thread-pool thread; all work is
        /// inside a try so an exception is logged rather than escaping the callback.
        /// </summary>
        private void NotificationExpiredEvent(object state, bool timedOut)
        {
            try
            {
                Logger.Info($"Notification not clicked in {3} Min, sending error details to IOT");
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                // The timer may fire after the command was finished or replaced; only a complete
                // in-progress record with a DtVersion is reported. A still-Pending direct-to-client
                // or Sprinklr command gets its own response; any other gets the timeout code.
                if (inProgressCommand != null && inProgressCommand.Command != null && inProgressCommand.Status != null && inProgressCommand.DtVersion.HasValue)
                {
                    RemoteCommandInfo remoteCommandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                    remoteCommandInfo.Status = (Enum.TryParse<RemoteScanStatus>(inProgressCommand.Status, out RemoteScanStatus result) ? result : default(RemoteScanStatus));
                    remoteCommandInfo.DtVersion = inProgressCommand.DtVersion;
                    // Only Pending commands get source-specific handling; a command whose status
                    // changed, or a Pending one from another source, falls through to the generic
                    // timeout code.
                    if (remoteCommandInfo.Status == RemoteScanStatus.Pending)
                    {
                        switch (remoteCommandInfo.src)
                        {
                            case RemoteActionTriggerdSource.DirectToClient:
                                // An unclicked DirectToClient notification is marked failed and
                                // reported as NotificationNotClicked, with no reminder.
                                _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(ENotificationName.RemoteActionFromDTC, ENotificationStatus.Failed, "").GetAsyncResult<bool>();
                                _iotResponseHandler.SendErrorResponse(remoteCommandInfo, IotCodeInformation.NotificationNotClicked.Code);
                                return;
                            case RemoteActionTriggerdSource.Sprinklr:
                                ProcessReminderNotificationForSprinklr(remoteCommandInfo);
                                return;
                        }
                    }
                    _iotResponseHandler.SendErrorResponse(remoteCommandInfo, IotCodeInformation.TimeOutCode.Code);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in OnTimerElapsedEvent method : " + ex.Message);
            }
        }
        /// <summary>
        /// Handles an unclicked Sprinklr notification: the first expiry marks it failed and
        /// schedules one reminder, and the expiry of that reminder ends the command.
        /// </summary>
        private void ProcessReminderNotificationForSprinklr(RemoteCommandInfo commandInfo)
        {
            // When the data store already reports this msgId and DtVersion as processed, as after
            // the state is recorded below on an earlier expiry, the reminder also went unclicked,
            // so the command state and reminder snapshot are dropped.
            if (_iotDataAccess.IsRemoteActionAlreadyProcessed(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.msgId))
            {
                _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(ENotificationName.RemoteActionReminderFromSprinklr, ENotificationStatus.Failed, "").GetAsyncResult<bool>();
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ReminderNotificationNotClicked.Code);
                _iotDataAccess.DeleteCommandState(EIoTCommand.RemoteAction, commandInfo.msgId, commandInfo.DtVersion);
                sprinklrReminderCmd = null;
                return;
            }
            _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(ENotificationName.RemoteActionFromSprinklr, ENotificationStatus.Failed, "").GetAsyncResult<bool>();
            // Recording the command state with isNotificationShown is what lets
            // ReminderEventForSprinklr and IsSprinklrReminderCommand later find this msgId and
            // DtVersion.
            _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.msgId, isNotificationShown: true);
            // The reminder snapshot is read from the data store before the status is set to
            // Invalid below.
            sprinklrReminderCmd = _iotDataAccess.GetInProgressCommand();
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Invalid);
            // One-shot timer on an event that is never signalled, so ReminderEventForSprinklr runs
            // once after SprinklrReminderTimeInMilliSeconds unless a newer Sprinklr command
            // unregisters it.
            sprinklrCmdReminderHandle = ThreadPool.RegisterWaitForSingleObject(new AutoResetEvent(false), ReminderEventForSprinklr, null, IotConstants.SprinklrReminderTimeInMilliSeconds, true);
        }
        private void InitiatePassiveTdScan(RemoteCommandInfo commandInfo)
        {
            if ((int)commandInfo.Cmd == 999 || (int)commandInfo.Cmd == 998)//999:Remove puppy, 998:End puppy attached Td
            {
                // The cancel codes mark the record Irrelevant, stop the running command and delete
                // the stored RemoteAction command, without sending a response from here.
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Irrelevant);
                Logger.Info($"RemoteAction: Cancel command triggered by source: {commandInfo.src} and DtVersion:{commandInfo.DtVersion}");
                _iotDataAccess.StopInProgressCommand();
                _iotDataAccess.DeleteCommand(EIoTCommand.RemoteAction);
                return;
            }

            // Any other Cmd becomes an Initiate command for the PassiveTdScan handler built from
            // this command info and is routed internally.
            BaseCommand invokeCommand = IotUtility.GetPassiveTdScanInitiateCommand(nameof(EIoTCommand.PassiveTdScan), EPassiveScanRemoteCommand.Inititate.ToString(), commandInfo);
            MessageRouter.ProcessInternalRequest(invokeCommand);
        }

        /// <summary>
        /// Returns true when the command may go on; for a Security command both the IotEnabled and
        /// IsRemoteDiagActive settings must read as true, otherwise a SessionMismatch error is sent
        /// and false is returned.
        /// </summary>
        private bool CheckSecurityScanDoneorNotIfRemovePuptriggered(RemoteCommandInfo commandInfo)
        {
            if (commandInfo.src == RemoteActionTriggerdSource.PuppyToClient)
            {
                return true;//no specific checks for Puppy to client scenario
            }
            //Bug 281065 : Improper handling of Cancel and Ack trigger from the cloud while the securtiyscan is in progress
            if (commandInfo.Cmd == RemoteScanCommand.Security)
            {
                // A missing or unparseable setting counts as false because of the default passed
                // to GetBoolValueFromString.
                bool isRemoteDiagActive = ExtensionUtility.GetBoolValueFromString(_dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsRemoteDiagActive).GetAsyncResult<string>(), false);
                if (!ExtensionUtility.GetBoolValueFromString(_dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IotEnabled).GetAsyncResult<string>(), false) || !isRemoteDiagActive)
                {
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.SessionMismatchCode.Code);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// A Sprinklr command counts as a reminder when the stored command state for its msgId has
        /// the same unique field and the same last executed DtVersion; every other source always
        /// returns false.
        /// </summary>
        private bool IsSprinklrReminderCommand(RemoteCommandInfo commandInfo)
        {
            if (commandInfo.src != RemoteActionTriggerdSource.Sprinklr)
            {
                return false;
            }
            IotCommandState iotCommandState = _iotDataAccess.GetIotCommandState(commandInfo.msgId, EIoTCommand.RemoteAction);
            if (iotCommandState != null && commandInfo.msgId == iotCommandState.UniqueField && commandInfo.DtVersion == iotCommandState.LastExecutedDtVersion)
            {
                return true;
            }
            return false;
        }
    }
}
