/*
 * Turns hardware diagnostics responses into status, telemetry and error messages for the remote
 * command stored as in progress. Invoke(MessageResponse) first checks for a SystemInformation
 * payload and caches it as enumeration data. Otherwise it reports an error, sends a throttled
 * progress update, or handles the final result at 100%. The error and completion paths deregister
 * scan progress and start a one-shot timer that terminates the diagnostics session. The band flags
 * and last-send time are instance state shared by Invoke, the throttling check and
 * ResetAllMessageSentFlags, and a Close parameter on Invoke(BaseCommand) clears them. For a failed
 * scan, the 100% handler blocks for up to a minute while failure alerts are processed on a
 * background task. The static recommendation event, subscribed in the constructor, releases that
 * wait through an AutoResetEvent.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.HardwareDiags;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.DiagsHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using static Torritix.DordeTor.Client.DiagsHelper.HardwareDiagsUtility;
using Timer = System.Timers.Timer;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    [SupportedOSPlatform("windows")]
    public class HardwareDiagsApi : BaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(HardwareDiagsApi));
        /// <summary>
        /// Time of the last progress send. MinValue means nothing has been sent since the last
        /// reset, and that blocks the seven-minute heartbeat.
        /// </summary>
        private DateTime successfulMessageSentTime = DateTime.MinValue;
        private readonly IIotResponseHandler _iotResponseHandler;
        /// <summary>
        /// A band's flag is set once its message has been sent, so later updates in that band are
        /// skipped. Entering a higher band also sets every lower flag and clears the higher ones.
        /// </summary>
        private bool is40To69PercentMessageSent = false;
        private bool is70To89PercentMessageSent = false;
        private bool is90To99PercentMessageSent = false;
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotFileUploadManager _iotFileUploadManager;
        private readonly IIoTEventHandlers _ioTEventHandlers;
        private readonly IDiagsHelper _hardwareDiagsHelper;
        /// <summary>
        /// Written by the recommendation event from its argument and read after the wait in
        /// Handle100PctResponse. It is cleared after each completed scan.
        /// </summary>
        bool isRecommendationAvailable = false;
        /// <summary>
        /// Starts unsignalled. It is set by the recommendation event and waited on after a failed
        /// scan.
        /// </summary>
        private readonly AutoResetEvent ev = new(false);
        /// <summary>
        /// Non-null while a termination is pending, so a second start is ignored until the timer
        /// fires and clears it.
        /// </summary>
        private Timer _terminateTimer;
        private IIotScanningData _scanningData;
        /// <summary>
        /// Static, so every instance shares this one lock.
        /// </summary>
        private static object _syncObj = new();
        private IIotScanningData ScanningData
        {
            get
            {
                //Note: Lazy loading causes DI issues in POC.              
                lock (_syncObj)
                {
                    // The service is resolved on the first read and kept. A missing service gives
                    // null through "as", and since ??= assigns only when the field is null, the
                    // lookup is retried on the next read.
                    _scanningData ??= IotServiceContainer.ServiceProvider.GetService(typeof(IIotScanningData)) as IIotScanningData;
                    return _scanningData;
                }

            }
        }
        public HardwareDiagsApi(IIotResponseHandler iotResponseHandler, IDependentPluginObject dependentPluginObject, IIotDataAccess iotDataAccess, IIotFileUploadManager iotFileUploadManager
                    , IMessageRouterManager messageRouterManager, IIoTEventHandlers ioTEventHandlers, IDiagsHelper hardwareDiagsHelper) : base(messageRouterManager)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotResponseHandler = iotResponseHandler;
            _iotDataAccess = iotDataAccess;
            _iotFileUploadManager = iotFileUploadManager;
            _ioTEventHandlers = ioTEventHandlers;
            _hardwareDiagsHelper = hardwareDiagsHelper;
            // The event is static, so the subscription references this instance. Removing the same
            // delegate before adding it leaves at most one copy.
            DiagsHelper.DiagsHelper.OnGetRecommendation -= OnGetRecommendationEvent;
            DiagsHelper.DiagsHelper.OnGetRecommendation += OnGetRecommendationEvent;
        }

        public override void Invoke(MessageResponse message)
        {
            try
            {
                // A SystemInformation payload is cached together with its enumeration result and
                // returns at once, so no stored command is needed for it.
                if (message.ResponseData is Torritix.DordeTor.Client.DomainModel.HardwareDiags.SystemInformation systemInformation)
                {
                    HardwareDiagsUtility.CachedEnumerationData = new EnumerationData()
                    {
                        systemInformation = systemInformation,
                        DiagCategories = _hardwareDiagsHelper.GetFinalEnumerationResult(systemInformation)
                    };
                    return;
                }
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                // With no stored command there is nothing to report against.
                if (inProgressCommand == null)
                {
                    return;
                }
                var commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                // A status string that does not parse becomes Unknown.
                commandInfo.Status = Enum.TryParse(inProgressCommand?.Status, out RemoteScanStatus statusvalue) ? statusvalue : RemoteScanStatus.Unknown;
                commandInfo.DtVersion = inProgressCommand.DtVersion;
                // Only exactly 100 counts as completion. Anything below it takes the progress
                // path.
                var scanCompleted = (message.Progress == 100);
                // Errors are checked first. A null payload at 100%, or any ErrorDetails, sends
                // ScanErrorCode; then progress is deregistered and termination is scheduled.
                if (ProcessErrorFromResponse(message, scanCompleted, commandInfo))
                {
                    _ioTEventHandlers.DeregisterHardwareScanProgressMessage();
                    this.StartHardwareDiagsTerminateTimer();
                    return;
                }

                if (scanCompleted)
                {
                    _ioTEventHandlers.DeregisterHardwareScanProgressMessage();
                    Handle100PctResponse(commandInfo, message);
                    // Cleared so the next scan starts with no recommendation, fresh band flags and
                    // no send time.
                    isRecommendationAvailable = false;
                    ResetAllMessageSentFlags();
                    this.StartHardwareDiagsTerminateTimer();
                }
                else
                {
                    // Negative progress is dropped without any message.
                    if (message.Progress < 0)
                    {
                        return;
                    }
                    //Note: Permitting percentage breakdown for sent messages to IOT..like (40) percents from(0-40), (70) percents from (40-70),(90) percents from (70-90) and (99) percents from (90-99) and (100) percents. 
                    if (DecideWhetherToSendMessageToIOTOrNot(message.Progress, successfulMessageSentTime))
                    {
                        // The send time is recorded before the send, so it drives the heartbeat
                        // even if the send throws.
                        successfulMessageSentTime = DateTime.Now;
                        _iotResponseHandler.SendStatusMessage(RemoteScanCommand.HardwareScan, RemoteScanStatus.InProgress, message.Progress, commandInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Logger.Error("Error occurred while processing message response " + ex.Message);
            }
        }
        public override void Invoke(BaseCommand message)
        {
            try
            {
                // Resets only when the parameters contain the exact pair ("Close", "Close"). The
                // pair comparison checks both the key and the value, so the value must equal the
                // string "Close". Parameters of another type fail the cast, and the error is
                // logged.
                if (message.Parameters != null && ((List<KeyValuePair<string, object>>)message.Parameters).Contains(new KeyValuePair<string, object>("Close", "Close")))
                {
                    ResetAllMessageSentFlags();
                }
            }
            catch (Exception ex)
            {
                this.Logger.Error("Error occurred while resetting flags " + ex.Message);
            }
        }
        private void Handle100PctResponse(RemoteCommandInfo commandInfo, MessageResponse message)
        {
            Logger.Debug($"Handling 100% Response | Command : {commandInfo.Cmd}");

            // With any other payload type this is null. The result then stays Inconclusive and
            // TestResult stays Pass.
            DiagsRunningInformation diagsRunningInfo = message.ResponseData as DiagsRunningInformation;
            Dictionary<string, object> resultDetails = new();
            EHwDiagScanResults hwFinalResult = EHwDiagScanResults.Inconclusive;
            try
            {
                resultDetails["TestResult"] = TestResult.Pass;

                if (diagsRunningInfo?.Scripts != null)
                {
                    hwFinalResult = _hardwareDiagsHelper.GetHWDiagResultKeyCategory(diagsRunningInfo.Scripts.ResultKey);
                }
                // A cancelled scan sends ScanCancelCode and returns, so there is no upload, no
                // telemetry and no database save.
                if (hwFinalResult == EHwDiagScanResults.Cancelled)
                {
                    resultDetails["TestResult"] = TestResult.UserAborted;
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ScanCancelCode.Code);
                    return;
                }
                else if (hwFinalResult == EHwDiagScanResults.Inprogress)
                {
                    // A scan still in progress at 100% is reported as ConnectionAbort, and
                    // processing goes on to the upload.
                    resultDetails["TestResult"] = TestResult.ConnectionAbort;
                }
                if (hwFinalResult == EHwDiagScanResults.Failed)
                {
                    resultDetails["TestResult"] = TestResult.Failed;
                    resultDetails["HwErrorList"] = _hardwareDiagsHelper.GetFailureErrorCodes(diagsRunningInfo);
                    // Failure alerts are processed in the background while this thread waits up to
                    // 60 seconds for the recommendation event. If it times out,
                    // isRecommendationAvailable stays false and no recommendation is added. A
                    // signal left from an earlier wait is cleared first.
                    ev.Reset();
                    Task.Run(() => ProcessHardwareFailureAlerts(commandInfo, message));
                    ev.WaitOne(60000);
                    if (isRecommendationAvailable)
                    {
                        // This blocks on the asynchronous store call. Distinct recommendation
                        // statuses are joined with commas, so statuses A, B, A give "A,B". A null
                        // list gives an empty string, and then no Recommendation key is added.
                        List<AlertDetails> alerts = _dependentPluginObject.CentralDataStore
                                                  .GetAlertsOfLastUpdatedBatchWithRecommendationAsync()
                                                  .ConfigureAwait(false)
                                                  .GetAwaiter()
                                                  .GetResult();
                        var RecommendationStatus = string.Join(",", alerts?.Select(x => x.AlertRecommendations.RecommendationStatus).Distinct() ?? []);
                        if (!string.IsNullOrWhiteSpace(RecommendationStatus))
                        {
                            resultDetails["Recommendation"] = RecommendationStatus;
                        }
                    }
                }

                // The upload is tried for every result that reaches here, pass or fail.
                var collectionResult = _iotFileUploadManager.TryUploadCollections(commandInfo, out FusDetails fusDetailsResponse);

                if (!collectionResult)
                {
                    Logger.Info("File Upload has not been attempted.");
                }

                string diagId = fusDetailsResponse?.FusId;

                // An error goes out only when an upload was attempted and gave no id. When no
                // upload was attempted, telemetry and Completed are still sent, with a null diag
                // id.
                if (string.IsNullOrEmpty(diagId) && collectionResult)
                {
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.UploadFailedCode.Code);
                }
                else
                {
                    Logger.Info("RemoteAction - Hardware Scan Completed, Result details: " + JsonSerializer.Serialize(resultDetails) + " ");
                    _iotResponseHandler.SendTelemetryMessage(commandInfo, diagId, resultDetails);
                    _iotResponseHandler.SendStatusMessage(RemoteScanCommand.HardwareScan, RemoteScanStatus.Completed, 100, commandInfo);
                }
                // Runs after both branches. If it rethrows, the exception is caught and logged
                // below.
                StoreHardwareDiagnosticInformation(commandInfo, message, diagsRunningInfo);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred at Handle100PctResponse method. " + ex.Message);
            }
        }

        private void StoreHardwareDiagnosticInformation(RemoteCommandInfo commandInfo, MessageResponse message, DiagsRunningInformation diagRunningInfo)
        {
            try
            {
                this.Logger.Info("Attempting to store Hardware Diagnostics information in database.");
                // Only commands from the Technical_Direct source are saved.
                if (commandInfo.src != RemoteActionTriggerdSource.Technical_Direct)
                {
                    this.Logger.Debug($"Command Information Source : {commandInfo.src}. Storing hardware scan result not required.");
                    return;
                }
                // The scan information is set on the static helper property and also passed to
                // both helper calls. The finally block sets it back to null on every exit.
                HardwareDiagsHelper.DiagnosticScanInformation = new()
                {
                    ScanSource = IotUtility.GetOriginScanSource(EScanSource.SA_Hardware_Diagnostics, commandInfo),
                    LaunchContext = ELaunchContext.StandaloneScanner,
                    DiagnosticFlowType = EDiagnosticFlowType.StartDiagnostics,
                };
                _hardwareDiagsHelper.ProcessErrorFromResponse(message, true, HardwareDiagsHelper.DiagnosticScanInformation);
                _hardwareDiagsHelper.SaveHardwareTestResult(diagRunningInfo, _dependentPluginObject.CentralDataStore, HardwareDiagsHelper.DiagnosticScanInformation);
            }
            catch (Exception ex)
            {
                this.Logger.Error($"Failed to save Hardware Diagnostics information to Database | Error : {ex.Message}");
                // Rethrown so that Handle100PctResponse logs it as well.
                throw;
            }
            finally
            {
                HardwareDiagsHelper.DiagnosticScanInformation = null;
            }
        }

        private void OnGetRecommendationEvent(object sender, bool e)
        {
            // With no stored command, neither the flag nor the signal changes, so a waiting thread
            // runs on to its timeout.
            if (_iotDataAccess.GetInProgressCommand() != null)
            {
                isRecommendationAvailable = e;
                ev.Set();
            }
        }

        private bool ProcessErrorFromResponse(MessageResponse response, bool isCompleted, RemoteCommandInfo commandInfo)
        {
            // A null payload is an error only at completion. During progress it passes on to the
            // band check.
            if (response.ResponseData == null && isCompleted)
            {
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ScanErrorCode.Code);
                return true;
            }

            if (response.ErrorDetails != null)
            {
                this.Logger.Error($"Error occurred while processing progress message. Error Details: {response.ErrorDetails.ToString()}");
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ScanErrorCode.Code);
                return true;
            }
            return false;
        }
        private bool DecideWhetherToSendMessageToIOTOrNot(int scanProgress, DateTime lastMessageSentTime)
        {
            //Note: Before 40% we don't want to print anything on the console.
            if (scanProgress < 40)
            {
                // Returning here, before the heartbeat check, means nothing at all is sent below
                // 40, however long the scan runs.
                return false;
            }

            //Note: To achieve 40%, 70%, 90%, 99%, 100% for special checkpoints only.
            bool isMessageSentBasedOnProgressInfo = false;
            // Example: 45 sends, 50 does not, 72 sends and marks 40–69 as sent, a later 60 does
            // not send, and 95 sends once.
            if (!this.is40To69PercentMessageSent && scanProgress >= 40 && scanProgress <= 69)
            {
                isMessageSentBasedOnProgressInfo = true;
                this.is40To69PercentMessageSent = true;
                this.is70To89PercentMessageSent = false;
                this.is90To99PercentMessageSent = false;
            }
            else if (!this.is70To89PercentMessageSent && scanProgress >= 70 && scanProgress <= 89)
            {
                isMessageSentBasedOnProgressInfo = true;
                this.is40To69PercentMessageSent = true;
                this.is70To89PercentMessageSent = true;
                this.is90To99PercentMessageSent = false;
            }
            else if (!this.is90To99PercentMessageSent && scanProgress >= 90 && scanProgress <= 99)
            {
                isMessageSentBasedOnProgressInfo = true;
                this.is40To69PercentMessageSent = true;
                this.is70To89PercentMessageSent = true;
                this.is90To99PercentMessageSent = true;
            }
            else if (scanProgress == 100)
            {
                isMessageSentBasedOnProgressInfo = true;
                ResetAllMessageSentFlags();
            }
            else
            {
                isMessageSentBasedOnProgressInfo = false;
            }

            //Note: To achieve 7 minutes heartbeat time only for the other percentages.
            if (!isMessageSentBasedOnProgressInfo)
            {
                // Example: after a send at 46%, an update at 55% arriving seven minutes later is
                // sent as a heartbeat, while one arriving after six minutes is not.
                var passTime = DateTime.Now.Subtract(lastMessageSentTime);
                // Seven or more minutes in all since the last send. A heartbeat needs at least one
                // earlier successful send.
                if (passTime.TotalMinutes >= 7 && successfulMessageSentTime != DateTime.MinValue)
                {
                    isMessageSentBasedOnProgressInfo = true;
                }
            }
            return isMessageSentBasedOnProgressInfo;
        }
        private void ResetAllMessageSentFlags()
        {
            this.is40To69PercentMessageSent = false;
            this.is70To89PercentMessageSent = false;
            this.is90To99PercentMessageSent = false;
            // Resetting the time to MinValue also stops heartbeats until a band message is sent
            // again.
            this.successfulMessageSentTime = DateTime.MinValue;
        }

        private bool ProcessHardwareFailureAlerts(RemoteCommandInfo commandInfo, MessageResponse message)
        {
            // Only Technical_Direct commands have their failure alerts processed.
            if (commandInfo == null || commandInfo.src != RemoteActionTriggerdSource.Technical_Direct)
            {
                Logger.Info("Hardware failure alert processing nor required for Non Td Source");
                return false;
            }
            // Unlike the database save, the scan source here is fixed rather than derived from the
            // command, and no flow type is set.
            DiagnosticScanInformation diagnosticScanInformation = new DiagnosticScanInformation
            {
                ScanSource = EScanSource.SA_Hardware_Diagnostics,
                LaunchContext = ELaunchContext.StandaloneScanner,
            };

            DiagsRunningInformation diagsRunningInfo = message.ResponseData as DiagsRunningInformation;
            Logger.Info("Trying to process remommendation and case creation");
            // This runs on a thread-pool task. The thread waiting in Handle100PctResponse is
            // released only by OnGetRecommendationEvent or by the timeout.
            _hardwareDiagsHelper.CheckforHardwareFailure(diagsRunningInfo, _dependentPluginObject.CentralDataStore,
                                                        _dependentPluginObject.AlertManager, _dependentPluginObject.NotificationManager, diagnosticScanInformation);
            return true;
        }

        private void StartHardwareDiagsTerminateTimer()
        {
            //Create and Start Timer.
            if (_terminateTimer == null)
            {
                // The interval converts IotConstants.TerminateCallIntervalinSecs to milliseconds,
                // so 30 seconds would give 30000.
                _terminateTimer = new Timer()
                {
                    Interval = TimeSpan.FromSeconds(IotConstants.TerminateCallIntervalinSecs).TotalMilliseconds,
                };
                _terminateTimer.Elapsed += OnTimerElapsed;
                _terminateTimer.Enabled = true;
                _terminateTimer.Start();
            }
        }

        /// <summary>
        /// Method to stop and dispose the terminate timer
        /// </summary>
        private void StopTimer()
        {
            // The null check makes repeated calls harmless.
            if (_terminateTimer != null)
            {
                Logger.Info($"Hardware diagnostics agent termination initiated at :{DateTime.Now}");
                _terminateTimer.Stop();
                _terminateTimer.Elapsed -= OnTimerElapsed;
                _terminateTimer.Dispose();
                _terminateTimer = null;
            }
        }
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped and cleared first, so it fires once and a later completion can
            // start a new one.
            StopTimer();
            TerminateSessionRequest terminateSessionRequest = new TerminateSessionRequest()
            {
                Reason = "Scan Completed",
                Request = new RequestDetails()
                {
                    ScanSource = EScanSource.Technical_Direct,
                    RequestId = ScanningData.ScanRequestId,
                    LaunchContext = ELaunchContext.StandaloneScanner,
                },
                TimeOutInSecs = 1
            };

            // Waits for termination synchronously, so the completion log is written after it
            // returns.
            _dependentPluginObject.HardwareDiagnostics.TerminateAsync(terminateSessionRequest).ConfigureAwait(false).GetAwaiter().GetResult();
            Logger.Info($"Hardware diagnostics termination done: {DateTime.Now}");
        }
    }
}
