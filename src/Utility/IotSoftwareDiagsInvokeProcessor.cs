/*
 * Turns progress and result messages from a software diagnostics API into status, error and
 * telemetry messages for IoT. ApiInvokeProcessor reads the stored in-progress command and sends an
 * error response on failure. Otherwise it works out a progress value, which for Security commands
 * is built from weighted scan stages, and throttles in-progress status messages with the bucket
 * flags and a send timestamp. When a redirect response ends the scan, it starts a one-shot
 * terminate timer and sends telemetry, runs the file upload and sends a Completed status.
 * Completion or error deregisters the progress listener and resets the shared throttle state for
 * the next scan.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Class to process the response received from API
    /// </summary>
    public class IotSoftwareDiagsInvokeProcessor : IIotSoftwareDiagsInvokeProcessor
    {
        /// <summary>
        /// Represents is 0 to 25% of progress message sent
        /// </summary>
        private bool _is0To25PercentMessageSent;

        /// <summary>
        /// Represents is 25 to 50% of progress message sent
        /// </summary>
        private bool _is25To50PercentMessageSent;

        /// <summary>
        /// Represents is 50 to 75% of progress message sent
        /// </summary>
        private bool _is50To75PercentMessageSent;

        /// <summary>
        /// Represents is 75 to 99% of progress message sent
        /// </summary>
        private bool _is75To99PercentMessageSent;

        /// <summary>
        /// Sends the error, in-progress status, Completed status and telemetry messages built in
        /// this class.
        /// </summary>
        private readonly IIotResponseHandler _iotResponseHandler;

        /// <summary>
        /// SRE response data
        /// </summary>
        private SreResponseData _sreResponseData;

        /// <summary>
        /// Represents the logger
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(IotSoftwareDiagsInvokeProcessor));

        /// <summary>
        /// Represents dependent plugin object instance
        /// </summary>
        private readonly IDependentPluginObject _dependentPluginObject;

        /// <summary>
        /// Uploads collections at scan completion; the FusId from its FusDetails goes into the
        /// telemetry message.
        /// </summary>
        private readonly IIotFileUploadManager _iotFileUploadManager;

        /// <summary>
        /// Represents the iot data access object.
        /// </summary>
        private readonly IIotDataAccess _iotDataAccess;
        /// <summary>
        /// Its DeregisterSoftwareScanProgressMessage is called whenever a scan ends, on an error
        /// response or after the completion telemetry.
        /// </summary>
        private readonly IIoTEventHandlers _ioTEventHandlers;

        /// <summary>
        /// Holds the FixPup stage and the cached virus scan response, and is flushed after
        /// completion telemetry is sent.
        /// </summary>
        private readonly IIotScanningData _scanningData;
        /// <summary>
        /// Raises the event that hands a FixPup cron scan on to its next stage instead of sending
        /// telemetry.
        /// </summary>
        private readonly IAgent _iotAgent;
        // Timer for SA termination
        private Timer _terminateTimer;
        /// <summary>
        /// Time of the last in-progress message sent; MinValue means none since the last reset,
        /// which turns off the 7-minute resend rule.
        /// </summary>
        DateTime successfulMessageSentTime = DateTime.MinValue;

        /// <summary>
        /// Percentage weights of the Security scan stages; STAGE1 to STAGE5 add up to 45 and STAGE6
        /// adds 45 more, 90 in all. Lookups use the upper-cased stage name, so a stage outside
        /// these six keys throws, and ApiInvokeProcessor's catch logs it.
        /// </summary>
        private readonly Dictionary<string, double> SREPercentage = new()
        {
            { "STAGE1", 9 },
            { "STAGE2", 13.5 },
            { "STAGE3", 6.3 },
            { "STAGE4", 7.2 },
            { "STAGE5", 9 },
            { "STAGE6", 45 }
        };

        #region Constructor

        /// <summary>
        /// Initialize an instance of <see cref="IotSoftwareDiagsInvokeProcessor"/> class
        /// </summary>
        public IotSoftwareDiagsInvokeProcessor(IIotResponseHandler iotResponseHandler,
                                        IDependentPluginObject dependentPluginObject,
                                        IIotFileUploadManager iotFileUploadManager,
                                        IIotDataAccess iotDataAccess,
                                        IIoTEventHandlers ioTEventHandlers,
                                        IIotScanningData scanningData)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotFileUploadManager = iotFileUploadManager;
            _iotResponseHandler = iotResponseHandler;
            _iotDataAccess = iotDataAccess;
            _ioTEventHandlers = ioTEventHandlers;
            _scanningData = scanningData;
            // The agent is read from the static service container once, when the object is built.
            _iotAgent = IotServiceContainer.Agent;
        }

        #endregion Constructor

        #region API EVENT HANDLER

        /// <summary>
        /// Method to Handle event response sent by API
        /// </summary>
        /// <param name="response">type of <see cref="MessageResponse"/></param>
        public void ApiInvokeProcessor(MessageResponse response)
        {
            // Every exception, from JSON parsing, a stage lookup or a send, is logged here and not
            // rethrown to the caller.
            try
            {
                // A null command means there is no scan to report on, so nothing is sent.
                InProgressCommand requestCommand = _iotDataAccess.GetInProgressCommand();
                if (requestCommand == null)
                {
                    Logger.Error($"Failed to send progress response, as command object is null");
                    return;
                }

                // The command is stored as JSON and its status as text; a status that does not
                // parse as RemoteScanStatus becomes Unknown.
                RemoteCommandInfo commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(requestCommand.Command);
                commandInfo.Status = Enum.TryParse(typeof(RemoteScanStatus), requestCommand.Status, out object value) ? (RemoteScanStatus)value : RemoteScanStatus.Unknown;
                commandInfo.DtVersion = requestCommand.DtVersion;

                // On an API error the scan ends: the scan error code is sent, progress updates
                // stop and the throttle state is cleared so the next scan starts fresh.
                if (response.ErrorDetails != null)
                {
                    _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ScanErrorCode.Code);

                    _ioTEventHandlers.DeregisterSoftwareScanProgressMessage();
                    ResetSoftwareScanFlags();

                    return;
                }

                // Null when ResponseData is not an SreResponseData, which turns off the
                // in-progress branch and the completion telemetry.
                _sreResponseData = response.ResponseData as SreResponseData;

                // Security commands with SRE data use the stage-weighted value rounded to an int;
                // other commands use the API's own Progress.
                int iAPIProgress = (_sreResponseData != null && !string.IsNullOrEmpty(commandInfo.Cmd.ToString()) && "Security".EqualsIgnoreCase(commandInfo.Cmd.ToString()))
                                    ? Convert.ToInt32(GetCurrentProgressForSecurity(_sreResponseData)) : response.Progress;

                Logger.Info($"{_sreResponseData?.Command} progress is {response.Progress}");

                // Progress is checked first, so the throttle is consulted only for values below
                // 100; a redirect response is never sent as an in-progress status.
                if ((iAPIProgress >= 0 && iAPIProgress < 100) &&
                    (DecideWhetherToSendMessageToIOTOrNot(iAPIProgress, successfulMessageSentTime)) &&
                    (_sreResponseData != null && !_sreResponseData.IsRedirectRequired))
                {
                    _iotResponseHandler.SendStatusMessage(commandInfo.Cmd,
                                                           RemoteScanStatus.SoftwareScanStarted,
                                                           iAPIProgress,
                                                           commandInfo);
                    // Stamping the send time here drives the 7-minute resend in
                    // DecideWhetherToSendMessageToIOTOrNot.
                    successfulMessageSentTime = DateTime.Now;

                    return;
                }

                // Scans below 100 stop here, so neither the terminate timer nor the upload runs
                // until they finish; only a redirect ends a scan other than Security earlier.
                if (iAPIProgress < 100 && (commandInfo.Cmd == RemoteScanCommand.Security || _sreResponseData?.IsRedirectRequired != true))
                {
                    return;
                }

                // Reached when progress is 100 or more, or when a scan other than Security gets a
                // redirect below 100.
                StartSoftwareDiagsTerminateTimer();

                SendTelemetryMessageOnScanComplete(_sreResponseData, commandInfo);
            }
            catch (Exception e)
            {
                Logger.Error($"Error occurred while processing message response {e.Message}");
            }
        }

        /// <summary>
        /// Returns 0 to 100 from the stage fields. STAGE6 in progress with MaxValue 30 gives
        /// round(45 + 30) = 75, so MaxValue counts as percentage points. A completed STAGE3 gives
        /// round(9 + 13.5 + 6.3) = 29. Another completed stage gives only its own share: STAGE2
        /// with CurrValue 5 of MaxValue 10 gives round(0.5 × 13.5) = 7. Completed STAGE6 or no
        /// stage gives 90, and a redirect gives 100.
        /// </summary>
        private double GetCurrentProgressForSecurity(SreResponseData sreResponseData)
        {
            double iProgress = 0;

            string strScanStage = string.IsNullOrEmpty(sreResponseData.ScanStage) ? string.Empty : sreResponseData.ScanStage.ToUpper();
            // The MaxValue > 0 check keeps a STAGE6 message without a maximum out of this branch.
            if (!string.IsNullOrEmpty(strScanStage) && strScanStage == "STAGE6" && "inprogress".Equals(sreResponseData.StageStatus, StringComparison.CurrentCultureIgnoreCase)
                && sreResponseData.MaxValue > 0)
            {
                iProgress = Math.Round(SREPercentage["STAGE1"] +
                            SREPercentage["STAGE2"] +
                            SREPercentage["STAGE3"] +
                            SREPercentage["STAGE4"] +
                            SREPercentage["STAGE5"] +
                            sreResponseData.MaxValue);
            }
            else if (!string.IsNullOrEmpty(sreResponseData.StageStatus) && sreResponseData.StageStatus.Equals("completed", StringComparison.CurrentCultureIgnoreCase))
            {
                if (!string.IsNullOrEmpty(strScanStage) && strScanStage != "STAGE6")
                {
                    if (strScanStage == "STAGE3")
                    {
                        iProgress = Math.Round(
                            SREPercentage["STAGE1"] +
                            SREPercentage["STAGE2"] +
                            SREPercentage[sreResponseData.ScanStage.ToUpper()]
                            );
                    }
                    else
                    {
                        // iProgress is still 0 here, so earlier stages' weights are not added in.
                        iProgress = Math.Round(iProgress
                            +
                            (sreResponseData.CurrValue / sreResponseData.MaxValue) *
                            SREPercentage[sreResponseData.ScanStage.ToUpper()]);
                    }
                }
                else
                {
                    // 90 equals the sum of all six stage weights.
                    iProgress = 90;
                }
            }
            else if (sreResponseData.IsRedirectRequired)
            {
                // 100 sends ApiInvokeProcessor on to the completion path.
                iProgress = 100;
            }
            return iProgress;
        }

        #endregion API EVENT HANDLER

        #region Software Diags Receiver

        /// <summary>
        /// Clear software scan Flags
        /// </summary>
        public void ResetSoftwareScanFlags()
        {
            // Called after an error, after completion telemetry, and when the throttle sees 100
            // with a redirect.
            _is0To25PercentMessageSent = false;
            _is25To50PercentMessageSent = false;
            _is50To75PercentMessageSent = false;
            _is75To99PercentMessageSent = false;
            successfulMessageSentTime = DateTime.MinValue;
        }

        /// <summary>
        /// method to start timer.
        /// </summary>
        private void StartSoftwareDiagsTerminateTimer()
        {
            // The timer is created only when none exists, so repeated completion messages do not
            // start a second one.
            if (_terminateTimer == null)
            {
                _terminateTimer = new Timer()
                {
                    Interval = TimeSpan.FromSeconds(IotConstants.TerminateCallIntervalinSecs).TotalMilliseconds //10 minutes
                };
                // OnTimerElapsed stops and disposes the timer on its first tick, so it fires only
                // once.
                _terminateTimer.Elapsed += OnTimerElapsed;
                _terminateTimer.Enabled = true;
                //Start timer
                _terminateTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        private void StopTimer()
        {
            // Unsubscribing, disposing and nulling lets a later StartSoftwareDiagsTerminateTimer
            // create a new timer.
            if (_terminateTimer != null)
            {
                Logger.Debug($"software diagnostics agent termination initiated at :{DateTime.Now}");
                _terminateTimer.Stop();
                _terminateTimer.Elapsed -= OnTimerElapsed;
                _terminateTimer.Dispose();
                _terminateTimer = null;
            }
        }

        /// <summary>
        /// Method to handle elapsed timer.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            //Stop and Dispose Timer
            StopTimer();
            // Runs on a timer thread and blocks until the asynchronous termination finishes.
            _dependentPluginObject.SreDiagnostics.TerminateSoftwareDiagsProcessAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            Logger.Debug($"Software diagnostics termination done: {DateTime.Now}");
        }

        /// <summary>
        /// Method to send Telemetry message on scan complete
        /// </summary>
        /// <param name="sreResponseData">Instance of <see cref="SreResponseData"/></param>
        /// <param name="commandInfo"><see cref="RemoteCommandInfo"/> information of scan</param>
        private void SendTelemetryMessageOnScanComplete(SreResponseData sreResponseData, RemoteCommandInfo commandInfo)
        {
            // Completion handling runs only on a redirect response; otherwise nothing is sent.
            if (sreResponseData == null || !sreResponseData.IsRedirectRequired) return;

            // A cron FixPup in its SecurityScan stage keeps the response for the next stage and
            // raises the agent event. It returns before any upload or telemetry, and the progress
            // listener and flags stay as they are.
            if ((commandInfo.src == RemoteActionTriggerdSource.RemoteVirusScanCron && commandInfo.Cmd == RemoteScanCommand.FixPupScan) && _scanningData.CurrentFixPupStage == FixPupStage.SecurityScan)
            {
                _scanningData.VirusScanResponseData = sreResponseData;
                Logger.Debug($"Not sending telemetry as FixPup current stage: {_scanningData.CurrentFixPupStage}");
                
                var eventData = new EventManagerArgs(null)
                {
                    EventName= "035E68FF-FAF0-47E7-861C-A55A664FAB5E",
                    Tag = null
                };
                _iotAgent.RaiseEvent("035E68FF-FAF0-47E7-861C-A55A664FAB5E", this, eventData);
                return;
            }
            else if ((commandInfo.src == RemoteActionTriggerdSource.RemoteVirusScanCron 
                    && commandInfo.Cmd == RemoteScanCommand.FixPupScan) 
                    && _scanningData.CurrentFixPupStage == FixPupStage.FixPup) 
            {
                // In the FixPup stage the response is cached too, and the normal completion path
                // continues.
                _scanningData.VirusScanResponseData = sreResponseData;
            }
                
            Logger.Info("IOT: Proceeding for the file upload...");
            // fusDetails may be null, so its FusId is read with a null check below.
            bool isFileUploaded = _iotFileUploadManager.TryUploadCollections(commandInfo, out FusDetails fusDetails);
            if (!isFileUploaded)
            {
                Logger.Info("File Upload has not been attempted.");
            }
            
            string strFusId = fusDetails?.FusId;
            Dictionary<string, object> dataDictionary = new Dictionary<string, object>();
            // Only ThreatDefenseScan and FixPupScan add scan details; every other command sends
            // just the empty dictionary.
            switch (commandInfo.Cmd)
            {
                case RemoteScanCommand.ThreatDefenseScan:
                    dataDictionary = GetSecurityScanInfo(commandInfo, _dependentPluginObject.CentralDataStore);
                    break;

                case RemoteScanCommand.FixPupScan:
                    dataDictionary = GetFixPupScanInfo(commandInfo, _dependentPluginObject.CentralDataStore, _iotDataAccess);
                    break;
            }

            //send telemetry message status to Send message response handler
            string strErrCode = string.Empty;
            // A missing FusId counts as a failed upload only when an upload was attempted.
            if (string.IsNullOrWhiteSpace(strFusId) && isFileUploaded)              //if fusId empty but file uplod attempted then Error code will be sent
            {
                strErrCode = IotCodeInformation.UploadFailedCode.Code;
            }

            //this telemetry message is sent with the successfull status code
            if (dataDictionary.ContainsKey("UnAvailablePup"))
            {
                // Set after the upload check, so this code replaces UploadFailedCode when both
                // apply.
                strErrCode = IotCodeInformation.InvalidPupRemoval.Code;
            }

            // Telemetry is sent before the Completed status at 100, and cleanup comes after both,
            // so progress updates stop only once the results are out.
            _iotResponseHandler.SendTelemetryMessage(commandInfo, strFusId, dataDictionary, errorCode: strErrCode);
            _iotResponseHandler.SendStatusMessage(commandInfo.Cmd,
                                                  RemoteScanStatus.Completed,
                                                  100,
                                                  commandInfo);

            _ioTEventHandlers.DeregisterSoftwareScanProgressMessage();
            ResetSoftwareScanFlags();
            _scanningData?.FlushFixPupCachedData();
        }

        /// <summary>
        /// Returns true at most once per progress bucket. A higher bucket also marks every lower
        /// one, so 30 then 20 sends only for 30. A value of 75 falls into the 50 to 75 bucket first
        /// if that bucket has not fired. Progress below 1 never sends.
        /// </summary>
        private bool DecideWhetherToSendMessageToIOTOrNot(int scanProgress, DateTime lastMessageSentTime)
        {
            if (scanProgress < 1)
            {
                return false;
            }

            bool sendMessageToIOT;

            // Progress-based message sending
            int progress = scanProgress;

            // progress is at least 1 here, so this bucket covers 1 to 24.
            if (!_is0To25PercentMessageSent && progress >= 0 && progress <= 24)
            {
                sendMessageToIOT = true;
                _is0To25PercentMessageSent = true;
            }
            else if (!_is25To50PercentMessageSent && progress >= 25 && progress <= 49)
            {
                sendMessageToIOT = true;
                _is0To25PercentMessageSent = true;
                _is25To50PercentMessageSent = true;
            }
            else if (!_is50To75PercentMessageSent && progress >= 50 && progress <= 75)
            {
                sendMessageToIOT = true;
                _is0To25PercentMessageSent = true;
                _is25To50PercentMessageSent = true;
                _is50To75PercentMessageSent = true;
            }
            else if (!_is75To99PercentMessageSent && progress >= 75 && progress <= 99)
            {
                sendMessageToIOT = true;
                _is0To25PercentMessageSent = true;
                _is25To50PercentMessageSent = true;
                _is50To75PercentMessageSent = true;
                _is75To99PercentMessageSent = true;
            }
            else if (progress == 100)
            {
                sendMessageToIOT = false;

                if (_sreResponseData.IsRedirectRequired)
                {
                    // Message NOT for IOT
                    ResetSoftwareScanFlags();
                }
            }
            else
            {
                sendMessageToIOT = false;
            }

            // When no bucket fires, a message still goes out once 7 or more minutes have passed
            // since the last progress message sent. While no message has been sent yet
            // (successfulMessageSentTime is MinValue), it never does.
            if (!sendMessageToIOT)
            {
                // Time-based message sending
                TimeSpan timeElapsedSinceLastMessageSending = DateTime.Now.Subtract(lastMessageSentTime);

                // After any earlier send, a value that fits no open bucket still sends once 7
                // minutes have passed since that send. The caller passes
                // successfulMessageSentTime, so both checks use the same field.
                if (timeElapsedSinceLastMessageSending.TotalMinutes >= 7 && (successfulMessageSentTime != DateTime.MinValue))
                {
                    sendMessageToIOT = true;
                }
            }

            return sendMessageToIOT;
        }

        /// <summary>
        /// Builds telemetry from the latest antivirus scan result and PUP details, waiting on each
        /// data store call.
        /// </summary>
        private static Dictionary<string, object> GetSecurityScanInfo(RemoteCommandInfo commandInfo, ICentralDataStore centralDataStore)
        {
            var securityDataDictionary = new Dictionary<string, object> { { "TestResult", TestResult.Success } };

            //Get ScanInfo
            AntiVirus avDetails = centralDataStore.GetAntiVirusLatestScanResultAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            PupFixAvailable objGroupInfo = new PupFixAvailable();
            objGroupInfo.Group = centralDataStore.GetAntiVirusPupDetailsAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
            // Null when the data store returns no groups.
            List<string> spywareNameList = objGroupInfo?.Group?.Select(group => group.Name).ToList();

            securityDataDictionary["FilesScanned"] = avDetails.FilesScanned;
            securityDataDictionary["TotalUnknowns"] = avDetails.TotalUnknowns;
            securityDataDictionary["UploadedtoSGS"] = avDetails.UploadedtoSGS;
            securityDataDictionary["VirusDetectedCount"] = avDetails.VirusDetected;
            securityDataDictionary["VirusDeletedCount"] = avDetails.VirusDeleted;
            securityDataDictionary["SpyWareDeleted"] = avDetails.SpywareDeleted;
            securityDataDictionary["SpywareNames"] = spywareNameList;


            // For cron-triggered scans detected items count as deleted, detected is reported as 0,
            // and the fix details are added.
            if (commandInfo.src == RemoteActionTriggerdSource.RemoteVirusScanCron)
            {
                securityDataDictionary["VirusDetectedCount"] = 0;
                securityDataDictionary["VirusDeletedCount"] = avDetails.VirusDetected;


                List<SpywareDetails> spywares = new List<SpywareDetails>();
                // Fix details are fetched by the Id of the latest scan result read above.
                List<AntiVirusDetails> avFixDetailsList = centralDataStore.GetAntiVirusFixDetailsAsync(avDetails.Id).ConfigureAwait(false).GetAwaiter().GetResult();
                foreach (AntiVirusDetails antiVirusFixDetails in avFixDetailsList)
                {
                    spywares.Add(new SpywareDetails()
                    {
                        Group = antiVirusFixDetails.Group,
                        Desc = antiVirusFixDetails.Description,
                        Id = antiVirusFixDetails.ID,
                        Location = antiVirusFixDetails.Path
                    });
                }

                securityDataDictionary["SpyWares"] = spywares;
                securityDataDictionary["SpywareDetectedCount"] = avFixDetailsList.Count;
            }

            return securityDataDictionary;
        }

        /// <summary>
        /// An IOT-triggered FixPup reports the Prms of the stored command as Group; other sources
        /// report the same data as a security scan.
        /// </summary>
        private static Dictionary<string, object> GetFixPupScanInfo(RemoteCommandInfo commandInfo, ICentralDataStore centralDataStore, IIotDataAccess iotDataAccess)
        {
            var securityDataDictionary = new Dictionary<string, object> { { "TestResult", TestResult.Success } };

            if (commandInfo.src == RemoteActionTriggerdSource.IOT)
            {
                // Reads the in-progress command again, the same one ApiInvokeProcessor read at the
                // start of handling.
                RemoteCommandInfo commandRequest = JsonSerializer.Deserialize<RemoteCommandInfo>(iotDataAccess.GetInProgressCommand().Command);
                securityDataDictionary["Group"] = commandRequest.Prms;

                return securityDataDictionary;
            }
            else
            {
                return GetSecurityScanInfo(commandInfo, centralDataStore);
            }
        }

        #endregion Software Diags Receiver
    }
}
