/*
 * Handles remote system restore commands. Invoke parses the command name into
 * SystemRestoreCommandInfo, checks the arguments and hands the command to one private handler per
 * case. Each handler reports status to IoT through the response handler and moves the single
 * in-progress command kept by the data access layer to Failed or Done. When a notification cannot
 * be shown or a step throws, the retry path raises the stored retry count and registers a timed
 * scheduler job; deferral does the same with its own interval and limit. When a timed job fires, a
 * lock-guarded flag lets it raise the SystemRestoreInitiate event once before it unregisters
 * itself.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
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
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    public class SystemRestoreHandlerApi : BaseHandler
    {
        #region Private Members

        /// <summary>
        /// Used both as the scheduler job key and as the agent event name. The retry path and the
        /// run-later path register under this same key, so every registration and unregistration
        /// must use this value.
        /// </summary>
        private const string SystemRestoreEvent = "876986CF-9CF9-4630-9ABB-EF42F8BA5725";
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotUtility _iotUtility;
        private readonly IAgent _iotAgent;
        private readonly ISystemRestore _systemRestore;
        private readonly IProcessUtility _processUtility;
        private readonly IIotResponseHandler _iotResponseHandler;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(SystemRestoreHandlerApi));
        /// <summary>
        /// Static, so the lock is shared by every instance of this handler. It guards only the
        /// scheduled flag below.
        /// </summary>
        private static object _syncObj = new object();
        /// <summary>
        /// True from the moment a timed job is registered until its callback runs or a failure path
        /// clears it. Both event callbacks ignore a firing while this is false.
        /// </summary>
        private bool _isSystemRestoreScheduled = false;
        #endregion Private Members

        #region Private Properties

        /// <summary>
        /// Null until InitiateSystemRestore resolves it from the service container, and reused
        /// after that. PushSystemRestoreNotification reads it too, so on the Disallow or Execute
        /// paths it is still null if Initiate has not run on this instance.
        /// </summary>
        private ITdPrerequisiteInfo TdPrerequisiteInformation { get; set; }

        /// <summary>
        /// Read and written both from command handling and from scheduler event callbacks, so every
        /// access takes the shared lock.
        /// </summary>
        private bool IsSystemRestoreScheduled
        {
            get
            {
                lock(_syncObj)
                {
                    return _isSystemRestoreScheduled;
                }
            }
            set
            {
                lock (_syncObj)
                {
                    _isSystemRestoreScheduled = value;
                }
            }
        }

        #endregion Private Properties

        #region Constructor

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="iotDataAccess">IIotDataAccess instance</param>
        /// <param name="dependentPluginObject">IDependentPluginObject instance</param>
        /// <param name="iotUtility">IIotUtility instance</param>
        /// <param name="messageRouterManager">IMessageRouterManager instance</param>
        public SystemRestoreHandlerApi(IIotDataAccess iotDataAccess, IDependentPluginObject dependentPluginObject, IIotUtility iotUtility, IMessageRouterManager messageRouterManager, ISystemRestore systemRestore, IProcessUtility processUtility, IIotResponseHandler iotResponseHandler) : base(messageRouterManager)
        {
            this._iotDataAccess = iotDataAccess;
            this._dependentPluginObject = dependentPluginObject;
            this._iotUtility = iotUtility;
            this._systemRestore = systemRestore;
            this._processUtility = processUtility;
            // Taken from the static service container instead of the constructor parameters. It is
            // used only to register, unregister and raise events.
            this._iotAgent = IotServiceContainer.Agent;
            this._iotResponseHandler = iotResponseHandler;
        }

        #endregion Constructor

        #region Public Methods and Event Callbacks

        /// <summary>
        /// Invoke Method. This method will be called when agent will gets a System Restore
        /// API request from IoT hub.
        /// </summary>
        /// <param name="message">BaseCommand instance</param>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                // All three checks must pass: a non-empty name, a successful parse into the enum,
                // and arguments of the restore type. Any failure is reported with the same status
                // as a null command. A parsed value that matches no case below falls through the
                // switch, and nothing is sent.
                if (!string.IsNullOrEmpty(message.Command) &&
                    Enum.TryParse(message.Command, out SystemRestoreCommandInfo commandInfo) &&
                    message.Arguments is SystemRestoreArguments systemRestoreArguments)
                {
                    SystemRestoreCommand systemRestoreCommand = systemRestoreArguments.SystemRestoreCommand;

                    // A valid name with empty arguments is rejected here. SendErrorResponse also
                    // marks the in-progress command Failed, so that command ends.
                    if (systemRestoreCommand == null)
                    {
                        Logger.Error("Invalid System Restore command. Command will not be processed.");
                        SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.NotificationNotShownDsomNotValid));
                        return;
                    }

                    Logger.Info($"Request came for commandInfo : {commandInfo}");
                    // Defer and Cancel need no command data. The two restart cases differ only in
                    // whether a reboot is actually triggered.
                    switch (commandInfo)
                    {
                        case SystemRestoreCommandInfo.InitiateSystemRestore:
                            {
                                InitiateSystemRestore(systemRestoreCommand);
                                break;
                            }

                        case SystemRestoreCommandInfo.DisallowSystemRestore:
                            {
                                DisallowSystemRestore(systemRestoreCommand);
                                break;
                            }

                        case SystemRestoreCommandInfo.ExecuteSystemRestore:
                            {
                                ExecuteSystemRestore(systemRestoreCommand);
                                break;
                            }

                        case SystemRestoreCommandInfo.DeferSystemRestore:
                            {
                                DeferSystemRestore();
                                break;
                            }

                        case SystemRestoreCommandInfo.CancelSystemRestore:
                            {
                                CancelSystemRestore();
                                break;
                            }

                        case SystemRestoreCommandInfo.RestartNowSystemRestore:
                            {
                                RestartSystem(true);
                                break;
                            }

                        case SystemRestoreCommandInfo.RestartLaterSystemRestore:
                            {
                                RestartSystem(false);
                                break;
                            }
                    }
                }
                else
                {
                    Logger.Info("Received invalid system restore command: " + message.Command);
                    SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.NotificationNotShownDsomNotValid));
                }
            }
            catch (Exception ex)
            {
                // RestartSystem and DisallowSystemRestore have no catch of their own, so their
                // exceptions arrive here and enter the retry path with the unknown error code.
                Logger.Error("Error occurred while invoking System Restore API call - " + ex.Message);
                HandleRetrySystemRestoreNotification(IotCodeInformation.UnknownErrorCode.Code);
            }
        }
        #endregion Public Methods and Event Callbacks

        #region Private Methods

        /// <summary>
        /// Method to process InitiateSystemRestore command
        /// </summary>
        /// <param name="systemRestoreCommand">SystemRestoreCommand instance</param>
        private void InitiateSystemRestore(SystemRestoreCommand systemRestoreCommand)
        {
            try
            {
                // InProgress is reported first, using the command's own source instead of IOT_HUB.
                // If a prerequisite then fails, HandleErrorCode sends a second status that
                // replaces it.
                var systemRestoreStatus = GenerateSystemRestoreReported(systemRestoreCommand.Source, (int)SystemRestoreStatus.InProgress);
                _iotResponseHandler.SendSystemRestoreStatusToIOT(systemRestoreStatus);
                if (this.TdPrerequisiteInformation == null)
                {
                    // Resolved once per instance and kept. The 'as' cast gives null if the
                    // container returns nothing of this type.
                    this.TdPrerequisiteInformation = IotServiceContainer.ServiceProvider.GetService(typeof(ITdPrerequisiteInfo)) as ITdPrerequisiteInfo;
                }

                // The returned value decides whether the notification is pushed or an error code
                // is reported.
                EPrerequisiteType result = _iotUtility.PrerequisiteToPushRemoteActionNotificationForTd(this.TdPrerequisiteInformation);
                Logger.Info($"EPrerequisiteType value before invoking system restore command {result}");
                IotCode errorCode = IotCodeInformation.SuccessCode;

                // Five failure values map to an IotCode. Count and
                // SuspendNotificationsPowerManagerPolicyEnabled push the notification and leave
                // SuccessCode. NotProcessed, SecondaryPrerequisitesFailed and any other value also
                // leave SuccessCode without pushing, so only the InProgress status goes out. For
                // example, UIBusy sets UIBusyCode, and HandleErrorCode then reports that code and
                // marks the command Failed.
                switch (result)
                {
                    case EPrerequisiteType.ConnectionSpeedNotSufficient:
                        errorCode = IotCodeInformation.TimeOutCode;
                        break;
                    case EPrerequisiteType.AssetNotRegistered:
                        errorCode = IotCodeInformation.AssetDeRegisteredCode;
                        break;
                    case EPrerequisiteType.UIBusy:
                        errorCode = IotCodeInformation.UIBusyCode;
                        break;
                    case EPrerequisiteType.ProductNotValidForTd:
                        errorCode = IotCodeInformation.FeatureNotEnabledCode;
                        break;
                    case EPrerequisiteType.NotificationNotShownSystemNotificationTurnedOff:
                        errorCode = IotCodeInformation.SystemNotificationsDisabled;
                        break;
                    case EPrerequisiteType.Count:
                    case EPrerequisiteType.SuspendNotificationsPowerManagerPolicyEnabled:
                        {
                            // The name depends on how many retries the in-progress command has
                            // already used.
                            var notificationName = GetNotificationName();
                            PushSystemRestoreNotification(systemRestoreCommand, notificationName);
                            break;
                        }
                    case EPrerequisiteType.NotProcessed:
                        break;
                    case EPrerequisiteType.SecondaryPrerequisitesFailed:
                        break;
                    default: break;
                }

                // Runs after every switch case. On SuccessCode it returns at once, so the push
                // branch is not followed by an error report.
                HandleErrorCode(errorCode, systemRestoreCommand);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while processing InitiateSystemRestore:" + ex.Message);
                HandleRetrySystemRestoreNotification(IotCodeInformation.UnknownErrorCode.Code);
            }
        }

        /// <summary>
        /// Method to process DisallowSystemRestore command
        /// </summary>
        /// <param name="systemRestoreCommand">SystemRestoreCommand instance</param>
        private void DisallowSystemRestore(SystemRestoreCommand systemRestoreCommand)
        {
            // A thin wrapper around the push. PushSystemRestoreNotification catches its own
            // exceptions and sends them into the retry path.
            PushSystemRestoreNotification(systemRestoreCommand, ENotificationName.SystemRestoreUserDeclinedDefer);
        }
        
        /// <summary>
        /// Method to process ExecuteSystemRestore command
        /// </summary>
        /// <param name="systemRestoreCommand">SystemRestoreCommand instance</param>
        private void ExecuteSystemRestore(SystemRestoreCommand systemRestoreCommand)
        {
            try
            {
                // The shown-to-user status is sent before the restore point is checked, so a
                // failure below follows it with a second status.
                var systemRestoreStatus = GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.SystemRestoreNotificationShownToUser);
                _iotResponseHandler.SendSystemRestoreStatusToIOT(systemRestoreStatus);

                // Check if the restore point exists or not
                if (!_systemRestore.IsValidRestorePoint("Torritix Client Management Service", systemRestoreCommand.Sequence))
                {
                    // The restore point is looked up by a fixed service description plus the
                    // sequence. A missing point gets its own status, distinct from a failed
                    // restore.
                    Logger.Error($"System restore did not happen for " +
                        $"restore point with sequence Id: {systemRestoreCommand.Sequence} as the sequenceId does not exist on the system.");
                    SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.TargetRestorePointNotAvailable));
                    return;
                }
                // Only a return of -1 counts as failure. Any other value goes on to record the
                // restore and push the reboot notification.
                if (_systemRestore.RestoreSystem(systemRestoreCommand.Sequence) == -1)
                {
                    Logger.Error($"System restore did not happen for " +
                        $"restore point with sequence Id: {systemRestoreCommand.Sequence}");
                    SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.NotPerformedAsValidRestorePointNotFound));
                    return;
                }

                Logger.Info($"Updating RestorePointDetails table for restore id {systemRestoreCommand.Sequence}");

                // Blocks until the central store records the restore point, so this happens before
                // the reboot notification goes out.
                _dependentPluginObject.CentralDataStore.UpdateDriverRestorePointAsync(systemRestoreCommand.Sequence).GetAsyncResult();
                PushSystemRestoreNotification(systemRestoreCommand, ENotificationName.SystemRestoreStartedAndRebootRequired);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while processing ExecuteSystemRestore:" + ex.Message);
                HandleRetrySystemRestoreNotification(IotCodeInformation.UnknownErrorCode.Code);
            }
        }
        /// <summary>
        /// Method to process DeferSystemRestore command
        /// </summary>
        private void DeferSystemRestore()
        {
            try
            {
                // If no command is in progress, the RetryCount access below throws, and the catch
                // takes the retry path instead.
                var dataStoreInProgressCommand = _iotDataAccess.GetInProgressCommand();
                Logger.Info("Attempting to run system restore command later");
                // Deferrals share RetryCount with notification retries but are capped by
                // RunLaterAllowCount. With a limit of 2, counts 0 and 1 schedule a run-later job
                // and count 2 cancels.
                if (dataStoreInProgressCommand.RetryCount < ConfigurePollingInterval.RunLaterAllowCount)
                {
                    Logger.Info($"Scheduling RunLater job for System Restore| Deferral Count : {dataStoreInProgressCommand.RetryCount + 1} | Total Deferrals Allowed : {ConfigurePollingInterval.RunLaterAllowCount}");
                    // The count is raised before rescheduling, so the next deferral or retry sees
                    // the new value.
                    _iotDataAccess.UpdateInProgressCommandRetryCount();
                    // Removes the stored state for this command version, so the next push writes a
                    // fresh state through UpdateIotCommandState.
                    _iotDataAccess.DeleteCommandState(dataStoreInProgressCommand.CommandType, IotReportingSources.SYSTEM_RESTORE, dataStoreInProgressCommand.DtVersion);
                    RegisterRunLaterSchedulerForSystemRestore();
                }
                else
                {
                    Logger.Info("Deferral count limit exceeded. Hence aborting the command.");
                    // Once deferrals are used up, the command is cancelled. That reports the
                    // not-approved code and marks the command Failed.
                    CancelSystemRestore();
                }
            }
            catch (Exception ex)
            {
                // Clears the flag so any timer event already registered is ignored after this
                // failure.
                IsSystemRestoreScheduled = false;
                Logger.Error("Error occurred while processing DeferSystemRestore:" + ex.Message);
                HandleRetrySystemRestoreNotification(IotCodeInformation.UnknownErrorCode.Code);
            }
        }

        /// <summary>
        /// Method to process CancelSystemRestore command
        /// </summary>
        private void CancelSystemRestore()
        {
            try
            {
                Logger.Info("Canceling system restore command.");
                // The not-approved status is sent even when no command is in progress. The Failed
                // mark below is applied only when one exists.
                var systemRestoreStatus = GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (IotCodeInformation.NotApprovedCode.Code).ConvertToInt());
                _iotResponseHandler.SendSystemRestoreStatusToIOT(systemRestoreStatus);

                if (_iotDataAccess.GetInProgressCommand() == null)
                {
                    Logger.Info("CancelSystemRestore : No system restore command in progress.");
                    return;
                }

                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
            }
            catch (Exception ex)
            {
                IsSystemRestoreScheduled = false;
                Logger.Error("Error occurred while processing CancelSystemRestore:" + ex.Message);
                HandleRetrySystemRestoreNotification(IotCodeInformation.UnknownErrorCode.Code);
            }
        }

        /// <summary>
        /// Handles restarting the system
        /// </summary>
        /// <param name="isRestartNow">bool flag to indicate if restart now scenario</param>
        private void RestartSystem(bool isRestartNow)
        {
            // Reports that a reboot is scheduled, saves the setting, marks the command Done, and
            // then reboots only for RestartNow. There is no catch, so exceptions go to Invoke's
            // catch.
            var systemRestoreStatus = GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.SystemRebootScheduled);
            _iotResponseHandler.SendSystemRestoreStatusToIOT(systemRestoreStatus);

            // Saved and awaited before the command is marked Done and before any reboot call, so
            // the value is stored before the machine restarts.
            _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.Onetimeinvokeoobe, "true", false).GetAsyncResult();
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Done);

            if (isRestartNow == true)
            {
                Logger.Info("Restarting the system in 3 seconds");
                // The delay is passed as a string, matching the three seconds named in the log
                // line.
                _processUtility.RestartSystem("3");
            }
        }

        /// <summary>
        /// Handles the outcome of the System Restore Registration Command
        /// </summary>
        /// <param name="errorCode">IotCode message</param>
        private void HandleErrorCode(IotCode errorCode, SystemRestoreCommand systemRestoreCommand)
        {
            Logger.Info($"HandleErrorCode for " + JsonSerializer.Serialize(errorCode));
            // Any code other than SuccessCode continues. A failure needs the in-progress command's
            // version to update the state table.
            if (errorCode == IotCodeInformation.SuccessCode) { return; }
            var dataStoreInProgressCommand = _iotDataAccess.GetInProgressCommand();
            // With no command in progress, the unknown error code is reported in place of
            // errorCode, with the IOT_HUB source.
            if (dataStoreInProgressCommand == null)
            {
                Logger.Info("HandleErrorCode : No system restore command in progress.");
                SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, IotCodeInformation.UnknownErrorCode.Code.ConvertToInt()));
                return;
            }
            // Records that the notification was not shown. DtVersion.Value throws when the version
            // is null, and the caller's catch then takes the retry path.
            UpdateIotCommandState(EIoTCommand.SystemRestore, IotReportingSources.SYSTEM_RESTORE, dataStoreInProgressCommand.DtVersion.Value, false);
            Logger.Error($"Error while running System Restore: {errorCode.Code}-{errorCode.Description}");

            // Uses the command's own source, then marks Failed. These are the same two steps
            // SendErrorResponse does, but with that source.
            var systemRestoreStatus = GenerateSystemRestoreReported(systemRestoreCommand.Source, errorCode.Code.ConvertToInt());
            _iotResponseHandler.SendSystemRestoreStatusToIOT(systemRestoreStatus);
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
        }

        /// <summary>
        /// This method defines how the agent will handle retry for a given outcome.
        /// </summary>
        /// <param name="errorCode">Error code reported when the retry limit is exceeded</param>
        private void HandleRetrySystemRestoreNotification(string errorCode)
        {
            try
            {
                Logger.Info("SystemRestore - attempting to HandleRetrySystemRestoreNotification");
                // With no in-progress command there is nothing to count retries on, so an unknown
                // error is reported and no job is scheduled.
                var dataStoreInProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (dataStoreInProgressCommand == null)
                {
                    Logger.Info("HandleRetrySystemRestoreNotification : No system restore command in progress.");
                    SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, IotCodeInformation.UnknownErrorCode.Code.ConvertToInt()));
                    return;
                }

                // Built up front but used only on the limit-exceeded branch, where its Status is
                // replaced with errorCode.
                var systemRestoreStatus = GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.NotificationNotShownDsomNotValid);

                // With a RetryAllowCount of 2, stored counts 0 and 1 schedule a new job, and count
                // 2 reports errorCode and marks the command Failed.
                if (dataStoreInProgressCommand.RetryCount < ConfigurePollingInterval.RetryAllowCount)
                {
                    Logger.Info($"Scheduling System Restore notification Job " +
                        $"| Deferral Count : {dataStoreInProgressCommand.RetryCount + 1} " +
                        $"| Total Retry Allowed : {ConfigurePollingInterval.RetryAllowCount}");

                    // The count is raised and the command state cleared before the job is
                    // registered, so the retried push starts from the new count without the old
                    // state.
                    _iotDataAccess.UpdateInProgressCommandRetryCount();
                    _iotDataAccess.DeleteCommandState(dataStoreInProgressCommand.CommandType, IotReportingSources.SYSTEM_RESTORE, dataStoreInProgressCommand.DtVersion);

                    var schedulerConfig = new SchedulerConfiguration()
                    {
                        PrimaryTriggerCondition = PrimaryTriggerCondition.Time,
                        TimeIntervalInMinutes = ConfigurePollingInterval.RetryTimeInterval
                    };
                    // Set before the job and the handler are registered, so a job that fires right
                    // after registration finds the flag set.
                    IsSystemRestoreScheduled = true;
                    _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfig, SystemRestoreEvent, decimal.Zero).GetAsyncResult();
                    // The retry path uses RaiseSystemRestoreInitiateEvent. The deferral path
                    // registers ScheduleRunLaterJobHandler under the same event name.
                    _iotAgent.RegisterForEvent(SystemRestoreEvent, RaiseSystemRestoreInitiateEvent);
                }
                else
                {
                    Logger.Info("System Restore Notification retry count exceeded limit");
                    // The caller's error code string becomes the final status. For example, a
                    // presentation-mode code is reported as that code once retries run out.
                    systemRestoreStatus.Status = errorCode.ConvertToInt();
                    SendErrorResponse(systemRestoreStatus);
                    IsSystemRestoreScheduled = false;
                }
            }
            catch (Exception e)
            {
                // A failure while scheduling clears the flag, so no pending event is acted on, and
                // ends the command with a generic status.
                Logger.Error("Error occurred in HandleRetrySystemRestoreNotification :" + e.Message);
                IsSystemRestoreScheduled = false;
                SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, (int)SystemRestoreStatus.NotificationNotShownDsomNotValid));
            }
        }

        /// <summary>
        /// Schedulling a Run Later system restore job
        /// </summary>
        private void RegisterRunLaterSchedulerForSystemRestore()
        {
            // Same setup as the retry job, but timed by RunLaterTimeInterval.
            var schedulerConfig = new SchedulerConfiguration()
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.Time,
                TimeIntervalInMinutes = ConfigurePollingInterval.RunLaterTimeInterval
            };

            // Set before registering, for the same reason as in the retry path.
            IsSystemRestoreScheduled = true;
            _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfig, SystemRestoreEvent, decimal.Zero).GetAsyncResult();

            _iotAgent.RegisterForEvent(SystemRestoreEvent, ScheduleRunLaterJobHandler);
        }

        /// <summary>
        /// Method to raise System Restore Event in Run Later scenario.
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventManagerArgs instance</param>
        private void ScheduleRunLaterJobHandler(object sender, EventManagerArgs e)
        {
            Logger.Info($"Event Triggered : {SystemRestoreEvent}");

            // Events arriving after the flag was cleared, by a failure or by an earlier firing,
            // are dropped here.
            if (!IsSystemRestoreScheduled)
            {
                Logger.Warning("False system restore event raised by scheduler");
                return;
            }

            Logger.Info("Initiating system restore notification in RunLater scenario.");
            // Cleared before the event is raised, so a second firing before unregistration is
            // ignored.
            IsSystemRestoreScheduled = false;
            EventManagerArgs args = new EventManagerArgs(null)
            {
                EventName = EventConstants.SystemRestoreInitiate
            };
            // Raised on the thread pool so this callback can return and unregister without waiting
            // for the initiate handling to finish.
            Task.Run(() =>
            {
                _iotAgent.RaiseEvent(EventConstants.SystemRestoreInitiate, this, args);
            });

            // The handler and the scheduler job are both removed, so the job fires at most once
            // per registration.
            _iotAgent.UnregisterForEvent(SystemRestoreEvent, ScheduleRunLaterJobHandler);
            _dependentPluginObject.Schedular.UnRegisterAsync(SystemRestoreEvent);
        }

        /// <summary>
        /// System Restore notification handling for each scenario
        /// </summary>
        /// <param name="restoreCommandInfo">Received System Restore API</param>
        /// <param name="eNotificationName"> ENotificationName value</param>
        private void PushSystemRestoreNotification(SystemRestoreCommand restoreCommandInfo, ENotificationName eNotificationName)
        {
            // A default failure message with the command's source. Each error branch below
            // replaces its Status before sending.
            var resportingMessage = GenerateSystemRestoreReported(restoreCommandInfo.Source, (int)SystemRestoreStatus.NotificationNotShownDsomNotValid);
            try
            {
                var dataStoreInProgressCommand = _iotDataAccess.GetInProgressCommand();
                // With no in-progress command, an unknown error is reported with the IOT_HUB
                // source and nothing is shown.
                if (dataStoreInProgressCommand == null)
                {
                    Logger.Info("PushSystemRestoreNotification : No system restore command in progress.");
                    SendErrorResponse(GenerateSystemRestoreReported(IotTelemetryMessageSource.IOT_HUB, IotCodeInformation.UnknownErrorCode.Code.ConvertToInt()));
                    return;
                }

                // When suppression is on, the not-enabled code is reported and the command ends
                // without a retry.
                if (_iotUtility.IsSupressRemoteActionNotificationEnabled(this.TdPrerequisiteInformation))
                {
                    resportingMessage.Status = IotCodeInformation.FeatureNotEnabledCode.Code.ConvertToInt();
                    SendErrorResponse(resportingMessage);
                    return;
                }
                // IsSystemInPresentationMode has already started the retry path when it returns
                // true, so this branch only returns.
                if (IsSystemInPresentationMode())
                {
                    Logger.Info("System restore notification not shown to user as system is in presentation mode");
                    return;
                }
                // Blocks on the notification manager. A null result is treated as an error, not as
                // a notification that was not shown.
                var notificationBehavior = _dependentPluginObject.NotificationManager.ProcessNotificationAsync(eNotificationName, IotReportingSources.SYSTEM_RESTORE).GetAsyncResult();
                if (notificationBehavior == null)
                {
                    Logger.Info("SystemRestore: ProcessNotificationAsync returns null");
                    _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(eNotificationName, ENotificationStatus.Error, IotReportingSources.SYSTEM_RESTORE);
                    resportingMessage.Status = IotCodeInformation.UnknownErrorCode.Code.ConvertToInt();
                    SendErrorResponse(resportingMessage);
                    // The state is written as not shown after the error has been reported.
                    UpdateIotCommandState(EIoTCommand.SystemRestore, IotReportingSources.SYSTEM_RESTORE, dataStoreInProgressCommand.DtVersion.Value, false);
                    return;
                }

                // The stored state records whether the user saw the notification, for both the
                // shown and not-shown results.
                UpdateIotCommandState(EIoTCommand.SystemRestore, IotReportingSources.SYSTEM_RESTORE, dataStoreInProgressCommand.DtVersion.Value, notificationBehavior.IsShownToUser);

                if (notificationBehavior.IsShownToUser)
                {
                    Logger.Info("System restore notification is displayed to the user");
                    return;
                }

                // Maps the OS notification state to the code that is reported or retried. Unmapped
                // states give the unknown error code.
                string errorCode = GetErrorCodeByNotificationState(notificationBehavior.NotificationState);

                Logger.Info($"Notification not shown to user with NotificationState:{notificationBehavior.NotificationState} " +
                            $"and errorCode : {errorCode}");

                // The same limit as the retry path. Once retries are used up, the mapped code is
                // reported directly and no new job is registered.
                if (dataStoreInProgressCommand.RetryCount >= ConfigurePollingInterval.RetryAllowCount)
                {
                    Logger.Info("Aborting command as notification not shown to user after two deferrals");
                    _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(eNotificationName, ENotificationStatus.Error, IotReportingSources.SYSTEM_RESTORE).GetAsyncResult();
                    resportingMessage.Status = errorCode.ConvertToInt();
                    SendErrorResponse(resportingMessage);
                }
                else
                {
                    _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(eNotificationName, ENotificationStatus.Error, IotReportingSources.SYSTEM_RESTORE).GetAsyncResult();

                    // FeatureNotEnabled and SystemNotificationsDisabled are reported directly,
                    // since retrying would meet the same condition again. Any other code retries;
                    // for example, Idle maps to the user-not-present code and schedules another
                    // attempt if the count allows.
                    if (!(errorCode.EqualsAnyIgnoreCase(IotCodeInformation.FeatureNotEnabledCode.Code, IotCodeInformation.SystemNotificationsDisabled.Code)))
                    {
                        HandleRetrySystemRestoreNotification(errorCode);
                    }
                    else
                    {
                        _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(eNotificationName, ENotificationStatus.Error, IotReportingSources.SYSTEM_RESTORE).GetAsyncResult();
                        resportingMessage.Status = errorCode.ConvertToInt();
                        SendErrorResponse(resportingMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while pushing notification for System Restore " + ex.Message);
                HandleRetrySystemRestoreNotification(IotCodeInformation.UnknownErrorCode.Code);
            }
        }

        /// <summary>
        /// Determines the appropriate notification name based on certain conditions.
        /// </summary>
        /// <returns>Notification Name</returns>
        private ENotificationName GetNotificationName()
        {
            // On the final attempt the defer-allow notification is used in place of the toast.
            var dataStoreInProgressCommand = _iotDataAccess.GetInProgressCommand();
            // The null-conditional makes the comparison false when no command is in progress, so
            // the toast is returned. For example, a RetryCount equal to RetryAllowCount returns
            // the defer-allow name.
            if (dataStoreInProgressCommand?.RetryCount >= ConfigurePollingInterval.RetryAllowCount)
            {
                return ENotificationName.SystemRestoreInitiateDeferAllow;
            }

            return ENotificationName.SystemRestoreInitiateToast;
        }

        /// <summary>
        /// Check if the system is in presentation mode or not
        /// </summary>
        /// <returns>
        /// True if the system is in presentation mode.
        /// </returns>
        private bool IsSystemInPresentationMode()
        {
            // Has a side effect: when it returns true, it has already run
            // HandleRetrySystemRestoreNotification with the presentation-mode code.
            bool isSystemInPresentationMode = false;

            //Get user notification state
            UserNotificationState userNotificationState = _dependentPluginObject.NotificationManager.GetNotificationStateAsync(EProductNotificationCondition.All).GetAsyncResult();

            // Both Quiet and Presentation count as presentation mode here and share the same retry
            // code.
            if (userNotificationState.Equals(UserNotificationState.Quiet) || userNotificationState.Equals(UserNotificationState.Presentation))
            {
                //PresentationMode from UserNotification include PC is running as a Presentation
                HandleRetrySystemRestoreNotification(IotCodeInformation.NotificationNotShownSystemInPresentationModeCode.Code);

                //As the Remote Action Notification is not shown;
                isSystemInPresentationMode = true;
            }

            return isSystemInPresentationMode;
        }

        /// <summary>
        /// Generate SystemRestore Reported to send IoT hub
        /// </summary>
        /// <param name="reportedMessage">SystemRestoreReported instance</param>
        private void SendErrorResponse(SystemRestoreReported reportedMessage)
        {
            // Every error response also marks the in-progress command as Failed, so a reported
            // error always ends the command locally.
            _iotResponseHandler.SendSystemRestoreStatusToIOT(reportedMessage);
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
        }
        /// <summary>
        /// Method to raise System Restore Event after defer timeout
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventManagerArgs instance</param>
        private void RaiseSystemRestoreInitiateEvent(object sender, EventManagerArgs e)
        {
            // Does the same work as ScheduleRunLaterJobHandler but belongs to the retry path, so
            // it must unregister itself rather than the run-later handler.
            Logger.Info($"Event Triggered : {SystemRestoreEvent}");

            if (!IsSystemRestoreScheduled)
            {
                Logger.Warning("False system restore event raised by scheduler");
                return;
            }
            Logger.Info("Initiating System restore notification.");
            // Cleared before the event is raised, so a repeated firing before unregistration is
            // dropped.
            IsSystemRestoreScheduled = false;
            EventManagerArgs args = new EventManagerArgs(null)
            {
                EventName = EventConstants.SystemRestoreInitiate
            };
            // The event is raised off the scheduler callback thread, so unregistration below is
            // not delayed.
            Task.Run(() =>
            {
                _iotAgent.RaiseEvent(EventConstants.SystemRestoreInitiate, this, args);
            });

            _iotAgent.UnregisterForEvent(SystemRestoreEvent, RaiseSystemRestoreInitiateEvent);
            _dependentPluginObject.Schedular.UnRegisterAsync(SystemRestoreEvent);
        }

        /// <summary>
        /// generate SystemRestoreReported instance.
        /// </summary>
        /// <param name="source">IotTelemetryMessageSource type</param>
        /// <param name="status">Int type value</param>
        /// <returns>SystemRestoreReported instance</returns>
        private static SystemRestoreReported GenerateSystemRestoreReported(long source, int status)
        {
            // Status carries either a SystemRestoreStatus value or an IotCode converted to int,
            // depending on the caller.
            return new SystemRestoreReported() { src = source, Status = status };
        }
        private static string GetErrorCodeByNotificationState(int notificationState)
        {
            // The unknown error code is the result for every state not listed, and for
            // AlwaysQuietMode by explicit choice.
            string errorCode = IotCodeInformation.UnknownErrorCode.Code;

            // Several OS states can share one code. For example, ScreenProjection and
            // PreSpecifiedTimeNotPresent both give the presentation-mode code, and QuietHourMode
            // gives the quiet-mode code.
            switch (notificationState)
            {
                case (int)WindowsNotificationState.Idle:
                    errorCode = IotCodeInformation.NotificationNotShownAsUserNotPresentCode.Code;
                    break;
                case (int)WindowsNotificationState.ScreenProjection:
                case (int)WindowsNotificationState.PreSpecifiedTimeNotPresent:
                    errorCode = IotCodeInformation.NotificationNotShownSystemInPresentationModeCode.Code;
                    break;
                case (int)WindowsNotificationState.OpeningFullScreenViaDirect3dExclusivefullscreenApp:
                    errorCode = IotCodeInformation.NotificationNotShownSystemRunningDirect3dFullScreenCode.Code;
                    break;
                case (int)WindowsNotificationState.QuietHourMode:
                    errorCode = IotCodeInformation.NotificationNotShownSystemInQuietModeCode.Code;
                    break;
                case (int)WindowsNotificationState.QuietTimeNotPresent:
                    errorCode = IotCodeInformation.NotificationNotShownSystemIdleCode.Code;
                    break;
                case (int)WindowsNotificationState.AlwaysQuietMode:
                    errorCode = IotCodeInformation.UnknownErrorCode.Code;
                    break;
                // These raw values give the not-enabled code. PushSystemRestoreNotification
                // therefore reports them directly instead of retrying.
                case 10:
                case 11:
                    errorCode = IotCodeInformation.FeatureNotEnabledCode.Code;
                    break;
                case (int)WindowsNotificationState.NotificationsDisable:
                    errorCode = IotCodeInformation.SystemNotificationsDisabled.Code;
                    break;
            }
            return errorCode;
        }
        /// <summary>
        /// Update state table foe the command with notification status
        /// </summary>
        /// <param name="commandType">EIoTCommand type value</param>
        /// <param name="command">Command string</param>
        /// <param name="dtVersion">Version number</param>
        /// <param name="isNotificationShownToUser">Does user view notification</param>
        private void UpdateIotCommandState(EIoTCommand commandType, string command, Int64 dtVersion,bool isNotificationShownToUser)
        {
            // Any existing state for this command and type is deleted at the given version before
            // the new state is written, so the write replaces it instead of adding alongside it.
            if (_iotDataAccess.GetIotCommandState(command, commandType) != null)
            {
                _iotDataAccess.DeleteCommandState(commandType, command, dtVersion);
            }
            _iotDataAccess.UpdateIotCommandState(commandType, dtVersion, command, isNotificationShownToUser);
        }
        #endregion Private Methods
    }
}
