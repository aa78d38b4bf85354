/*
 * Forwards scan progress from the hardware, driver and software diagnostics components to the
 * message router, but only while a stored in-progress IoT command exists and only when a response
 * carries that command's RequestId. Each accepted progress message re-arms a single one-shot
 * thread-pool wait that acts as a response timeout; if it fires, an error response is built from
 * the stored command, and deregistration or firing releases the wait. Service tag, warranty,
 * hourly schedule and connection string events stop or start the IoT connection on background
 * tasks. A prerequisite driver scan swaps the driver progress subscription to a completion handler
 * that raises OnPreRequisiteDriverScanCompleted on the final response.
 */
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.Iot
{
    public class IoTEventHandlers : IIoTEventHandlers
    {
        private readonly IIotManager _iotManager;
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IMessageRouterManager _messageRouterManager;
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotResponseHandler _iotResponseHandler;
        /// <summary>
        /// The pending timeout registration, or null when none is armed; it is read and replaced
        /// both by event handler threads and by the thread-pool timeout callback.
        /// </summary>
        private RegisteredWaitHandle? handleMessageTimeOut;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(IoTEventHandlers));
        /// <summary>
        /// Raised by OnDriverScanCompletion only for a response whose DriverUpdateProgressResponse
        /// has IsFinalResponse set.
        /// </summary>
        public event EventHandler<MessageResponse> OnPreRequisiteDriverScanCompleted;

        public IoTEventHandlers(IIotManager iotManager, IDependentPluginObject dependentPluginObject, IMessageRouterManager messageRouterManager,IIotDataAccess iotDataAccess, IIotResponseHandler iotResponseHandler)
        {
            _iotManager = iotManager;
            _dependentPluginObject = dependentPluginObject;
            _messageRouterManager = messageRouterManager;
            _iotDataAccess = iotDataAccess;
            _iotResponseHandler = iotResponseHandler;
        }

        /// <summary>
        /// Handles Hardware progress message and pass to awaisApi
        /// Dispose the timer once the response is received.
        /// </summary>
        public void OnScanProgressChangeEvent(object sender, MessageResponse response)
        {
            try
            {
                if (response == null || response.RequestDetails == null || response.RequestDetails.Count == 0)
                {
                    Logger.Error("Response is null or RequestId is null or empty, hence dropping the command");
                    return;
                }
                // The stored command tells which request the plugin is waiting on; without it
                // there is nothing to match against, so the timeout is not re-armed either.
                var inProgressCmd = _iotDataAccess.GetInProgressCommand();
                if (inProgressCmd == null || inProgressCmd.RequestId == null)
                {
                    Logger.Error("Iot Inprogress Cmd is null, hence dropping the response");
                    return;
                }
                // Re-armed before the RequestId match, so any well-formed progress message
                // restarts the countdown even if it is not forwarded; steady messages keep the
                // timeout from firing.
                HandleMessageTimeOut();
                Logger.Debug($"Response received By IotPlugin: {JsonSerializer.Serialize(response)}");
                // A response may carry several RequestDetails; one matching entry is enough to
                // forward the whole response.
                var matchingRequestDetails = response.RequestDetails.FirstOrDefault(x => x.RequestId == inProgressCmd.RequestId);
                if (matchingRequestDetails != null)
                {
                    _messageRouterManager.ProcessInternalResponse(response, HandlerUtilities.GetJobDetailsInProgress());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred while processing progress message for IOT events:" + ex.Message);
            }
        }
        /// <summary>
        /// Handle Timer in case if no response is received withing 20 mins,send errors as timeout
        /// </summary>
        public void HandleMessageTimeOut()
        {
            // Drops the previous registration first so at most one timeout is pending; an older
            // one left registered could still fire later.
            if (this.handleMessageTimeOut != null)
            {
                DisposeMessageResponseTimer();
            }
            // The AutoResetEvent is never signalled here, so the callback runs only when the wait
            // times out, and executeOnlyOnce=true limits it to one call.
            this.handleMessageTimeOut = ThreadPool.RegisterWaitForSingleObject(new AutoResetEvent(false), OnTimerElapsedEventForProgressMessage, null, DomainModel.IotConstants.ScanResponseTimeOutInInMilliSeconds, true);
        }

        /// <summary>
        /// Method triggered when no response is received from awaisApi within 20 mins
        /// Send Error response to dtc
        /// </summary>
        private void OnTimerElapsedEventForProgressMessage(object state, bool timedOut)
        {
            try
            {
                Logger.Info("No response received within 20 minutes, sending error message to DTC");
                var inProgressCmd = _iotDataAccess.GetInProgressCommand();
                // Command and Status are needed to rebuild the request; without DtVersion no error
                // response is sent at all.
                if (inProgressCmd != null && inProgressCmd.Command != null && inProgressCmd.Status != null)
                {
                    if (inProgressCmd.DtVersion.HasValue)
                    {
                        // Command holds the serialized RemoteCommandInfo, whose Status and
                        // DtVersion are then overwritten from the stored record.
                        var remoteCommandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCmd.Command);
                        // The parse result is ignored, so a Status string that is not a
                        // RemoteScanStatus name leaves status at the enum's default value.
                        Enum.TryParse<RemoteScanStatus>(inProgressCmd.Status, out var status);
                        remoteCommandInfo.Status = status;
                        remoteCommandInfo.DtVersion = inProgressCmd.DtVersion;
                        _iotResponseHandler.SendErrorResponse(remoteCommandInfo, IotCodeInformation.ScanResponseNotRcvd.Code);
                    }
                }
                // Returning from the try still runs the finally block, so the registration is
                // released after every firing, including one that threw.
                return;
            }
            catch (Exception exp)
            {
                Logger.Error("Error in OnTimerElapsedEventForDriver method : " + exp.Message);
            }
            finally
            {
                DisposeMessageResponseTimer();
            }
        }
        /// <summary>
        /// Method to dispose timer in thread pool
        /// </summary>
        private void DisposeMessageResponseTimer()
        {
            if (this.handleMessageTimeOut != null)
            {
                // Passing null means no wait handle is signalled when the unregistration
                // completes.
                this.handleMessageTimeOut.Unregister(null);
                this.handleMessageTimeOut = null;
                Logger.Info("Message response Timer Stopped.");
            }
        }
        /// <summary>
        /// Deregister the OnScanProgressChangeEvent for Hardware
        /// Dispose the timer 
        /// </summary>
        public void DeregisterHardwareScanProgressMessage()
        {
            _dependentPluginObject.HardwareDiagnostics.OnProgressChanged -= OnScanProgressChangeEvent;
            DisposeMessageResponseTimer();
        }

        /// <summary>
        /// Deregister the OnScanProgressChangeEvent for Driver
        /// Dispose the timer 
        /// </summary>
        public void DeregisterDriverScanProgressMessage()
        {
            _dependentPluginObject.DriverManager.DriverProgressChangedEvent -= OnScanProgressChangeEvent;
            DisposeMessageResponseTimer();
        }

        /// <summary>
        /// Deregister the OnScanProgressChangeEvent for Software
        /// Dispose the timer 
        /// </summary>
        public void DeregisterSoftwareScanProgressMessage()
        {
            _dependentPluginObject.SreDiagnostics.ProgressEvent -= OnScanProgressChangeEvent;
            DisposeMessageResponseTimer();
        }
        public void ServiceTagChangedEvent(object sender, EventManagerArgs e)
        {
            // The event handler returns at once; the stop is awaited synchronously inside the task
            // so StartConnection runs only after the old connection has stopped.
            Task.Run(() =>
            {
                Logger.Info("ServiceTagChangedEvent Invoked, Reinitializing Iot Connection ");
                _iotManager.StopConnectionAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                _iotManager.StartConnection();
            });
        }
        public void WarrantyChangeEvent(object sender, EventManagerArgs e)
        {
            Task.Run(() =>
            {
                Logger.Info("WarrantyChangeEvent Invoked, Checking Iot Connection staus");
                // An invalid warranty stops the connection; a valid one starts it only when no
                // device client exists, so an open connection is left untouched.
                if (!_dependentPluginObject.Warranty.IsWarrantyStatusValidAsync().ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    _iotManager.StopConnectionAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                else if (_iotManager.IsDeviceClientNull())
                {
                    _iotManager.StartConnection();
                }
            });
        }
        public void CheckIotServiceStatusEveryHour(object sender, EventManagerArgs e)
        {
            Task.Run(() =>
            {
                Logger.Info("60 min schedule event Invoked, Checking iot Connection status ");
                // The CheckIotServiceStatus scheduler job is unregistered before the start
                // attempt, so this handler does not keep the job registered after running.
                _dependentPluginObject.Schedular.UnRegisterAsync(EScheulerJobEventName.CheckIotServiceStatus.ToString()).GetAsyncResult(false);
                _iotManager.StartConnection();
            });
        }
        public void OnConnectionStringChangeEvent(object sender, EventManagerArgs e)
        {
            Task.Run(() =>
            {
                Logger.Info("OnConnectionStringChangeEvent Invoked, Reinitializing Iot Connection ");  
                _iotManager.StartConnection();             
            });
        }
        /// <summary>
        /// Returns true only when the scan request was issued without an exception; the ScanAsync
        /// result is not awaited, so completion is reported later through
        /// OnPreRequisiteDriverScanCompleted.
        /// </summary>
        public bool HandleDriverScanBeforeDriverInstallation(RemoteCommandInfo commandInfo)
        {
            bool isScanTriggered = false;
            try
            {
                if (commandInfo == null)
                {
                    return isScanTriggered;
                }
                // The prerequisite scan runs only for event-triggered driverDetails commands; every
                // other command returns false and is handled without a scan.
                if (commandInfo.src != RemoteActionTriggerdSource.EventBased)
                {
                    return isScanTriggered;
                }
                if (commandInfo.Cmd != RemoteScanCommand.driverDetails)
                {
                    return isScanTriggered;
                }
                Logger.Info($"Trying driver scan before driver install, trigger source: {commandInfo.src}");
                // Removing the normal handler keeps this scan's progress from being forwarded to
                // the message router; OnDriverScanCompletion receives it instead.
                _dependentPluginObject.DriverManager.DriverProgressChangedEvent -= OnScanProgressChangeEvent;//De-register existing progress event
                _dependentPluginObject.DriverManager.DriverProgressChangedEvent += OnDriverScanCompletion;// Register for event completion 
                // The same "TdPreReqDriverScan" identifier is used for the job details entry and
                // the RequestId below.
                HandlerUtilities.AddJobDetails("TdPreReqDriverScan", EApiMessageId.InProgressAwaisDriverScan);
                RequestDetails requestDetails = new RequestDetails()
                {
                    RequestId = "TdPreReqDriverScan",
                    ScanSource = EScanSource.IoTInternal,
                    LaunchContext = ELaunchContext.ToastNotification,
                };
                var sessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.OtherDriverProcessing).ToString();
                _dependentPluginObject.DriverManager.ScanAsync(requestDetails,sessionId, guid: null, other: true); //Initiate driver scan 
                Logger.Info("Driver scan triggered successfully, before Driver install");
                isScanTriggered = true;
                
            }
            catch (Exception exp)
            {
                Logger.Error($"Error occured while handling drvier scan for Td Drvier install: {exp.Message}");
                // Any exception, including one after the handlers were swapped, reports false; the
                // subscription changes already made are not undone here.
                isScanTriggered = false;
            }
            return isScanTriggered;
            
        }
        /// <summary>
        /// Handle the driver scan completion response for iot prerequisite scan
        /// </summary>
        private void OnDriverScanCompletion(object sender, MessageResponse response)
        {
            try
            {
                if (response == null || response.RequestDetails == null || response.RequestDetails.Count == 0)
                {
                    Logger.Debug("Response is null or RequestId is null or empty, hence dropping the command");
                    return;
                }
                // Driver progress re-arms the same timeout, so a stalled prerequisite scan can
                // still trigger the timeout callback, which reports on the stored in-progress
                // command.
                HandleMessageTimeOut();
                Logger.Debug($"Driver scan response received as : {JsonSerializer.Serialize(response)}");
                // A direct cast: a ResponseData of another type throws, is logged below, and
                // leaves this handler subscribed.
                DriverUpdateProgressResponse progresstResponse = (DriverUpdateProgressResponse)response.ResponseData;
                if (progresstResponse == null || !progresstResponse.IsFinalResponse)
                {
                    // Intermediate progress messages only refresh the timeout; the handler stays
                    // subscribed until the final response.
                    return;
                }
                Logger.Info("Handling final scan response");
                // Unsubscribing here makes the completion event fire once per scan;
                // OnScanProgressChangeEvent is not re-subscribed by this code.
                _dependentPluginObject.DriverManager.DriverProgressChangedEvent -= OnDriverScanCompletion;
                OnPreRequisiteDriverScanCompleted?.Invoke(this, response);
            }
            catch(Exception ex)
            {
                Logger.Error("Exception occurred while processing progress message for IOT events:" + ex.Message);
            }
        }
    }
}
