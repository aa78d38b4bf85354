using CentralizedMessageRouter;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Processor;
using Torritix.DordeTor.Client.Plugin.Iot.Storage;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using static Torritix.DordeTor.Client.Plugin.Iot.Utility.IotCodeInformation;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    /// <summary>
    /// Handler for Driver Install API.
    /// </summary>
    public class DriverInstallApi : BaseHandler
    {

        /// <summary>
        /// Shared by every instance: guards the lazy ScanningData lookup and serialises
        /// download-status sends so the one-shot flags are tested and set together.
        /// </summary>
        private static object _syncObj = new object();
        #region Private fields

        /// <summary>
        /// Iot Response Handler
        /// </summary>
        private readonly IIotResponseHandler _iotResponseHandler;

        /// <summary>
        /// Gets or Sets Iot Utility
        /// </summary>
        private IIotUtility IotUtility { get; set; }

        /// <summary>
        /// Encapsulates Agent Functionalities
        /// </summary>
        private readonly IDependentPluginObject _dependentPluginObject;

        /// <summary>
        /// Contains method signature required for retrieving In progress command information using database.
        /// </summary>
        private readonly IIotDataAccess _iotDataAccess;

        /// <summary>
        /// File upload manager.
        /// </summary>
        private readonly IIotFileUploadManager _iotFileUploadManager;

        /// <summary>
        /// IoT Event handlers
        /// </summary>
        private readonly IIoTEventHandlers _ioTEventHandlers;

        /// <summary>
        /// Decides which TD progress values are worth sending, so the cloud receives progress in
        /// steps rather than on every update.
        /// </summary>
        private readonly IIotScanProgressHelper _iotScanProgressHelper;

        /// <summary>
        /// Boolean value that gets set when a telemetry message is already sent to IoT Hub...
        /// when cloud responds to same message again, to avoid sending another message to cloud
        /// </summary>
        private volatile bool isScanCompletedMessageSent = false;

        /// <summary>
        /// Prerequisite information for TD (Transmit to Torritix for later debugging if scan/upload/download fails)
        /// </summary>
        private ITdPrerequisiteInfo TdPrerequisiteInformation { get; set; }

        /// <summary>
        /// Boolean value that gets set when a telemetry message is already sent to IoT Hub...
        /// when cloud responds to same message again, to avoid sending another message to cloud
        /// </summary>
        private bool isDownloadCompletedMessageSent = false;

        /// <summary>
        /// Boolean value that gets set when a telemetry message is already sent to IoT Hub...
        /// when cloud responds to same message again, to avoid sending another message to cloud
        /// </summary>
        private bool isInstalledCompletedMessageSent = false;

        /// <summary>
        /// Logger instance
        /// </summary>
        ///

        private readonly ILogger Logger = LogManager.GetLogger(typeof(DriverInstallApi));
        /// <summary>
        /// Resolved on first use from the service container rather than injected; it stays null
        /// until ScanningData is first read.
        /// </summary>
        private IIotScanningData _scanningData;

        /// <summary>
        /// Gets or sets the scanning data.
        /// </summary>
        private IIotScanningData ScanningData
        {
            get
            {
                // The lock keeps two callers from both resolving the service; if the container has
                // no registration, it returns null and later reads retry the lookup.
                lock (_syncObj)
                {
                    if (_scanningData == null)
                    {
                        // The "as" cast yields null instead of throwing when the registered
                        // service is of another type.
                        _scanningData = IotServiceContainer.ServiceProvider.GetService(typeof(IIotScanningData)) as IIotScanningData;
                    }
                    return _scanningData;
                }
            }
        }

        /// <summary>
        /// Provides access to the core functionalities provided by the client framework
        /// </summary>
        private readonly IAgent _iotAgent;
        private readonly IIotProcessor _iotProcessor;

        #endregion

        #region Constructor


        /// <summary>
        /// Initializes a new instance of the <see cref="DriverInstallApi"/> class.
        /// </summary>
        ///
        /// <param name="iotResponseHandler">IoT response handler</param>
        /// <param name="dependentPluginObject">Encapsulates Agent Functionalities</param>
        /// <param name="iotDataAccess">IoT data access</param>
        /// <param name="iotFileUploadManager">IoTFile upload manager</param>
        /// <param name="messageRouterManager">message Router Manager</param>
        /// <param name="ioTEventHandlers">IoT event handler</param>
        /// <param name="iotScanProgressHelper">IoT scan progress helper</param>
        public DriverInstallApi(IIotResponseHandler iotResponseHandler, IDependentPluginObject dependentPluginObject,
            IIotDataAccess iotDataAccess, IIotFileUploadManager iotFileUploadManager, IMessageRouterManager messageRouterManager,
            IIoTEventHandlers ioTEventHandlers, IIotScanProgressHelper iotScanProgressHelper) : base(messageRouterManager)
        {

            _dependentPluginObject = dependentPluginObject;
            _iotResponseHandler = iotResponseHandler;
            _iotDataAccess = iotDataAccess;
            _iotFileUploadManager = iotFileUploadManager;
            _ioTEventHandlers = ioTEventHandlers;
            _iotScanProgressHelper = iotScanProgressHelper;
            // These services come from the static container, not the constructor, so any of them
            // is null if not registered and fails only when first used.
            TdPrerequisiteInformation = IotServiceContainer.ServiceProvider.GetService(typeof(ITdPrerequisiteInfo)) as ITdPrerequisiteInfo;
            IotUtility = IotServiceContainer.ServiceProvider.GetService(typeof(IIotUtility)) as IIotUtility;
            _iotAgent = IotServiceContainer.Agent;
            _iotProcessor = IotServiceContainer.ServiceProvider.GetService(typeof(IIotProcessor))
            as IIotProcessor;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// API invoker.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void Invoke(MessageResponse message)
        {
            try
            {
                // Every progress message is checked against the persisted in-progress command;
                // without one there is nothing to report, so the message is dropped.
                InProgressCommand commandInfo = _iotDataAccess.GetInProgressCommand();
                if (commandInfo is null)
                {
                    return;
                }
                Dictionary<string, object> details = new Dictionary<string, object>();
                details[TD_KeyConst.TestResult] = TestResult.Pass;
                RemoteCommandInfo objRemoteCommandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(commandInfo.Command);
                // A stored status that does not parse falls back to RequestReceived instead of
                // failing the whole message.
                objRemoteCommandInfo.Status = Enum.TryParse<RemoteScanStatus>(commandInfo.Status, out RemoteScanStatus remoteScanStatus) ? remoteScanStatus : RemoteScanStatus.RequestReceived;
                objRemoteCommandInfo.DtVersion = commandInfo.DtVersion;
                // A direct cast: a non-null ResponseData of another type throws here and ends up
                // in the catch below, which resets the flags.
                DriverUpdateProgressResponse? scanresponse = (DriverUpdateProgressResponse?)message.ResponseData;
                // Stored before the null check, so the latest message is kept even when it carries
                // no response data.
                ScanningData.MessageResponse = message;
                if (scanresponse == null)
                {
                    Logger.Info("Driver install scan response is null");
                    return;
                }

                int overallProgress = scanresponse.PercentageCompleted;
                // Compared below as a string against enum names, so the enum's member names and
                // the "DOWNLOADING" and "DOWNLOADED" literals must stay in step.
                string? DriverInstallationStatus = scanresponse.DriverInstallInfo.CurrentStage.ToString();
                Logger.Info("Current driver installation progress: " + DriverInstallationStatus);
                if (!scanresponse.IsCancelled && scanresponse.ErrorInfo is null)
                {
                    // Non-TD requests get at most one downloading and one downloaded status; TD
                    // requests get throttled install progress instead.
                    if (objRemoteCommandInfo.src != RemoteActionTriggerdSource.TD) // TD will not get download progress
                    {
                        // Serialises the check-then-set of the one-shot flags across concurrent
                        // progress messages.
                        lock (_syncObj)
                        {
                            SendDownloadStatus(DriverInstallationStatus, overallProgress, objRemoteCommandInfo);
                        }
                    }
                    else // send progress message to TD!
                    {
                        // Only values from 0 to 99 are forwarded; 100 is covered by the
                        // final-response handling below.
                        if (message.Progress >= 0 && message.Progress < 100 && _iotScanProgressHelper.IsProgressNeedToSend(message.Progress))
                        {
                            SendInstallProgressMessageToTd(RemoteScanCommand.Install, RemoteScanStatus.InstallInProgress, message.Progress, objRemoteCommandInfo);
                        }
                    }
                    if (scanresponse.IsFinalResponse)
                    {
                        // A final response that stops at Downloaded or Failure is handled as an
                        // error path, not as a completed install.
                        if (DriverInstallationStatus == EDriverInstallationStatus.Downloaded.ToString() || DriverInstallationStatus == EDriverInstallationStatus.Failure.ToString())
                        {
                            // When the processor takes over reporting for this case, the generic
                            // error response must not also be sent.
                            if (_iotProcessor.ProcessErrorTelemerytoTd(objRemoteCommandInfo, details, message, ScanningData, TdPrerequisiteInformation, DriverInstallationStatus))
                            {
                                ResetAllMessageSentFlags();
                                return;
                            }
                            _iotResponseHandler.SendErrorResponse(objRemoteCommandInfo, ScanErrorCode.Code);
                            _ioTEventHandlers.DeregisterDriverScanProgressMessage();
                            ResetAllMessageSentFlags();
                        }
                        else
                        {
                            switch (scanresponse.OperationCategory)
                            {
                                case EDriverOperationCategory.Download:
                                    Logger.Info("Driver download status:Download Completed");
                                    _iotResponseHandler.SendStatusMessage(RemoteScanCommand.Install, RemoteScanStatus.FileDownloaded, overallProgress, objRemoteCommandInfo);
                                    // The app-state removal is waited for, so its failures reach the catch below.
                                    _ = _dependentPluginObject.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DriverInstallation, EScanSource.DTC).GetAwaiter().GetResult();
                                    _ioTEventHandlers.DeregisterDriverScanProgressMessage();

                                    //Raising an event here to start the next in-progress command if any
                                    EventManagerArgs eventManagerArgs = new EventManagerArgs(null)
                                    {
                                        EventName = EventConstants.PassiveScanQueuedCommandProcessEvent.ToString(),
                                        Tag = commandInfo
                                    };
                                    Logger.Info("Raising PassiveScanQueuedCommandProcessEvent event");
                                    // Raised only after this command has deregistered its progress
                                    // handler, so the next queued command does not share it.
                                    _iotAgent.RaiseEvent(eventManagerArgs.EventName, this, eventManagerArgs);
                                    break;

                                case EDriverOperationCategory.Install:

                                    HandlePostInstallationCondition(objRemoteCommandInfo, details, scanresponse, message);
                                    break;
                            }
                        }

                    }
                }
                else
                {
                    // The completed flag stops a repeated final cancel or error response from
                    // being reported a second time.
                    if (!isInstalledCompletedMessageSent && scanresponse.IsFinalResponse)
                    {
                        HandleInstallationCancel(scanresponse, objRemoteCommandInfo, details, message);
                    }
                }


            }
            catch (Exception exp)
            {
                // Flags are reset on any exception so a failed message does not block status
                // messages for the next command.
                Logger.Error("Error occurred while processing response for Driver Install: " + exp.Message);
                ResetAllMessageSentFlags();
            }
        }

        /// <summary>
        /// Sends each of the two download statuses at most once per command, until
        /// ResetAllMessageSentFlags clears the flags; the caller must hold _syncObj.
        /// </summary>
        private void SendDownloadStatus(string? installationStatus, int overallProgress, RemoteCommandInfo commandInfo)
        {
            // The DOWNLOADING stage is reported as InternalProgress, not as a percentage update.
            if (!isScanCompletedMessageSent && string.Equals(installationStatus, "DOWNLOADING", StringComparison.InvariantCultureIgnoreCase))
            {                            
                _iotResponseHandler.SendStatusMessage(RemoteScanCommand.Install, RemoteScanStatus.InternalProgress, overallProgress, commandInfo);
                isScanCompletedMessageSent = true;
            }
            else if (!isDownloadCompletedMessageSent && string.Equals(installationStatus, "DOWNLOADED", StringComparison.InvariantCultureIgnoreCase))
            {
                _iotResponseHandler.SendStatusMessage(RemoteScanCommand.Install, RemoteScanStatus.FileDownloaded, overallProgress, commandInfo);
                isDownloadCompletedMessageSent = true;
            }
        }

        /// <summary>
        /// commandInfo defaults to null but is dereferenced at once, so callers must always pass
        /// it.
        /// </summary>
        private void SendInstallProgressMessageToTd(RemoteScanCommand cmd, RemoteScanStatus remoteCommandStatus, int? progress = null, RemoteCommandInfo? commandInfo = null)
        {
            // Catalog checks report only 0 or 100, so intermediate progress is suppressed for
            // them.
            if (commandInfo.src == RemoteActionTriggerdSource.TD && commandInfo.Cmd == RemoteScanCommand.CheckDriverCatalog)
            {
                // do nothing as driver catalog need send only progress 0 or 100.
            }
            else
            {
                _iotResponseHandler.SendStatusMessage(cmd, remoteCommandStatus, progress, commandInfo);
            }
        }

        /// <summary>
        /// Handles the post-installation condition.
        /// </summary>
        /// <param name="commandInfo">The command information.</param>
        /// <param name="details">The details.</param>
        /// <param name="driverUpdateProgressResponse">The scan response.</param>
        /// <param name="message">The message.</param>
        private void HandlePostInstallationCondition(RemoteCommandInfo? commandInfo, Dictionary<string, object> details, DriverUpdateProgressResponse? driverUpdateProgressResponse, MessageResponse message)
        {
            // Non-TD installs finish here with an upload and telemetry; TD installs are finished
            // by the processor.
            if (commandInfo.src != RemoteActionTriggerdSource.TD)
            {
                SendTelemetryMessage(commandInfo, details, driverUpdateProgressResponse, message);
            }
            else
            {
                _iotProcessor.HandlePostInstallationCondition(commandInfo, details, driverUpdateProgressResponse, message, TdPrerequisiteInformation, ScanningData);
            }
        }

        /// <summary>
        /// Sends the telemetry message based on the specified command information.
        /// </summary>
        /// <param name="commandInfo">The command information.</param>
        /// <param name="details">The details.</param>
        /// <param name="scanResponse">The scan response.</param>
        /// <param name="message">The message.</param>
        private void SendTelemetryMessage(RemoteCommandInfo? commandInfo, Dictionary<string, object> details,
            DriverUpdateProgressResponse? scanResponse, MessageResponse message)
        {
            string errorCode = SuccessCode.Code;
            // A missing token counts as an upload failure, whether the upload threw or returned
            // none.
            var isFileUploaded = _iotFileUploadManager.TryUploadClickFeed(commandInfo, out var fusDetails);

            Logger.Info($"File Upload status: {isFileUploaded}.");
            string scanFileToken = fusDetails?.FusId;
            if (String.IsNullOrEmpty(scanFileToken))
            {
                _iotResponseHandler.SendErrorResponse(commandInfo, UploadFailedCode.Code);
            }
            else //no need to pass remoteCommandStatus if errorinfo is present
            {
                details = IotUtility.AddingDriverDetailsInTelemetryMessage(details, scanResponse, commandInfo);
                // If not-applicable drivers were found, the install is reported with the unknown
                // error code even though its status is Completed.
                if (details.ContainsKey(TD_KeyConst.NotApplicableDrivers))
                {
                    errorCode = UnknownErrorCode.Code;
                }
                _iotResponseHandler.SendTelemetryMessage(commandInfo, scanFileToken, details, null, errorCode);
                _iotResponseHandler.SendStatusMessage(RemoteScanCommand.Install, RemoteScanStatus.Completed, message.Progress, commandInfo);                
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
                _ioTEventHandlers.DeregisterDriverScanProgressMessage();
            }

            // Set and then cleared by the reset call just below, so it does not carry over to the
            // next command.
            isInstalledCompletedMessageSent = true;
            ResetAllMessageSentFlags();
        }

        /// <summary>
        /// Sends the telemetry message to TD.
        /// </summary>
        /// <param name="commandInfo">The command information.</param>
        /// <param name="details">The details.</param>
        /// <param name="scanResponse">The scan response.</param>
        /// <param name="message">The message.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="status">The status.</param>
        private void SendTelemetryMessageToTd(RemoteCommandInfo? commandInfo, Dictionary<string, object> details,
            DriverUpdateProgressResponse? scanResponse, MessageResponse message, string errorCode, RemoteScanStatus status)
        {
            Logger.Info(">> SendTelemetryMessageToTd");
            var isFileUploaded = _iotFileUploadManager.TryUploadClickFeed(commandInfo, out var fusDetails);
            Logger.Info($"File Upload status: {isFileUploaded}");
            string scanFileToken = fusDetails?.FusId;
            // The reported property is updated before the device-to-cloud result, and catalog
            // checks use their own property shape.
            details = IotUtility.AddingDriverDetailsInTelemetryMessage(details, scanResponse, commandInfo);
            if (commandInfo.Cmd == RemoteScanCommand.CheckDriverCatalog)
            {
                _iotResponseHandler.UpdateReportedPropertyfrDrvCat(new DrvCatInfo() { Status = status});
            }
            else
            {
                _iotResponseHandler.UpdateReportedProperty(new RemoteCommandInfo()
                {
                    Cmd = commandInfo.Cmd,
                    src = commandInfo.src,
                    Status = status,
                    Progress = message.Progress.ToString()
                });
            }

            // An upload failure replaces only a success code; an error code passed in, such as a
            // cancellation, is kept.
            if (errorCode == SuccessCode.Code && String.IsNullOrEmpty(scanFileToken) && isFileUploaded == true)
            {
                errorCode = UploadFailedCode.Code;
            }
            _iotResponseHandler.SendMessageDeviceToCloud(new CommandResult
            {
                Cmd = commandInfo.Cmd,
                src = commandInfo.src,
                ErrorCode = errorCode,
                DtVersion = commandInfo.DtVersion.ToString(),
                FileToken = scanFileToken,
                Details = details,
                CaseNumber = string.Empty,
                TimeStamp = DateTime.Now.ToUnixTimeStamp()
            });
            _ioTEventHandlers.DeregisterDriverScanProgressMessage();
            isInstalledCompletedMessageSent = true;
            ResetAllMessageSentFlags();
            // TD results end Completed, as the non-TD path does. This starts the next queued
            // command, so it comes last.
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
        }

        /// <summary>
        /// Processes the error from the response.
        /// </summary>
        /// <param name="scanresponse">The scan response.</param>
        /// <param name="commandInfo">The command information.</param>
        private void ProcessErrorFromResponse(DriverUpdateProgressResponse scanresponse, RemoteCommandInfo? commandInfo)
        {
            // The same condition that led to the cancel path, so an error response is always sent
            // on the non-TD path.
            if (scanresponse.ErrorInfo is not null || scanresponse.IsCancelled)
            {
                Logger.Error("Error occurred while processing driver install progress message");
                _iotResponseHandler.SendErrorResponse(commandInfo, ScanErrorCode.Code);
            }
        }

        /// <summary>
        /// Handles the installation cancel.
        /// </summary>
        /// <param name="scanresponse">The scan response.</param>
        /// <param name="commandInfo">The command information.</param>
        /// <param name="details">The details.</param>
        /// <param name="message">The message.</param>
        private void HandleInstallationCancel(DriverUpdateProgressResponse scanresponse, RemoteCommandInfo? commandInfo, Dictionary<string, object> details, MessageResponse message)
        {
            if (commandInfo.src != RemoteActionTriggerdSource.TD)
            {
                ProcessErrorFromResponse(scanresponse, commandInfo);
                // Changes only the local dictionary, which is not sent on this path.
                details[TD_KeyConst.TestResult] = TestResult.Fail;
                _ioTEventHandlers.DeregisterDriverScanProgressMessage();
                return;
            }
            // Other TD commands that are cancelled produce no message and keep their progress
            // handler registered.
            switch (commandInfo.Cmd)
            {
                case RemoteScanCommand.Install:
                    SendTelemetryMessageToTd(commandInfo, details, scanresponse, message, UnknownErrorCode.Code, RemoteScanStatus.UserCancelled);
                    break;
                case RemoteScanCommand.CheckDriverCatalog:
                    _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, UnknownErrorCode.Code);
                    _ioTEventHandlers.DeregisterDriverScanProgressMessage();
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Also clears the shared static filtered driver lists, so state left from one command is
        /// not used by the next.
        /// </summary>
        private void ResetAllMessageSentFlags()
        {
            isScanCompletedMessageSent = false;
            isDownloadCompletedMessageSent = false;
            isInstalledCompletedMessageSent = false;
            FilteredDriverList.ValidDriverList = null;
            FilteredDriverList.InValidDriverList = null;
        }
        #endregion
    }
}
