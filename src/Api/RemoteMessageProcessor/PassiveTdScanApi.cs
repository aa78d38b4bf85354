using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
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
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    /// <summary>
    /// Message handler for the three passive-scan commands; the base class receives the router
    /// manager.
    /// </summary>
    public class PassiveTdScanApi : BaseHandler
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(PassiveTdScanApi));
        /// <summary>
        /// Static, so every instance shares one lock; it guards the lazy resolve of the scanning
        /// data and the scheduled flag.
        /// </summary>
        private static object _syncObj = new();
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotResponseHandler _iotResponseHandler;
        private readonly IIotFileUploadManager _iotFileUploadManager;
        private readonly IIotUtility _iotUtility;
        private readonly IAgent _iotAgent;
        private readonly IIotDataAccess _iotDataAccess;
        /// <summary>
        /// Set to true just before a retry or run-later scheduler is registered; both scheduler
        /// handlers ignore their event while it is false and clear it when they act.
        /// </summary>
        private bool _isPassiveScanScheduled;
        /// <summary>
        /// Resolved on first use through ScanningData; never read directly except inside that
        /// property.
        /// </summary>
        private IIotScanningData _scanningData;
        private readonly IIotScanProgressHelper _iotScanProgressHelper;
        private readonly IIotManager _iotManager;
        /// <summary>
        /// Written only by IsDriverScanDetailsExist; read later by PerformDriversDownload and
        /// HandleDriverInstallationSchedule in the same call chain.
        /// </summary>
        private IEnumerable<DriverScanDetails> _driverScanDetails;

        /// <summary>
        /// Resolves the shared scanning data from the service container on first access under the
        /// lock. If the container gives back null, the field stays null and the lookup is tried
        /// again on the next access.
        /// </summary>
        private IIotScanningData ScanningData
        {
            get
            {
                lock (_syncObj)
                {
                    if (_scanningData == null)
                    {
                        _scanningData = IotServiceContainer.ServiceProvider.GetService(typeof(IIotScanningData)) as IIotScanningData;
                    }
                    return _scanningData;
                }
            }
        }

        /// <summary>
        /// Lock-wrapped access to the scheduled flag, since scheduler callbacks can read it from
        /// other threads while commands set it.
        /// </summary>
        private bool IsPassiveScanScheduled
        {
            get
            {
                lock (_syncObj)
                {
                    return _isPassiveScanScheduled;
                }
            }

            set
            {
                lock (_syncObj)
                {
                    _isPassiveScanScheduled = value;
                }
            }
        }

        /// <summary>
        /// Filled with ??= in InitiatePassiveTdScan, ExecutePassiveTdScan and IsRemoteConnected.
        /// IsCustomCatalogEnabled and PushPassiveTdScanNotification read it without resolving it,
        /// so they rely on the Initiate path having set it first.
        /// </summary>
        private ITdPrerequisiteInfo TdPrerequisiteInformation { get; set; }

        /// <summary>
        /// The agent and IIotManager come from the static service container rather than from
        /// parameters; the rest are injected.
        /// </summary>
        public PassiveTdScanApi(IDependentPluginObject dependentPluginObject, IIotResponseHandler iotResponseHandler,
            IIotFileUploadManager iotFileUploadManager, IMessageRouterManager messageRouterManager,
            IIotUtility iotUtility, IIotDataAccess iotDataAccess, IIotScanProgressHelper iotScanProgressHelper) : base(messageRouterManager)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotResponseHandler = iotResponseHandler;
            _iotFileUploadManager = iotFileUploadManager;
            _iotUtility = iotUtility;
            _iotAgent = IotServiceContainer.Agent;
            _iotDataAccess = iotDataAccess;
            _iotScanProgressHelper = iotScanProgressHelper;
            // Used only to start ProcessCommand on the thread pool when an install command yields
            // to other queued commands.
            _iotManager = IotServiceContainer.ServiceProvider.GetService(typeof(IIotManager)) as IIotManager;
        }

        public override void Invoke(BaseCommand message)
        {
            // TryParse runs outside the try; a null message or command gives false, which leads to
            // the error branch below.
            var canParseCommand = Enum.TryParse(message?.Command, out EPassiveScanRemoteCommand command);
            try
            {
                if (!canParseCommand)
                {
                    Logger.Info("Failed to execute Passive remote scan");
                    // No remote command is known at this point, so the error response is sent with
                    // null.
                    _iotResponseHandler.SendErrorResponse(null, IotCodeInformation.UnknownErrorCode.Code);
                    return;
                }
                // Any parsed value not listed here is ignored without a response.
                switch (command)
                {
                    case EPassiveScanRemoteCommand.Inititate:
                        // A pending scheduled-install flag turns this Initiate into a resume. The
                        // flag is cleared before the resume event is raised, so the next Initiate
                        // runs a normal scan.
                        if (ScanningData.IsScheduledDriverInstallCommand)
                        {
                            Logger.Info("Resuming Scheduled driver installtion after service restart");
                            ScanningData.IsScheduledDriverInstallCommand = false;
                            ResumeScheduleInstallationOnPluginStart();
                        }
                        else
                        {
                            InitiatePassiveTdScan(message);
                        }
                        break;
                    case EPassiveScanRemoteCommand.Execute:
                        ExecutePassiveTdScan(message);
                        break;
                    case EPassiveScanRemoteCommand.RunLater:
                        RunLater(message);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while processing Passive TD scan API: {ex.Message}");
                // Only Initiate arguments carry a RemoteCommand. Failures in Execute or RunLater
                // are therefore reported with a null command.
                RemoteCommandInfo remoteCommand = null;
                if (message?.Arguments is PassiveTdScanInitiateArguments passiveTdScanInitiateArguments)
                {
                    remoteCommand = passiveTdScanInitiateArguments.RemoteCommand;
                }
                _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.UnknownErrorCode.Code);
                return;
            }
        }

        /// <summary>
        /// Takes an initiate request through validation, the Started report and the
        /// prerequisite-specific handling. Each branch either responds itself or hands work to
        /// agent events.
        /// </summary>
        private void InitiatePassiveTdScan(BaseCommand message)
        {
            var passiveTdScanInitiateArguments = message.Arguments as PassiveTdScanInitiateArguments;
            if (passiveTdScanInitiateArguments == null)
            {
                Logger.Info("Failed to execute Passive remote scan");
                _iotResponseHandler.SendErrorResponse(null, IotCodeInformation.UnknownErrorCode.Code);
                return;
            }

            RemoteCommandInfo remoteCommand = passiveTdScanInitiateArguments.RemoteCommand;

            // Resolved once and then reused by later calls on this instance.
            TdPrerequisiteInformation ??= IotServiceContainer.ServiceProvider.GetService(typeof(ITdPrerequisiteInfo)) as ITdPrerequisiteInfo;
            // The prerequisite type is worked out before validation, but it is only used if
            // validation passes.
            var prerequisiteType = _iotUtility.PrerequisiteToPushRemoteActionNotificationForTd(TdPrerequisiteInformation, remoteCommand);
            // ValidatePrerequisite sends its own responses, so a false result just ends processing
            // here.
            if (!ValidatePrerequisite(remoteCommand))
            {
                return;
            }

            // Started is reported before the branches below, so later error results arrive after a
            // Started status.
            _iotResponseHandler.SendStatusMessage(remoteCommand.Cmd, RemoteScanStatus.Started, commandInfo: remoteCommand);

            // A command counts as TD-originated when src is UI and OriginSrc is IOT. When remote
            // action is disabled, such a command runs straight away without a notification, and
            // the catalog and error-code handling below is skipped.
            if (prerequisiteType == EPrerequisiteType.RemoteActionDisabled && IsCommandOriginatedFromTd(remoteCommand))
            {
                Logger.Info("Remote action disabled, hence executing DTC command without notification");
                RegisterEventToExecute(remoteCommand, PassiveNotificationAgentEventType.ExecuteWithoutNotification);
                return;
            }

            // A catalog command whose third pipe field is 0 only stores the catalog. For example,
            // Prms[0] = "C1|7|0" saves ID "C1" and revision "7", removes old catalog files,
            // responds with the saved code, and raises DriverScanOnCatalogChange. A third field of
            // 1 falls through to the notification path below.
            if (remoteCommand.Cmd == RemoteScanCommand.CustomCatalog && !IsDrvCatCommandRequiredExecution(remoteCommand))
            {
                SaveCustomCatalogDetails(remoteCommand);
                DeleteCustomCatalogFiles();
                _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, remoteCommand.DtVersion, remoteCommand.Cmd.ToString(), false);
                _iotResponseHandler.SendErrorResponsefrDrvCat(remoteCommand, IotCodeInformation.DrvCatSavedSuccessCode.Code);
                Logger.Info("Custom catalog saved and raised DriverScanOnCatalogChange event to run the driver scan.");
                _iotAgent.RaiseEvent(EAgentEvents.DriverScanOnCatalogChange.ToString(), this, new EventManagerArgs(null), true);
                return;
            }

            // The code stays at success unless a blocking prerequisite changes it. Success makes
            // ValidateErrorCode do nothing, so unlisted prerequisite types end here without any
            // further action.
            var iotErrorCode = IotCodeInformation.SuccessCode;
            switch (prerequisiteType)
            {
                case EPrerequisiteType.DMAQuietMode:
                    iotErrorCode = IotCodeInformation.TimeOutCode;
                    break;
                case EPrerequisiteType.SCGAssetDeRegistered:
                    iotErrorCode = IotCodeInformation.AssetDeRegisteredCode;
                    break;
                case EPrerequisiteType.UIOpenFlag:
                    iotErrorCode = IotCodeInformation.UIBusyCode;
                    break;
                case EPrerequisiteType.FeatureNotEnabled:
                    iotErrorCode = IotCodeInformation.FeatureNotEnabledCode;
                    break;
                case EPrerequisiteType.CriticalAlertFlag:
                    // A critical alert still lets the command go ahead if a case was created from
                    // an alert within the last 60 seconds.
                    if (TryCaseCreationWhenAlertExist())
                    {
                        PushPassiveTdScanNotification(remoteCommand);
                    }
                    else
                    {
                        iotErrorCode = IotCodeInformation.CriticalAlertExistCode;
                    }
                    break;
                case EPrerequisiteType.ConflictingApps:
                    // Conflicting apps skip the notification and raise the agent event with
                    // NotificationUnavailable.
                    RaisePassiveNotificationAgentEvent(remoteCommand, PassiveNotificationAgentEventType.NotificationUnavailable);
                    break;
                case EPrerequisiteType.NotificationFlag:
                    PushPassiveTdScanNotification(remoteCommand);
                    break;
            };
            ValidateErrorCode(iotErrorCode, remoteCommand, prerequisiteType);
        }

        /// <summary>
        /// Gets the install details synchronously to find the program-data folder, then empties the
        /// custom catalog folder. This happens only when that folder exists.
        /// </summary>
        private void DeleteCustomCatalogFiles()
        {
            var installDetails = _dependentPluginObject.CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var programDataDirPath = installDetails?.ProgramDataDir;
            string customDriverCatalogDirPath = FolderPath.GetFolderPath(EFeaurePath.CustomDriverCatalogDir, programDataDirPath);
            if (Directory.Exists(customDriverCatalogDirPath))
            {
                Logger.Info($"Deleting custom catalog files from {customDriverCatalogDirPath}");
                DirectoryUtility.DeleteFilesInDirectory(customDriverCatalogDirPath);
            }
        }

        /// <summary>
        /// Prms[0] holds pipe-separated catalog fields; a command is valid only with at least three
        /// fields and a trimmed third field of "0" or "1". Examples: "A|B| 1 " is valid, "A|B" and
        /// "A|B|2" are not. Assumes Prms has at least one entry.
        /// </summary>
        private static bool IsValidCustomCatalogCommand(RemoteCommandInfo commandInfo)
        {
            var customCatalogPrms = commandInfo.Prms[0].Split('|');
            bool isValidCommand = false;
            if (customCatalogPrms.Length > 2)
            {
                if (customCatalogPrms[2].Trim().Equals("0") || customCatalogPrms[2].Trim().Equals("1"))
                {
                    isValidCommand = true;
                }
            }

            return isValidCommand;
        }

        /// <summary>
        /// Reads the third field without a length check. The Initiate path calls it only after
        /// IsValidCustomCatalogCommand has passed in ValidatePrerequisite.
        /// </summary>
        private static bool IsDrvCatCommandRequiredExecution(RemoteCommandInfo commandInfo)
        {
            var customCatalogPrms = commandInfo.Prms[0].Split('|');
            return customCatalogPrms[2].Trim().Equals("1");
        }

        /// <summary>
        /// Field 0 becomes the catalog ID and field 1 the revision, with DCRM marked enabled.
        /// Clearing CustomCatalogCheckNeeded records that the catalog has been handled. Both store
        /// calls block until they finish.
        /// </summary>
        private void SaveCustomCatalogDetails(RemoteCommandInfo remoteCommandInfo)
        {
            var customCatalogPrms = remoteCommandInfo.Prms[0].Split('|');
            CustomCatalogDetails customCatalogDetails = new CustomCatalogDetails()
            {
                DCRMEnabled = true,
                CatalogID = customCatalogPrms[0],
                CatalogRevision = customCatalogPrms[1]
            };
            _dependentPluginObject.CentralDataStore.UpdateCustomCatalogDetailsAsync(customCatalogDetails).GetAsyncResult();
            _dependentPluginObject.CentralDataStore.SavePreferenceValueAsync(EPreference.CustomCatalogCheckNeeded, false.ToString()).GetAsyncResult();
        }

        /// <summary>
        /// Acts only on non-success codes. A busy UI is routed to the AC-adapter retry first and
        /// then to the notification retry. Every other code ends the command with a failed
        /// device-to-cloud result.
        /// </summary>
        private void ValidateErrorCode(IotCode errorCode, RemoteCommandInfo commandInfo, EPrerequisiteType ePrerequisiteType)
        {
            if (errorCode != IotCodeInformation.SuccessCode)
            {
                // For install or catalog commands with a positive ServiceCount, that method has
                // already scheduled a retry or closed the command.
                if (IsACPowerAdapterNotificationRetryRequired(errorCode, commandInfo))
                {
                    Logger.Info("UI is opened while processing ACPowerAdapterNotificationRetry");
                    return;
                }

                // A busy UI that was not handled above is retried later through the notification
                // scheduler instead of failing.
                if (errorCode == IotCodeInformation.UIBusyCode)
                {
                    Logger.Info("Scheduling command as System is busy with other scan");
                    HandleRetryNotification();
                    return;
                }

                // Marks the command state as not shown before reporting the failure.
                _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString(), false);
                Logger.Error($"Error while running Td Remote scan: {errorCode.Code}-{errorCode.Description}");
                UpdateUpdateReportedPropertyOnPreExecutionFailure(commandInfo);
                CommandResult commandResult = new()
                {
                    Cmd = commandInfo.Cmd,
                    src = commandInfo.src,
                    ErrorCode = errorCode.Code,
                    DtVersion = commandInfo.DtVersion.ToString(),
                    FileToken = null,
                    Details = null,
                    CaseNumber = string.Empty,
                    TimeStamp = Extension.ToUnixTimeStamp(DateTime.Now)
                };
                // Case details are attached only for the critical-alert prerequisite;
                // GetCreatedCaseInfo also requires a UI source and the critical-alert code.
                if (ePrerequisiteType == EPrerequisiteType.CriticalAlertFlag)
                {
                    commandResult.Details = GetCreatedCaseInfo(commandInfo, errorCode);
                }
                _iotResponseHandler.SendMessageDeviceToCloud(commandResult);
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
                // Cleared here as well, so case details from this attempt cannot leak into a later
                // command's result.
                ScanningData.CreatedCaseDetails = null;
            }
        }

        /// <summary>
        /// Runs the checks in this order: duplicate, pending restart, custom-catalog mode, catalog
        /// format, install queuing. The first check that fails ends validation with false; every
        /// branch except the duplicate one sends a response or queues work.
        /// </summary>
        private bool ValidatePrerequisite(RemoteCommandInfo commandInfo)
        {
            if (IsTDCommandAlreadyProcessed(commandInfo))
            {
                Logger.Info("This command already processed hence skipping this");
                // A command already processed is dropped silently, and its incomplete in-progress
                // record is deleted.
                _iotDataAccess.DeleteIncompleteInProgressCommand();
                return false;
            }

            if (HandleSystemRestartNotification(commandInfo))
            {
                return false;
            }

            if (IsCustomCatalogEnabled(commandInfo))
            {
                return false;
            }

            // This format check must come before IsDrvCatCommandRequiredExecution, which indexes
            // the third field directly.
            if (commandInfo.Cmd == RemoteScanCommand.CustomCatalog && !IsValidCustomCatalogCommand(commandInfo))
            {
                Logger.Info("Received invalid custom catalog command");
                _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, IotCodeInformation.InvalidCommandCode.Code);
                return false;
            }

            // The or-pattern binds inside the is-check, so queuing applies only to install and
            // catalog commands, and only when the queuing condition also holds.
            if (commandInfo.Cmd is RemoteScanCommand.TriggerAndInstall or RemoteScanCommand.CustomCatalog &&
                IsQueuingRequiredForInstallationCommand())
            {
                Logger.Info("Queuing in progress command and processing other commands");
                // The current in-progress command goes back into the command store, and the queue
                // is processed on the thread pool so that other commands can run first.
                SwapInprogressCommandToCommand();
                Task.Run(() => _iotManager.ProcessCommand());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the ServiceCount app setting as a counter of AC-adapter retries. With a busy UI on
        /// an install or catalog command: a count of 1 registers a run-later job and stores 2; a
        /// count of 2 or more ends the attempt and stores 0. A count of 0 returns false, so the
        /// caller uses the normal busy retry.
        /// </summary>
        private bool IsACPowerAdapterNotificationRetryRequired(IotCode errorCode, RemoteCommandInfo commandInfo)
        {
            if (errorCode == IotCodeInformation.UIBusyCode)
            {
                if (commandInfo.Cmd is RemoteScanCommand.TriggerAndInstall or RemoteScanCommand.CustomCatalog)
                {
                    int acPowerAdapterNotificationCount = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.ServiceCount).ConfigureAwait(false).GetAwaiter().GetResult().GetIntFromString();
                    if (acPowerAdapterNotificationCount > 0)
                    {
                        Logger.Info($"{Constants.LogPrefix}:AcPowerAdaptor notification count : {acPowerAdapterNotificationCount}");
                        if (acPowerAdapterNotificationCount >= 2)
                        {
                            _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString(), false);
                            Logger.Info($"{Constants.LogPrefix}:AC Power Adapter notification Exceeded hence aborting installation");
                            // Resets the counter so that a later command starts a fresh retry
                            // cycle.
                            _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.ServiceCount, "0", false);
                            // A pending reboot from this attempt is carried into
                            // IsTdSystemRestartRequired. That setting is what the restart checks
                            // in validation and CanDriverInstallContinue read.
                            if (ScanningData.IsRebootRequired)
                            {
                                Logger.Info("Setting IsTdSystemRestartRequired value in power adapter scenario");
                                _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsTdSystemRestartRequired, true.ToString(), false);
                                ScanningData.IsRebootRequired = false;
                            }
                            // The command is closed with a success code. SendTelemetryMessageToTd
                            // still turns that into an upload-failure code when no upload ID comes
                            // back.
                            SendTelemetryMessageToTd(commandInfo, IotCodeInformation.SuccessCode.Code);
                            return true;
                        }
                        RegisterRunLaterSchedular();
                        _dependentPluginObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.ServiceCount, (acPowerAdapterNotificationCount + 1).ToString(), false);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// In custom-catalog mode, TriggerScan and TriggerAndInstall are rejected with
        /// SystemInCustomCatalogMode; other commands pass.
        /// </summary>
        private bool IsCustomCatalogEnabled(RemoteCommandInfo commandInfo)
        {
            var isInValidCommand = false;
            if (TdPrerequisiteInformation.IsSystemInCustomCatalogMode && commandInfo.Cmd.EqualsAny(RemoteScanCommand.TriggerScan, RemoteScanCommand.TriggerAndInstall))
            {
                Logger.Info($"{Constants.LogPrefix}:Command with Name {commandInfo.Cmd} is not supported when custom catalog mode is enabled");
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.SystemInCustomCatalogMode.Code);
                isInValidCommand = true;
            }

            return isInValidCommand;
        }

        /// <summary>
        /// Moves the in-progress command back into the command store with status Success and its
        /// notification-shown flag, then deletes the in-progress record and its command state. The
        /// stored JSON is deserialized only to get the command name used in the state key. Does
        /// nothing when no in-progress command exists.
        /// </summary>
        private void SwapInprogressCommandToCommand()
        {
            InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
            if (inProgressCommand != null)
            {
                RemoteCommandInfo receivedCommand = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                var isNotificationShown = _iotDataAccess.IsNotificationAlreadyShown(inProgressCommand.DtVersion);
                _iotDataAccess.SaveCommand(inProgressCommand.Command, inProgressCommand.DtVersion.Value, inProgressCommand.CommandType, (int)RemoteScanStatus.Success, isNotificationShown, string.Empty);
                _iotDataAccess.DeleteIncompleteInProgressCommand();
                _iotDataAccess.DeleteCommandState(inProgressCommand.CommandType, receivedCommand.Cmd.ToString(), inProgressCommand.DtVersion);
            }
        }

        /// <summary>
        /// Queuing is needed only when other commands are pending and the current time is outside
        /// the DriverHaste start/end window.
        /// </summary>
        private bool IsQueuingRequiredForInstallationCommand()
        {
            Logger.Info("Checking Is Queuing Required For Installation Command");
            var startTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.DriverHasteStartTime).ConfigureAwait(false).GetAwaiter().GetResult();
            var endTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.DriverHasteEndTime).ConfigureAwait(false).GetAwaiter().GetResult();
            if (IotUtility.IsPendingCommandsAvailable(_iotDataAccess) && !IotUtility.IsCurrentTimeBetweenTimeRange(startTime, endTime))
            {
                Logger.Info("Schedule is in out of range, skipping driver installation and processing other commands");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Duplicate detection is keyed on the RemoteAction type, the DtVersion and the command
        /// name.
        /// </summary>
        private bool IsTDCommandAlreadyProcessed(RemoteCommandInfo commandInfo)
        {
            Logger.Info("Checking TD Command Already Processed");
            return _iotDataAccess.IsRemoteActionAlreadyProcessed(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString());
        }

        /// <summary>
        /// Shows, skips or retries the user prompt for a command. Any exception is turned into an
        /// unknown-error response.
        /// </summary>
        private void PushPassiveTdScanNotification(RemoteCommandInfo commandInfo)
        {
            try
            {
                // With suppression enabled, no prompt is shown: presentation or busy mode
                // schedules a retry, and otherwise the command executes directly.
                if (_iotUtility.IsSupressRemoteActionNotificationEnabled(TdPrerequisiteInformation))
                {
                    if (IsSystemInPresentationMode())
                    {
                        return;
                    }
                    RaisePassiveNotificationAgentEvent(commandInfo, PassiveNotificationAgentEventType.ExecutePassiveScan);
                    return;
                }

                var inprogressCommand = _iotDataAccess.GetInProgressCommand();
                // If the prompt was shown earlier, the command executes now instead of prompting
                // again.
                if (IsAlreadyShownNotification(commandInfo, inprogressCommand.IsNotificationShown))
                {
                    return;
                }
                // The notification name depends on the retry count and the TD origin; see
                // GetNotificationName.
                var iotWacEvent = GetNotificationName(commandInfo, inprogressCommand);
                var notificationBehavior = _dependentPluginObject.NotificationManager.ProcessNotificationAsync(iotWacEvent, commandInfo.Cmd.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                // A null behaviour means the prompt could not be processed, so it is marked failed
                // and the command gets an unknown-error response.
                if (notificationBehavior == null)
                {
                    Logger.Info($"{Constants.LogPrefix}: ProcessNotificationAsync returns null");
                    _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(iotWacEvent, ENotificationStatus.Failed, commandInfo.Cmd.ToString());
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.UnknownErrorCode.Code);
                    _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString(), false);
                    return;
                }

                // Records whether the user actually saw the prompt.
                _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString(), notificationBehavior.IsShownToUser);
                //Retry notification and push scan command to the queue when the notification deny by user
                if (!notificationBehavior.IsShownToUser)
                {
                    Logger.Info($"Notification not shown to user with error code:{notificationBehavior.NotificationState}");
                    string errorCode = GetErrorCodeByNotificationState(notificationBehavior.NotificationState);
                    // Once the deferral limit is reached, no more retries are made. The command
                    // ends with the error code that matches the notification state.
                    if (inprogressCommand != null && inprogressCommand.RetryCount >= Constants.DefaultDeferralLimit)
                    {
                        Logger.Info("Aborting command as notification not shown to user after two deferral");
                        UpdateNotificationStatus(iotWacEvent, commandInfo, errorCode);
                        return;
                    }
                    // Transient display states are retried later. Disabled notifications end the
                    // command with an error. Any other state marks a generic prompt failure and
                    // executes the command anyway.
                    switch (notificationBehavior.NotificationState)
                    {
                        case (int)WindowsNotificationState.QuietTimeNotPresent:
                        case (int)WindowsNotificationState.PreSpecifiedTimeNotPresent:
                        case (int)WindowsNotificationState.ScreenProjection:
                        case (int)WindowsNotificationState.AlwaysQuietMode:
                        case (int)WindowsNotificationState.QuietHourMode:
                        case (int)WindowsNotificationState.OpeningFullScreenViaDirect3dExclusivefullscreenApp:
                        case (int)WindowsNotificationState.Idle:
                            _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(iotWacEvent, ENotificationStatus.Failed, commandInfo.Cmd.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                            HandleRetryNotification();
                            break;
                        case (int)WindowsNotificationState.NotificationsDisable:
                            _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(iotWacEvent, ENotificationStatus.Failed, commandInfo.Cmd.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                            _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.SystemNotificationsDisabled.Code);
                            break;
                        default:
                            {
                                _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(ENotificationName.RemoteActionPromptNotificationFailed, ENotificationStatus.Failed, commandInfo.Cmd.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                                RaisePassiveNotificationAgentEvent(commandInfo, PassiveNotificationAgentEventType.ExecutePassiveScan);
                                break;
                            }
                    }
                }
                // Reached after a prompt was shown or a non-aborting fallback ran; the early
                // returns above leave the catalog stage unchanged.
                if (commandInfo.Cmd == RemoteScanCommand.CustomCatalog)
                {
                    ScanningData.DrvCatStageInfo = DrvCatStage.Initialized;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("RemoteAction: Error occurred while pushing notification for Remote action " + ex.Message);
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.UnknownErrorCode.Code);
                return;
            }
        }

        /// <summary>
        /// The single | evaluates both operands, so the stored lookup runs even when the
        /// in-progress flag is already true. Either source being true counts as shown.
        /// </summary>
        private bool IsAlreadyShownNotification(RemoteCommandInfo commandInfo, bool isNotificationShown)
        {
            if (_iotDataAccess.IsNotificationAlreadyShown(commandInfo.DtVersion) | isNotificationShown)
            {
                Logger.Info("Already shown the notification");
                // Passes true so the command state records that the prompt was shown.
                RaisePassiveNotificationAgentEvent(commandInfo, PassiveNotificationAgentEventType.ExecutePassiveScan, true);
                if (commandInfo.Cmd == RemoteScanCommand.CustomCatalog)
                {
                    ScanningData.DrvCatStageInfo = DrvCatStage.Initialized;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the quiet-mode notification state. Presentation or busy mode schedules a retry and
        /// returns true, so the caller raises nothing now.
        /// </summary>
        private bool IsSystemInPresentationMode()
        {
            bool isSystemInPresentationMode = false;
            var iNotificationState = _dependentPluginObject.NotificationManager.GetNotificationStateAsync((int)EUWPNotificationState.QuietMode).GetAsyncResult();
            if (iNotificationState.Equals(UserNotificationState.PresentationMode) ||
                 iNotificationState.Equals(UserNotificationState.BusyMode))
            {
                Logger.Info("System is in Presentation mode");
                HandleRetryNotification();
                isSystemInPresentationMode = true;
            }
            return isSystemInPresentationMode;
        }

        /// <summary>
        /// Maps a Windows notification state to the error code sent when the deferral limit is
        /// reached. Unlisted states map to UnknownErrorCode.
        /// </summary>
        private static string GetErrorCodeByNotificationState(int notificationState)
        {
            string errorCode = IotCodeInformation.UnknownErrorCode.Code;
            switch (notificationState)
            {
                case (int)WindowsNotificationState.Idle:
                    errorCode = IotCodeInformation.NotificationNotShownAsUserNotPresentCode.Code;
                    break;
                case (int)WindowsNotificationState.OpeningFullScreenViaDirect3dExclusivefullscreenApp:
                    errorCode = IotCodeInformation.NotificationNotShownSystemRunningDirect3dFullScreenCode.Code;
                    break;
                case (int)WindowsNotificationState.ScreenProjection:
                case (int)WindowsNotificationState.PreSpecifiedTimeNotPresent:
                    errorCode = IotCodeInformation.NotificationNotShownSystemInPresentationModeCode.Code;
                    break;
                case (int)WindowsNotificationState.QuietHourMode:
                    errorCode = IotCodeInformation.NotificationNotShownSystemInQuietModeCode.Code;
                    break;
                case (int)WindowsNotificationState.QuietTimeNotPresent:
                    errorCode = IotCodeInformation.NotificationNotShownSystemIdleCode.Code;
                    break;
                case (int)WindowsNotificationState.NotificationsDisable:
                    errorCode = IotCodeInformation.SystemNotificationsDisabled.Code;
                    break;
            }
            return errorCode;
        }

        /// <summary>
        /// Needs the in-progress command: its stored state is deleted before a timed notification
        /// job is registered. That job later raises StartPassiveScanInitiateEvent through
        /// ScheduleNotificationJobHandler.
        /// </summary>
        private void HandleRetryNotification()
        {
            try
            {
                Logger.Info("Attempting to HandleRetryNotification");
                var command = _iotDataAccess.GetInProgressCommand();
                if (command == null)
                {
                    Logger.Info("Failed to reschedule on Retry Notification");
                    _iotResponseHandler.SendErrorResponse(null, IotCodeInformation.UnknownErrorCode.Code);
                    return;
                }
                RemoteCommandInfo receivedCommand = JsonSerializer.Deserialize<RemoteCommandInfo>(command.Command);
                Logger.Info("Scheduling notification job command will retry after 30 min");
                _iotDataAccess.DeleteCommandState(command.CommandType, receivedCommand.Cmd.ToString(), command.DtVersion);
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Timeinterval,
                    TimeIntervalInMinutes = Constants.NotificationReScheduleTriggerIntervalInMinutes //the time interval at which the progress notification appears.
                };
                // The flag is set before the scheduler is registered, so a callback that fires
                // right away still sees a pending schedule.
                IsPassiveScanScheduled = true;
                _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfiguration, Constants.SchedulerIDForNotificationJob).ConfigureAwait(false).GetAwaiter().GetResult();
                _iotAgent.RegisterForEvent(Constants.SchedulerIDForNotificationJob, ScheduleNotificationJobHandler);
            }
            catch (Exception ex)
            {
                // If registration fails, the flag is cleared so a stray scheduler event is
                // ignored.
                IsPassiveScanScheduled = false;
                Logger.Error($"Error occurred while processing request." + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Same pattern as the notification retry, but under the run-later scheduler ID and
        /// handler. It has no own try/catch, so failures go up to the caller.
        /// </summary>
        private void RegisterRunLaterSchedular()
        {
            var schedulerConfiguration = new SchedulerConfiguration
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.Timeinterval,
                TimeIntervalInMinutes = Constants.NotificationReScheduleTriggerIntervalInMinutes //the time interval at which the RunLater notification appears.
            };
            IsPassiveScanScheduled = true;
            _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfiguration, Constants.SchedulerForRunLaterNotificationJob).ConfigureAwait(false).GetAwaiter().GetResult();
            _iotAgent.RegisterForEvent(Constants.SchedulerForRunLaterNotificationJob, ScheduleRunLaterJobHandler);
        }

        /// <summary>
        /// Both scheduler handlers share one flag, so whichever fires first clears it and the other
        /// then logs a false event. The handler raises the initiate event on the thread pool, then
        /// unregisters its event and scheduler so the job runs only once.
        /// </summary>
        private void ScheduleNotificationJobHandler(object sender, EventManagerArgs e)
        {
            Logger.Info($"Event Triggered : {Constants.SchedulerIDForNotificationJob}");
            if (!IsPassiveScanScheduled)
            {
                Logger.Warning("False event raised by scheduler");
                return;
            }
            Logger.Info("Initiating Passive Scan notification.");
            IsPassiveScanScheduled = false;
            var args = new EventManagerArgs(null)
            {
                EventName = "StartPassiveScanInitiateEvent"
            };
            Task.Run(() => _iotAgent.RaiseEvent("StartPassiveScanInitiateEvent", this, args));
            _iotAgent.UnregisterForEvent(Constants.SchedulerIDForNotificationJob, ScheduleNotificationJobHandler);
            _dependentPluginObject.Schedular.UnRegisterAsync(Constants.SchedulerIDForNotificationJob);
        }

        private void UpdateNotificationStatus(ENotificationName eNotificationName, RemoteCommandInfo commandInfo, string errorCode)
        {
            _dependentPluginObject.NotificationManager.UpdateWacNotificationStatusAsync(eNotificationName,
                ENotificationStatus.Failed, commandInfo.Cmd.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
            _iotResponseHandler.SendErrorResponse(commandInfo, errorCode);
        }

        /// <summary>
        /// Stores the command state with the shown flag, then raises PassiveNotificationAgentEvent
        /// without waiting. The Tag carries the command and the event type for the listener.
        /// </summary>
        private void RaisePassiveNotificationAgentEvent(RemoteCommandInfo commandInfo, PassiveNotificationAgentEventType eventType, bool isShownNotificaiton = false)
        {
            _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString(), isShownNotificaiton);
            var eventInfo = new PassiveNotificationAgentEventInfo
            {
                CommandInfo = commandInfo,
                EventType = eventType
            };
            Logger.Info($"RaisePassiveNotificationAgentEvent raised for: {eventType}");
            var args = new EventManagerArgs(null)
            {
                EventName = "PassiveNotificationAgentEvent",
                Tag = eventInfo
            };
            Task.Run(() => _iotAgent.RaiseEvent("PassiveNotificationAgentEvent", this, args));
        }

        /// <summary>
        /// Runs after the notification step. A busy system is retried later, and a BDB precheck
        /// failure may already have been answered. Only an exception while starting the scan
        /// produces the error response at the end.
        /// </summary>
        private void ExecutePassiveTdScan(BaseCommand message)
        {
            var passiveTdScanInExecuteArguments = message.Arguments as PassiveTdScanInExecuteArguments;
            if (passiveTdScanInExecuteArguments == null)
            {
                Logger.Info("Failed to execute Passive remote scan");
                _iotResponseHandler.SendErrorResponse(null, IotCodeInformation.UnknownErrorCode.Code);
                return;
            }

            TdPrerequisiteInformation ??= IotServiceContainer.ServiceProvider.GetService(typeof(ITdPrerequisiteInfo)) as ITdPrerequisiteInfo;
            if (TdPrerequisiteInformation.TdIsSystemBusy)
            {
                Logger.Info("UI is opened or System is busy with other scan");
                HandleRetryNotification();
                return;
            }

            // This can block for up to about five minutes while ReCheckBdbStatus polls.
            var bdbPrecheckHandledStatus = HandleBdbPreCheckFailure(passiveTdScanInExecuteArguments.RemoteCommand);
            Logger.Info($"Bdb prcheck handling [{passiveTdScanInExecuteArguments.RemoteCommand}] -> {bdbPrecheckHandledStatus}");
            if (bdbPrecheckHandledStatus)
            {
                return;
            }

            if (!ExecuteTriggeredPassiveTdScan(passiveTdScanInExecuteArguments.ScanCommandName, passiveTdScanInExecuteArguments.ScanRequestId, passiveTdScanInExecuteArguments.RemoteCommand))
            {
                Logger.Error("RemoteAction: Failed to execute Passive td scan");
                _iotResponseHandler.SendErrorResponse(passiveTdScanInExecuteArguments.RemoteCommand, IotCodeInformation.UnknownErrorCode.Code);
            }
        }

        /// <summary>
        /// Marks the in-progress command as executing, then starts a scan by page name. Names are
        /// matched exactly; an unknown name starts nothing yet still returns true. Only exceptions
        /// thrown while starting give false.
        /// </summary>
        private bool ExecuteTriggeredPassiveTdScan(string pageName, string requestId, RemoteCommandInfo commandInfo)
        {
            bool retVal = true;
            try
            {
                _iotDataAccess.UpdateInProgressCommandExecutionStatus(true);
                switch (pageName)
                {
                    case "DriverDownloadScan":
                        SetStateInfo(EOperationType.DriverDownload);
                        TriggerDriverAndDownloadScan(EApiMessageId.DriverAndDownload, requestId, commandInfo);
                        break;
                    case "driverdetails":
                        SetStateInfo(EOperationType.DriverInstallation);
                        TriggerDriverAndDownloadScan(EApiMessageId.DriverInstall, requestId, commandInfo);
                        break;
                    case "FULLHWSCAN":
                        SetStateInfo(EOperationType.HardwareDiagnostics);
                        TriggerHardwareScan(EApiMessageId.HardwareTest, requestId, "FullScan", commandInfo);
                        break;
                    case "HardwareScan":
                        SetStateInfo(EOperationType.HardwareDiagnostics);
                        TriggerHardwareScan(EApiMessageId.HardwareTest, requestId, "DefaultScan", commandInfo);
                        break;
                    case "CleanFilesScan":
                        SetStateInfo(EOperationType.FilesScan);
                        TriggerSoftwareScan(EApiMessageId.RunCleanFileScan, requestId, commandInfo);
                        break;
                    case "TunePerformanceScan":
                        SetStateInfo(EOperationType.PerformanceScan);
                        TriggerSoftwareScan(EApiMessageId.RunPerformanceScan, requestId, commandInfo);
                        break;
                    case "OptimizeNetworkScan":
                        SetStateInfo(EOperationType.NetworkOptimizationScan);
                        TriggerSoftwareScan(EApiMessageId.RunNetworkOptimizationScan, requestId, commandInfo);
                        break;
                    case "AVScan":
                        SetStateInfo(EOperationType.SecurityScan);
                        TriggerSoftwareScan(EApiMessageId.RunSecurityScan, requestId, commandInfo);
                        break;
                    case "RemoveMalware":
                        SetStateInfo(EOperationType.FixPup);
                        TriggerSoftwareScanFixPup(EApiMessageId.RunFixPup, requestId, commandInfo);
                        break;
                    case "BoostPerformanceScan":
                        SetStateInfo(EOperationType.BoostPerformanceScan);
                        TriggerSoftwareScan(EApiMessageId.RunSoftwareBoost, requestId, commandInfo);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while executing Passive td scan: " + ex.Message);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Saves an app state owned by DTC and marked service-busy.
        /// ScheduleDownloadedDriverInstallEvent later reads these states to decide whether
        /// installation may begin.
        /// </summary>
        private void SetStateInfo(EOperationType operationType)
        {
            var stateInfo = new StateInfo
            {
                CurrentOwner = EScanSource.DTC,
                Context = ELaunchContext.Seamless,
                IsServiceBusy = true,
                IsUIBusy = false,
                OperationType = operationType
            };
            Logger.Info($"Saved TechDirect current running state :{operationType}");
            _dependentPluginObject.CentralDataStore.SaveCurrentAppStateAsync(stateInfo);
        }

        /// <summary>
        /// Builds a software scan request, replaces its DTC scan source with the origin source
        /// derived from the command, and starts the matching diagnostic. Only the security scan
        /// asks for a report on completion.
        /// </summary>
        private void TriggerSoftwareScan(EApiMessageId scanName, string requestId, RemoteCommandInfo commandInfo)
        {
            Logger.Info($"Triggering Passive td software scan for: {scanName}");
            HandlerUtilities.AddJobDetails(requestId, scanName);
            var softwareScanRequest = GetSoftWareScanRequest(scanName, requestId);
            softwareScanRequest.RequestDetails.ScanSource = IotUtility.GetOriginScanSource(softwareScanRequest.RequestDetails.ScanSource, commandInfo);
            switch (scanName)
            {
                case EApiMessageId.RunCleanFileScan:
                    _dependentPluginObject.SreDiagnostics.RunCleanFileScanAsync(softwareScanRequest);
                    break;
                case EApiMessageId.RunPerformanceScan:
                    _dependentPluginObject.SreDiagnostics.RunTunePerformanceScanAsync(softwareScanRequest);
                    break;
                case EApiMessageId.RunNetworkOptimizationScan:
                    _dependentPluginObject.SreDiagnostics.RunNetworkOptimizationScanAsync(softwareScanRequest);
                    break;
                case EApiMessageId.RunSecurityScan:
                    softwareScanRequest.GenerateReportOnScanComplete = true;
                    _dependentPluginObject.SreDiagnostics.RunSecurityScanAsync(softwareScanRequest);
                    break;
                case EApiMessageId.RunSoftwareBoost:
                    _dependentPluginObject.SreDiagnostics.RunBoostPerformanceScanAsync(softwareScanRequest);
                    break;
            }
        }

        /// <summary>
        /// Two-stage FixPup driven by ScanningData.CurrentFixPupStage. None starts a security scan
        /// and moves to SecurityScan. SecurityScan sends a RunFixPup request with the command's
        /// Prms and moves to FixPup. FixPup resets to None and starts nothing. So a full fix takes
        /// repeated RemoveMalware executions.
        /// </summary>
        private void TriggerSoftwareScanFixPup(EApiMessageId scanName, string requestId, RemoteCommandInfo commandInfo)
        {
            Logger.Info($"Triggering Passive td software scan for: {scanName}");
            HandlerUtilities.AddJobDetails(requestId, scanName);
            var softwareScanRequest = GetSoftWareScanRequest(scanName, requestId);
            softwareScanRequest.RequestDetails.ScanSource = IotUtility.GetOriginScanSource(softwareScanRequest.RequestDetails.ScanSource, commandInfo);
            switch (ScanningData.CurrentFixPupStage)
            {
                case FixPupStage.None:
                    softwareScanRequest.ScanID = EApiMessageId.RunSecurityScan.ToString();
                    ScanningData.CurrentFixPupStage = FixPupStage.SecurityScan;
                    _dependentPluginObject.SreDiagnostics.RunSecurityScanAsync(softwareScanRequest);
                    break;
                case FixPupStage.SecurityScan:
                    Logger.Info("Running FixPup command after Security Scan");
                    if (commandInfo != null)
                    {
                        softwareScanRequest.FixParam = commandInfo.Prms;
                    }
                    softwareScanRequest.ScanID = EApiMessageId.RunFixPup.ToString();
                    ScanningData.CurrentFixPupStage = FixPupStage.FixPup;
                    // Both stages use RunSecurityScanAsync; the ScanID set above tells the stages
                    // apart.
                    _dependentPluginObject.SreDiagnostics.RunSecurityScanAsync(softwareScanRequest);
                    break;
                case FixPupStage.FixPup:
                    ScanningData.CurrentFixPupStage = FixPupStage.None;
                    break;
            }
        }

        /// <summary>
        /// The DTC scan source set here is a default that each caller replaces. Every request gets
        /// a new proactive session ID.
        /// </summary>
        private static SoftwareScanRequest GetSoftWareScanRequest(EApiMessageId scanName, string requestId)
        {
            HandlerUtilities.AddJobDetails(requestId, scanName);
            return new SoftwareScanRequest
            {
                RequestDetails = new RequestDetails
                {
                    RequestId = requestId,
                    ScanSource = EScanSource.DTC,
                    LaunchContext = ELaunchContext.Seamless
                },
                ScanID = scanName.ToString(),
                Chatbot = false,
                TriggerSourceSessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.ProactiveSessionId)
            };
        }

        /// <summary>
        /// scanType ("FullScan" or "DefaultScan") selects the diagnostic script through the policy
        /// manager. The test runs as one device entry with an empty DeviceId, using the saved
        /// language setting.
        /// </summary>
        private void TriggerHardwareScan(EApiMessageId scanName, string requestId, string scanType, RemoteCommandInfo commandInfo)
        {
            Logger.Info($"Triggering Passive td Hardware scan for: {scanName}");
            string localeSetting = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.LanguageSetting).ConfigureAwait(false).GetAwaiter().GetResult();
            var hwDiagnosticScriptsVersion = _dependentPluginObject.PolicyManager.GetHwDiagnosticScriptsAsync(scanType).ConfigureAwait(false).GetAwaiter().GetResult();
            List<SelectedDeviceInfo> selectedDevices = new()
            {
                new()
                {
                    ScriptFileName = hwDiagnosticScriptsVersion,
                    DeviceId = string.Empty
                }
            };

            RunTestRequest runTestRequest = new()
            {
                RequestDetails = new RequestDetails
                {
                    RequestId = requestId,
                    ScanSource = IotUtility.GetOriginScanSource(EScanSource.DTC, commandInfo),
                    LaunchContext = ELaunchContext.Seamless
                },
                Language = localeSetting,
                SelectedDevices = selectedDevices
            };

            HandlerUtilities.AddJobDetails(runTestRequest.RequestDetails.RequestId, EApiMessageId.HardwareTest);
            _dependentPluginObject.HardwareDiagnostics.RunTestAsync(runTestRequest);
        }

        /// <summary>
        /// Starts a driver scan or a driver install for the request. The progress message segment
        /// is reset before either one starts.
        /// </summary>
        private void TriggerDriverAndDownloadScan(EApiMessageId scanName, string requestId, RemoteCommandInfo commandInfo)
        {
            HandlerUtilities.AddJobDetails(requestId, scanName);
            RequestDetails requestDetails = new()
            {
                RequestId = requestId,
                ScanSource = EScanSource.DTC,
                LaunchContext = ELaunchContext.Seamless
            };
            requestDetails.ScanSource = IotUtility.GetOriginScanSource(requestDetails.ScanSource, commandInfo);
            var sessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.ProactiveSessionId).ToString();
            _iotScanProgressHelper.InitializeMessageSegment();
            switch (scanName)
            {
                case EApiMessageId.DriverAndDownload:
                    Logger.Info("Triggering remote action driver scan");
                    // When the catalog stage is DriverScan, the catalog is downloaded and checked
                    // first, and that path replaces the plain driver scan.
                    if(ScanningData != null && ScanningData.DrvCatStageInfo == DrvCatStage.DriverScan)
                    {
                        VerifyDriverCatalogAndExecuteDriverCommand(requestDetails, commandInfo);
                        return;
                    }
                    _dependentPluginObject.DriverManager.ScanAsync(requestDetails, sessionId);
                    break;
                case EApiMessageId.DriverInstall:
                    HandleDriverInstallationSchedule(requestDetails, commandInfo, sessionId);
                    break;
            }
        }

        /// <summary>
        /// Checks in order: empty parameters, RDP session, driver details, install window. Only
        /// then does it download and install. The custom catalog path skips the restart check used
        /// for other commands.
        /// </summary>
        private void HandleDriverInstallationSchedule(RequestDetails requestDetails, RemoteCommandInfo commandInfo, string sessionId)
        {
            Logger.Info("Triggering remote action driver install");
            // A null commandInfo or Prms makes this comparison false, so only an empty list is
            // rejected here.
            if (commandInfo?.Prms?.Count == 0)
            {
                Logger.Error("Invalid RemoteCommandInfo");
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.InvalidCommandCode.Code);
                return;
            }
            if (IsRemoteConnected(commandInfo))
            {
                return;
            }
            // Must run before any download or install call, because it fills _driverScanDetails.
            if (!IsLastScanDriverDetailsExists(commandInfo))
            {
                return;
            }

            if (commandInfo.Cmd.Equals(RemoteScanCommand.CustomCatalog))
            {
                if (CheckAndScheduleOutOfRangeInstallation(requestDetails, sessionId))
                {
                    return;
                }
                _dependentPluginObject.DriverManager.DownloadInstallAsync(requestDetails, sessionId, _driverScanDetails.ToList());
                return;
            }

            // Outside the install window, drivers are downloaded now and installation is left to
            // the idle-state job.
            if (CheckAndScheduleOutOfRangeInstallation(requestDetails, sessionId))
            {
                return;
            }
            var isDriverInstallCanContinue = CanDriverInstallContinue(commandInfo);
            Logger.Info($"Driver installation pre-requisite check status:{isDriverInstallCanContinue}");
            if (!isDriverInstallCanContinue)
            {
                return;
            }
            Logger.Info($"Current time is in scheduled range, driver installation will continue for:{commandInfo.Cmd}");
            _dependentPluginObject.DriverManager.DownloadInstallAsync(requestDetails, sessionId, _driverScanDetails.ToList());
        }

        /// <summary>
        /// Custom catalog commands take their driver IDs from the last DTC scan; TriggerAndInstall
        /// uses the command's Prms as driver IDs. Other commands return true without touching
        /// _driverScanDetails.
        /// </summary>
        private bool IsLastScanDriverDetailsExists(RemoteCommandInfo commandInfo)
        {
            Logger.Info("Checking Last scan details exists");
            bool driverScanDetailsExist = true;
            if (commandInfo.Cmd.Equals(RemoteScanCommand.CustomCatalog))
            {
                List<DriverScanDetails> driverDetails = _dependentPluginObject.CentralDataStore.GetLastScanDriverDetailsByScanTypeAsync(EScanSource.DTC).ConfigureAwait(false).GetAwaiter().GetResult();
                List<string> driverIds = new();
                if (driverDetails != null)
                {
                    driverIds = driverDetails.Select(x => x.DriverId).ToList();
                }
                // An empty ID list short-circuits, so _driverScanDetails is not replaced in that
                // case.
                if (driverIds.Count == 0 || !IsDriverScanDetailsExist(driverIds))
                {
                    Logger.Info("Requested Driver scan details not found.");
                    _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, IotCodeInformation.DriverNotAvailable.Code);
                    driverScanDetailsExist = false;
                }
            }
            if (commandInfo.Cmd.Equals(RemoteScanCommand.TriggerAndInstall) && !IsDriverScanDetailsExist(commandInfo.Prms))
            {
                SendTelemetryMessage(commandInfo);
                driverScanDetailsExist = false;
            }
            Logger.Info($"IsLastScanDriverDetailsExists : {driverScanDetailsExist}");
            return driverScanDetailsExist;
        }

        /// <summary>
        /// Sets _driverScanDetails as a side effect; false means the lookup found nothing.
        /// </summary>
        private bool IsDriverScanDetailsExist(List<string> driverIds)
        {
            _driverScanDetails = GetDriverScanDetails(driverIds);
            if (_driverScanDetails == null || !_driverScanDetails.Any())
            {
                Logger.Info("Driver scan details not found. So installation will not continue");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Commands are rejected with SystemInRdpMode while a remote desktop session is connected.
        /// </summary>
        private bool IsRemoteConnected(RemoteCommandInfo commandInfo)
        {
            bool isInValidCommand = false;
            TdPrerequisiteInformation ??= IotServiceContainer.ServiceProvider.GetService(typeof(ITdPrerequisiteInfo)) as ITdPrerequisiteInfo;
            if (TdPrerequisiteInformation.IsRemoteConnected)
            {
                Logger.Info($"{Constants.LogPrefix}:Command with Name {commandInfo.Cmd} is not supported in RDP mode");
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.SystemInRdpMode.Code);
                isInValidCommand = true;
            }

            return isInValidCommand;
        }

        /// <summary>
        /// Both branches first remove any existing idle install job. Out of range, the download
        /// blocks until it finishes and then a fresh idle install job is registered; the true
        /// result tells the caller not to install now.
        /// </summary>
        private bool CheckAndScheduleOutOfRangeInstallation(RequestDetails requestDetails, string sessionId)
        {
            var startTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.DriverHasteStartTime).ConfigureAwait(false).GetAwaiter().GetResult();
            var endTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.DriverHasteEndTime).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!IotUtility.IsCurrentTimeBetweenTimeRange(startTime, endTime))
            {
                ResetScheduleJobForDriverInstallation();
                PerformDriversDownload(requestDetails, sessionId);
                ScheduleJobForDriverInstallation();
                return true;
            }
            ResetScheduleJobForDriverInstallation();
            return false;
        }

        /// <summary>
        /// Reports a failed install when the requested drivers are missing. The error is
        /// DriverNotAvailable, or UploadFailed when the upload reports success but gives no FusId.
        /// Reported progress is set to Completed at 100.
        /// </summary>
        private void SendTelemetryMessage(RemoteCommandInfo commandInfo)
        {
            Dictionary<string, object> details = new()
            {
                { "TestResult", TestResult.Failed }
            };
            List<DriverInstallationSts> driverInstallationStatuses = new List<DriverInstallationSts>();
            IotUtility.AddAndUpdateDriverStatusWithDefaultValue(driverInstallationStatuses, commandInfo.Prms);
            details["ApplicableDrvs"] = driverInstallationStatuses;
            var isUploadSuccess = _iotFileUploadManager.TryUploadClickFeed(commandInfo, out FusDetails fusDetails);
            Logger.Info($"File upload status: {isUploadSuccess}");
            var errorCode = IotCodeInformation.DriverNotAvailable.Code;
            if (string.IsNullOrEmpty(fusDetails?.FusId) && isUploadSuccess)
            {
                errorCode = IotCodeInformation.UploadFailedCode.Code;
            }
            _iotResponseHandler.UpdateReportedProperty(new RemoteCommandInfo
            {
                Cmd = commandInfo.Cmd,
                src = commandInfo.src,
                Status = RemoteScanStatus.Completed,
                Progress = "100"
            });
            _iotResponseHandler.SendMessageDeviceToCloud(new CommandResult
            {
                Cmd = commandInfo.Cmd,
                src = commandInfo.src,
                ErrorCode = errorCode,
                DtVersion = commandInfo.DtVersion.ToString(),
                FileToken = fusDetails?.FusId,
                Details = details,
                CaseNumber = string.Empty,
                TimeStamp = Extension.ToUnixTimeStamp(DateTime.Now)
            });
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
        }

        /// <summary>
        /// Closes an install with the given code, replacing success with UploadFailed when no
        /// upload ID is returned. Catalog commands update the catalog reported property; others
        /// update the command one. The shared filtered driver lists are cleared at the end.
        /// </summary>
        private void SendTelemetryMessageToTd(RemoteCommandInfo commandInfo, string errorCode)
        {
            var isUploadSuccess = _iotFileUploadManager.TryUploadClickFeed(commandInfo, out FusDetails fusDetailsInfo);
            Logger.Info($"File upload status: {isUploadSuccess}");

            Dictionary<string, object> details = new()
            {
                { "TestResult", TestResult.Failed }
            };

            // A null MessageResponse gives a null progress response, which is passed on to the
            // detail builder as is.
            DriverUpdateProgressResponse driverUpdateProgressResponse = (DriverUpdateProgressResponse)ScanningData.MessageResponse?.ResponseData;
            string fusId = fusDetailsInfo?.FusId;
            details = _iotUtility.AddingDriverDetailsInTelemetryMessage(details, driverUpdateProgressResponse, commandInfo);

            if (commandInfo.Cmd == RemoteScanCommand.CustomCatalog)
            {
                _iotResponseHandler.UpdateReportedPropertyfrDrvCat(new DrvCatInfo
                {
                    Status = RemoteScanStatus.Success
                });
            }
            else
            {
                _iotResponseHandler.UpdateReportedProperty(new RemoteCommandInfo
                {
                    Cmd = commandInfo.Cmd,
                    src = commandInfo.src,
                    Status = RemoteScanStatus.Success,
                    Progress = ScanningData.MessageResponse?.Progress.ToString()
                });
            }
            if (errorCode == IotCodeInformation.SuccessCode.Code && string.IsNullOrEmpty(fusId))
            {
                errorCode = IotCodeInformation.UploadFailedCode.Code;
            }
            _iotResponseHandler.SendMessageDeviceToCloud(new CommandResult
            {
                Cmd = commandInfo.Cmd,
                src = commandInfo.src,
                ErrorCode = errorCode,
                DtVersion = commandInfo.DtVersion.ToString(),
                FileToken = fusId,
                Details = details,
                CaseNumber = string.Empty,
                TimeStamp = Extension.ToUnixTimeStamp(DateTime.Now)
            });
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Success);
            FilteredDriverList.ValidDriverList = null;
            FilteredDriverList.InValidDriverList = null;
        }

        /// <summary>
        /// Removes the agent registration and blocks until the idle install scheduler is
        /// unregistered.
        /// </summary>
        private void ResetScheduleJobForDriverInstallation()
        {
            _iotAgent.UnregisterForEvent(Constants.SchedulerIDForDriverDownlaod, null);
            _dependentPluginObject.Schedular.UnRegisterAsync(Constants.SchedulerIDForDriverDownlaod).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The job fires on the idle-state trigger with a 30-minute interval and calls
        /// ScheduleDownloadedDriverInstallEvent.
        /// </summary>
        private void ScheduleJobForDriverInstallation()
        {
            Logger.Info("ScheduleDownloadedDriverInstallEvent Job");
            var schedulerConfiguration = new SchedulerConfiguration
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.IdleState,
                TimeIntervalInMinutes = 30
            };
            _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfiguration, Constants.SchedulerIDForDriverDownlaod).ConfigureAwait(false).GetAwaiter().GetResult();
            _iotAgent.RegisterForEvent(Constants.SchedulerIDForDriverDownlaod, ScheduleDownloadedDriverInstallEvent);
        }

        /// <summary>
        /// Idle-state job callback. It waits while a driver installation state exists or while
        /// states exist with none of them Idle. Outside the window it keeps the job unless pending
        /// commands take priority. Inside the window it removes the job and raises
        /// StartPassiveScanRunLaterEvent.
        /// </summary>
        private void ScheduleDownloadedDriverInstallEvent(object sender, EventManagerArgs e)
        {
            var appStateInfo = _dependentPluginObject.CentralDataStore.GetCurrentAppStateAsync().GetAsyncResult();
            if (appStateInfo?.Count > 0)
            {
                if (appStateInfo.Any(x => x.OperationType == EOperationType.DriverInstallation))
                {
                    Logger.Info("Driver download is still in progress");
                    return;
                }
            }
            // For example, states [Idle, FilesScan] pass because one Idle entry is enough; a null
            // or empty list also passes.
            if (appStateInfo?.Count > 0)
            {
                if (!appStateInfo.Any(x => x.OperationType == EOperationType.Idle))
                {
                    var stateOperation = appStateInfo.Select(stateInfo => stateInfo.OperationType);
                    var allActiveState = string.Join(",", stateOperation);
                    Logger.Info($"System busy with scan: {allActiveState}");
                    return;
                }
            }

            var startTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.DriverHasteStartTime).ConfigureAwait(false).GetAwaiter().GetResult();
            var endTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.DriverHasteEndTime).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!IotUtility.IsCurrentTimeBetweenTimeRange(startTime, endTime))
            {
                Logger.Info("Schedule is in out of range, skipping driver installation");
                // Pending commands take priority: the job is removed, the in-progress command is
                // queued again, and the queue is processed. Without pending commands the job stays
                // registered and fires again later.
                if (IotUtility.IsPendingCommandsAvailable(_iotDataAccess))
                {
                    Logger.Info($"Processing pending commands while installation scheduled in idle state");
                    ResetScheduleJobForDriverInstallation();
                    SwapInprogressCommandToCommand();
                    Task.Run(() => _iotManager.ProcessCommand());
                }
                return;
            }
            Logger.Info("ScheduleDownloadedDriverInstallEvent received");
            ResetScheduleJobForDriverInstallation();
            //Start startTime is in between range and no scan is in progress, start driver installation
            var eventInfo = new PassiveNotificationAgentEventInfo
            {
                EventType = PassiveNotificationAgentEventType.RunlaterDriverInstall,
            };
            Logger.Info("StartPassiveScanRunLaterEvent raised");
            var args = new EventManagerArgs(null)
            {
                EventName = "StartPassiveScanRunLaterEvent",
                Tag = eventInfo
            };
            Task.Run(() => _iotAgent.RaiseEvent("StartPassiveScanRunLaterEvent", this, args));
        }

        /// <summary>
        /// Raises the resume event under its fixed identifier string with the
        /// ScheduleInstallOnPluginStart type, without waiting.
        /// </summary>
        private void ResumeScheduleInstallationOnPluginStart()
        {
            var eventInfo = new PassiveNotificationAgentEventInfo
            {
                EventType = PassiveNotificationAgentEventType.ScheduleInstallOnPluginStart
            };
            Logger.Info("ResumeScheduleInstallationOnPluginStartEvent raised");
            var args = new EventManagerArgs(null)
            {
                EventName = "ACF07E4A-BA37-42EE-A960-0AA7588689D4",
                Tag = eventInfo
            };
            Task.Run(() => _iotAgent.RaiseEvent("ACF07E4A-BA37-42EE-A960-0AA7588689D4", this, args));
        }

        /// <summary>
        /// Blocks until the download of _driverScanDetails finishes, so the install job is
        /// registered only afterwards.
        /// </summary>
        private void PerformDriversDownload(RequestDetails requestDetails, string sessionId)
        {
            Logger.Info("Current time is not in scheduled range, driver download will continue");
            _dependentPluginObject.DriverManager.DownloadFilesAsync(requestDetails, sessionId, _driverScanDetails.ToList()).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Matches the requested IDs against all stored scan results, keeping the request order,
        /// and rebuilds the shared valid and invalid lists. Example: IDs [A, B] with only A stored
        /// gives result [A], valid [A], invalid [B]. An empty store returns an empty list and
        /// leaves the shared lists untouched.
        /// </summary>
        private IEnumerable<DriverScanDetails> GetDriverScanDetails(List<string> driverIds)
        {
            IEnumerable<DriverScanDetails> drivers = _dependentPluginObject.CentralDataStore.GetAllScanDriverDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            List<DriverScanDetails> driverScanDetails = new();
            if (drivers is null || !drivers.Any())
            {
                return driverScanDetails;
            }
            FilteredDriverList.InValidDriverList = new List<string>();
            FilteredDriverList.ValidDriverList = new List<string>();
            foreach (string driverId in driverIds)
            {
                var driverDetails = drivers?.FirstOrDefault(x => x.DriverId == driverId);
                if (driverDetails != null)
                {
                    driverScanDetails.Add(driverDetails);
                    FilteredDriverList.ValidDriverList.Add(driverId);
                }
                else
                {
                    FilteredDriverList.InValidDriverList.Add(driverId);
                }
            }
            return driverScanDetails;
        }

        /// <summary>
        /// Saves the catalog fields, then asks the driver manager to fetch the catalog. Only
        /// Downloaded or AlreadyExists go on to a blocking custom-catalog scan. This path uses the
        /// request ID as the session ID.
        /// </summary>
        private void VerifyDriverCatalogAndExecuteDriverCommand(RequestDetails requestDetails, RemoteCommandInfo commandInfo)
        {
            SaveCustomCatalogDetails(commandInfo);
            var sessionId = requestDetails.RequestId.ToString();
            var customCatalogRetryStatus = _dependentPluginObject.DriverManager.ProcessCustomCatalogAsync(requestDetails.ScanSource).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!customCatalogRetryStatus.EqualsAny(CustomCatalogRetryCodes.CatalogDownloaded, CustomCatalogRetryCodes.CatalogAlreadyExists))
            {
                // An invalid signature gets its own code; every other failure status is reported
                // as a catalog download failure.
                string errorCode = customCatalogRetryStatus.Equals(CustomCatalogRetryCodes.InvalidSignature) ? IotCodeInformation.InvalidCustomCatalogSignature.Code : IotCodeInformation.CatalogDownloadFailure.Code;
                _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, errorCode);
                // Resets the catalog stage so the next catalog command starts over.
                ScanningData.DrvCatStageInfo = DrvCatStage.Initialized;
                return;
            }
            _dependentPluginObject.DriverManager.ScanAsync(requestDetails, sessionId, catalogType: CatalogTypesForCustomXml.CustomCatalog).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocks a non-catalog install while the stored restart-required flag is set.
        /// </summary>
        private bool CanDriverInstallContinue(RemoteCommandInfo commandInfo)
        {
            bool isRestartRequired = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsTdSystemRestartRequired).GetAsyncResult().GetBoolValueFromString();
            if (isRestartRequired)
            {
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.SystemRestartRequiredCode.Code);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles the user's run-later choice. It needs an in-progress command and run-later
        /// arguments. Below the deferral limit it updates the retry count, deletes the command
        /// state and registers the run-later job; at or above the limit nothing is scheduled or
        /// sent.
        /// </summary>
        private void RunLater(BaseCommand message)
        {
            try
            {
                var command = _iotDataAccess.GetInProgressCommand();
                if (command == null || message.Arguments is not PassiveScanRunLaterArguments)
                {
                    Logger.Info("Failed to reschedule on RunLater click");
                    _iotResponseHandler.SendErrorResponse(null, IotCodeInformation.UnknownErrorCode.Code);
                    return;
                }
                Logger.Info("Attempting to run later. Command : " + message.Command);
                if (command.RetryCount < Constants.DefaultDeferralLimit)
                {
                    Logger.Info($"Scheduling RunLater job | Deferral Count : {command.RetryCount + 1} | Total Deferrals Allowed : {Constants.DefaultDeferralLimit}");
                    RemoteCommandInfo receivedCommand = JsonSerializer.Deserialize<RemoteCommandInfo>(command.Command);
                    _iotDataAccess.UpdateInProgressCommandRetryCount(false);
                    _iotDataAccess.DeleteCommandState(command.CommandType, receivedCommand.Cmd.ToString(), command.DtVersion);
                    RegisterRunLaterSchedular();
                }
            }
            catch (Exception ex)
            {
                IsPassiveScanScheduled = false;
                Logger.Error($"Error occurred while processing request." + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Same as ScheduleNotificationJobHandler, but for the run-later job. Both paths raise the
        /// same initiate event.
        /// </summary>
        private void ScheduleRunLaterJobHandler(object sender, EventManagerArgs e)
        {
            Logger.Info($"Event Triggered : {Constants.SchedulerForRunLaterNotificationJob}");
            if (!IsPassiveScanScheduled)
            {
                Logger.Warning("False event raised by scheduler");
                return;
            }
            Logger.Info("Initiating Passive Scan notification.");
            IsPassiveScanScheduled = false;
            var args = new EventManagerArgs(null)
            {
                EventName = "StartPassiveScanInitiateEvent"
            };
            Task.Run(() => _iotAgent.RaiseEvent("StartPassiveScanInitiateEvent", this, args));
            _iotAgent.UnregisterForEvent(Constants.SchedulerForRunLaterNotificationJob, ScheduleRunLaterJobHandler);
            _dependentPluginObject.Schedular.UnRegisterAsync(Constants.SchedulerForRunLaterNotificationJob);
        }

        /// <summary>
        /// Only TriggerScan, TriggerAndInstall and CustomCatalog are checked. When a restart is
        /// pending, catalog commands answer on the catalog channel and the other two on the normal
        /// channel, and validation stops.
        /// </summary>
        private bool HandleSystemRestartNotification(RemoteCommandInfo commandInfo)
        {
            if (commandInfo.Cmd != RemoteScanCommand.TriggerAndInstall 
                && commandInfo.Cmd != RemoteScanCommand.CustomCatalog 
                && commandInfo.Cmd != RemoteScanCommand.TriggerScan)
            {
                Logger.Info($"system restart check not required:{commandInfo.Cmd}");
                return false;
            }
            bool isResrtartRequired = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsTdSystemRestartRequired).GetAsyncResult().GetBoolValueFromString();
            if (!isResrtartRequired)
            {
                Logger.Info($"system restart check after installation: false");
                return false;
            }
            Logger.Info($"Reboot Notification Status:System Restart Required");
            switch (commandInfo.Cmd)
            {
                case RemoteScanCommand.TriggerScan:
                case RemoteScanCommand.TriggerAndInstall:
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.SystemRestartRequiredCode.Code);
                    break;
                case RemoteScanCommand.CustomCatalog:
                    _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, IotCodeInformation.SystemRestartRequiredCode.Code);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Even on a pre-execution failure, the reported property is set to Success with progress
        /// 100; catalog commands update the catalog property instead.
        /// </summary>
        private void UpdateUpdateReportedPropertyOnPreExecutionFailure(RemoteCommandInfo receivedCommand)
        {
            if (receivedCommand.Cmd == RemoteScanCommand.CustomCatalog)
            {
                DrvCatInfo drvCatInfo = new()
                {
                    Status = RemoteScanStatus.Success,
                };
                _iotResponseHandler.UpdateReportedPropertyfrDrvCat(drvCatInfo);
                return;
            }
            RemoteCommandInfo remoteCommandInfo = new()
            {
                Cmd = receivedCommand.Cmd,
                src = receivedCommand.src,
                DtVersion = receivedCommand.DtVersion,
                Progress = "100",
                Status = RemoteScanStatus.Success,
                Time = Extension.ToUnixTimeStamp(DateTime.Now)
            };
            _iotResponseHandler.UpdateReportedProperty(remoteCommandInfo);
        }

        /// <summary>
        /// First processes queued alerts so new cases exist, then keeps cases whose Unix-timestamp
        /// LastUpdatedOn is at most 60 seconds old. For example, a case updated 30 seconds ago is
        /// kept. An empty case list returns false without changing CreatedCaseDetails.
        /// </summary>
        private bool TryCaseCreationWhenAlertExist()
        {
            _dependentPluginObject.AlertManager.ProcessEnqueuedAlertsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            List<CaseDetails> caseDetailsList = _dependentPluginObject.CentralDataStore.GetCaseDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            if (caseDetailsList.Count == 0)
            {
                return false;
            }
            var caseInInterval = caseDetailsList.FindAll(x => !string.IsNullOrWhiteSpace(x.LastUpdatedOn) &&
            DateTime.Now.Subtract(Convert.ToInt64(x.LastUpdatedOn).ConvertToSystemDateTimeFromUnixTimeStamp()).TotalSeconds <= 60);
            // Stored so that GetCreatedCaseInfo can attach the case to a later failure result.
            ScanningData.CreatedCaseDetails = caseInInterval;
            return caseInInterval.Count > 0;
        }

        /// <summary>
        /// Returns an empty dictionary unless the source is UI, the code is CriticalAlertExistCode
        /// and cases were stored. Only the first case is attached, and the stored list is then
        /// cleared.
        /// </summary>
        private Dictionary<string, object> GetCreatedCaseInfo(RemoteCommandInfo commandInfo, IotCode iotErrorCode)
        {
            Dictionary<string, object> details = new();
            if (commandInfo.src != RemoteActionTriggerdSource.UI)
            {
                return details;
            }
            if (iotErrorCode != IotCodeInformation.CriticalAlertExistCode)
            {
                return details;
            }
            var caseDetailsList = ScanningData.CreatedCaseDetails;
            if (caseDetailsList == null || !caseDetailsList.Any())
            {
                return details;
            }
            details.Add("CaseInfo", caseDetailsList.FirstOrDefault());
            ScanningData.CreatedCaseDetails = null;
            return details;
        }

        /// <summary>
        /// Applies only to UI-sourced TriggerScan, TriggerAndInstall and CustomCatalog commands. No
        /// precheck error code lets the scan go ahead. An active AC-adapter retry (ServiceCount
        /// above 0) lets install and catalog commands go ahead. Otherwise the status is polled
        /// again; a lasting error is sent back, progress is reset, and true is returned.
        /// </summary>
        private bool HandleBdbPreCheckFailure(RemoteCommandInfo commandInfo)
        {
            bool isCommandHandledDueToBdbPreCheckFailure = false;
            if (commandInfo.src == RemoteActionTriggerdSource.UI)
            {
                if (commandInfo.Cmd == RemoteScanCommand.CustomCatalog || commandInfo.Cmd == RemoteScanCommand.TriggerAndInstall || commandInfo.Cmd == RemoteScanCommand.TriggerScan)
                {
                    var bdbPreCheckStatusString = _dependentPluginObject?.DriverManager?.GetCurrentBdbStateAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var driverPreCheckHasteErrorCode = IotUtility.GetIotErrorCodeFromBdbPreCheck(bdbPreCheckStatusString);
                    if (string.IsNullOrEmpty(driverPreCheckHasteErrorCode))
                    {
                        return false;
                    }
                    var appSettingServiceCnt = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.ServiceCount).ConfigureAwait(false).GetAwaiter().GetResult().GetIntFromString();
                    if (appSettingServiceCnt > 0)
                    {
                        // TriggerScan is not excused by a positive count and still goes through
                        // the recheck.
                        if (commandInfo.Cmd == RemoteScanCommand.CustomCatalog || commandInfo.Cmd == RemoteScanCommand.TriggerAndInstall)
                        {
                            return false;
                        }
                    }
                    bdbPreCheckStatusString = ReCheckBdbStatus(bdbPreCheckStatusString);
                    driverPreCheckHasteErrorCode = IotUtility.GetIotErrorCodeFromBdbPreCheck(bdbPreCheckStatusString);
                    if (string.IsNullOrEmpty(driverPreCheckHasteErrorCode))
                    {
                        return false;
                    }
                    if (commandInfo.Cmd == RemoteScanCommand.CustomCatalog)
                    {
                        _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, driverPreCheckHasteErrorCode);
                    }
                    else
                    {
                        _iotResponseHandler.SendErrorResponse(commandInfo, driverPreCheckHasteErrorCode);
                    }
                    _iotScanProgressHelper.InitializeMessageSegment(progressLevel: ScanProgress.InitializingScan);
                    isCommandHandledDueToBdbPreCheckFailure = true;
                }
            }
            Logger.Error($"BDB precheck handling: {isCommandHandledDueToBdbPreCheckFailure}");
            return isCommandHandledDueToBdbPreCheckFailure;
        }

        /// <summary>
        /// Polls up to 10 times, 30 seconds apart, while the status equals BDBPreCheckFailure,
        /// ignoring case; that is at most 300 seconds. The event is never signalled, so WaitOne
        /// acts as a fixed wait. The last fetched status is returned for the caller to check.
        /// </summary>
        private string ReCheckBdbStatus(string bdbPreCheckStatusString)
        {
            using AutoResetEvent autoResetEvent = new(false);
            for (byte i = 0; i < 10; i++)
            {
                Logger.Info($"Bdb status check, iteration - {i}");
                if (string.IsNullOrEmpty(bdbPreCheckStatusString))
                {
                    // A null or empty status means no precheck failure, so polling stops.
                    break;
                }
                if (!bdbPreCheckStatusString.Equals(EDriverUpdateErrorCode.BDBPreCheckFailure.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    break;
                }
                autoResetEvent.WaitOne(TimeSpan.FromSeconds(30));
                bdbPreCheckStatusString = _dependentPluginObject?.DriverManager?.GetCurrentBdbStateAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            return bdbPreCheckStatusString;
        }

        /// <summary>
        /// Defaults to the prompt-failed name, and switches to the timeout variant once the
        /// deferral limit is reached. TD origin overrides both: at the limit, a TD-originated
        /// command still gets RemoteActionRegisteredFailed.
        /// </summary>
        private static ENotificationName GetNotificationName(RemoteCommandInfo commandInfo, InProgressCommand inProgressCommand)
        {
            ENotificationName iotWacEvent = ENotificationName.RemoteActionPromptNotificationFailed;
            if (inProgressCommand != null && inProgressCommand.RetryCount >= Constants.DefaultDeferralLimit)
            {
                iotWacEvent = ENotificationName.RemoteActionPromptTimeoutNotificationFailed;
            }
            if (IsCommandOriginatedFromTd(commandInfo))
            {
                iotWacEvent = ENotificationName.RemoteActionRegisteredFailed;
            }
            return iotWacEvent;
        }

        private static bool IsCommandOriginatedFromTd(RemoteCommandInfo commandInfo)
        {
            return commandInfo.src == RemoteActionTriggerdSource.UI && commandInfo.OriginSrc == RemoteActionTriggerdSource.IOT;
        }

        /// <summary>
        /// Stores the command state as not shown, then raises an event named after the event type's
        /// enum name, carrying the command in the Tag, without waiting.
        /// </summary>
        private void RegisterEventToExecute(RemoteCommandInfo commandInfo, PassiveNotificationAgentEventType eventType)
        {
            _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString(), false);
            var eventInfo = new PassiveNotificationAgentEventInfo
            {
                CommandInfo = commandInfo,
                EventType = eventType
            };
            Logger.Info($"event raised for: {eventType}");
            var args = new EventManagerArgs(null)
            {
                EventName = eventType.ToString(),
                Tag = eventInfo
            };
            Task.Run(() => _iotAgent.RaiseEvent(eventType.ToString(), this, args));
        }
    }
}
