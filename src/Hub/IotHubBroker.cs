using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.AddLogger;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.StateLogger;
using Torritix.Client.Framework.Common;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Client.Transport.Mqtt;
using Microsoft.Azure.Devices.Shared;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Net;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TransportType = Microsoft.Azure.Devices.Client.TransportType;

namespace Torritix.DordeTor.Client.Plugin.Iot.Hub
{
    [ExcludeFromCodeCoverage]
    [SupportedOSPlatform("windows")]
    public class IotHubBroker : IIotHubBroker
    {
        /// <summary>
        /// Obejct for lock
        /// </summary>
        private static readonly object nwEventLocker = new object();

        /// <summary>
        /// Semaphore that lets only one thread initialize the IOT connection at a time.
        /// </summary>
        private static readonly SemaphoreSlim s_initSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// IOT Manager object.
        /// </summary>
        private IIotManager _iotManager;

        /// <summary>
        /// Dependent plugin object.
        /// </summary>
        private readonly IDependentPluginObject _dependentPluginObject;

        /// <summary>
        /// Network connection checker object.
        /// </summary>
        private readonly INetworkConnectionChecker _networkConnectionChecker;

        /// <summary>
        /// Current iot HUB connection status
        /// </summary>
        private ConnectionStatus currentConnectionStatus;

        /// <summary>
        /// Holds Iot data access object.
        /// </summary>
        private readonly IIotDataAccess _iotDataAccess;

        /// <summary>
        /// System state logger object
        /// </summary>
        private readonly ISystemStateLogger _stateLogger;

        /// <summary>
        /// IOT hub device client.
        /// </summary>
        private DeviceClient IotDeviceClient { get; set; }

        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(IotHubBroker));

        /// <summary>
        /// Holds whether a D2C command message is currently being processed.
        /// </summary>
        private static volatile object d2cSynchObject = new object();

        /// <summary>
        /// Constructor for IOT hub broker
        /// </summary>
        /// <param name="networkConnectionChecker">Network connection checker.</param>
        /// <param name="dependentPluginObject">Dependent plugin object.</param>
        /// <param name="iotDataAccess">Iot data access object.</param>
        /// <param name="stateLogger">System state logger.</param>
        public IotHubBroker(INetworkConnectionChecker networkConnectionChecker, IDependentPluginObject dependentPluginObject, IIotDataAccess iotDataAccess, ISystemStateLogger stateLogger)
        {
            _networkConnectionChecker = networkConnectionChecker;
            _dependentPluginObject = dependentPluginObject;
            _iotDataAccess = iotDataAccess;
            _stateLogger = stateLogger;
        }

        /// <summary>
        /// Initializes IOT connection and returns whether it succeeded.
        /// </summary>
        /// <param name="ioTManager">IOT manger object</param>
        /// <param name="connectionString">IOT connection string.</param>
        public async Task<bool> InitializeAsync(IIotManager ioTManager, SecureString connectionString, IWebProxy Proxydetails = null)
        {
            Logger.Info("Initializing IOT Connection.");
            _iotManager = ioTManager;
            // The semaphore is static, so initialization is serialized across every broker
            // instance and not just this one. It is released in the finally block on every return
            // path, including the early false return.
            await s_initSemaphore.WaitAsync();
            try
            {
                // Any previous client is closed and disposed before a new one is created, so at
                // most one DeviceClient is live. This runs inside the semaphore so that concurrent
                // initializers cannot interleave dispose and create.
                await DisposeIotConnectionAsync();
                var random = new Random();
                // Next(1, 1000) % 4 gives 0..3, so the sum is 4..7 and Math.Min caps it at 6. The
                // SAS token lifetime is therefore 4, 5 or 6 hours, with 6 the most likely (it
                // covers remainders 2 and 3). The spread keeps clients started together from
                // renewing tokens at the same moment.
                int sasTimeToLiveInHours = Math.Min(((random.Next(1, 1000) % 4)+ 4), 6);
                var iotHubClientOption = new ClientOptions()
                {
                    
                    SasTokenTimeToLive = new TimeSpan(sasTimeToLiveInHours, 0, 0),
                   
                };

                IotDeviceClient = DeviceClient.CreateFromConnectionString(CommonUtility.GetValueFromSecureString(connectionString), GetTransportSettings(Proxydetails), iotHubClientOption);

                if (IotDeviceClient == null)
                {
                    Logger.Error("IotDeviceClient is null, Initialized failed");
                    return false;
                }
                
                // The status handler is attached before OpenAsync so the Connected transition
                // raised by opening is observed. That transition sets currentConnectionStatus,
                // which ProcessD2CMessage depends on.
                IotDeviceClient.SetConnectionStatusChangesHandler(ConnectionStatusChangeEventHandler);
                await IotDeviceClient.OpenAsync();
                await IotDeviceClient.SetReceiveMessageHandlerAsync(RecieveCloudToDeviceMessageAsync, default);
                await IotDeviceClient.SetDesiredPropertyUpdateCallbackAsync(RecieveDesiredPropertyChangeAsync, null);
                
                //Check Commands if available in desired properties
                Twin twin = await IotDeviceClient.GetTwinAsync();
                if (twin != null && twin.Properties != null && twin.Properties.Desired!=null)
                {
                     await RecieveDesiredPropertyChangeAsync(twin.Properties.Desired, null);
                }
                return true;
            }
            catch (IotHubCommunicationException ex)
            {
                Logger.Error("Communication error with IOT hub, " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while connecting to IOT hub, Exception Message: " + ex.Message);
                Logger.Debug("Exception StackTrace: " + ex.StackTrace);
                return false;
            }
            finally
            {
                s_initSemaphore.Release();
            }

        }

        /// <summary>
        /// Queues the reported properties for the preconfigured iot hub
        /// </summary>
        /// <param name="reportedProperties">Reported properties.</param>
        /// <param name="commandType">Command type.</param>
        public bool UpdateReportedProperties(TwinCollection reportedProperties, IotCommandType commandType)
        {
            try
            {
                string deviceMessage = D2CMessageSerializer.SerializeD2CMessage(reportedProperties, commandType);
                _iotDataAccess.EnqueueD2CMessage(new DeviceToCloudMessage()
                {
                    IotMessageType = IotMessageType.Reported,
                    Message = deviceMessage,
                    D2CCommandType = commandType,
                    EnqueueTime = DateTime.Now
                });

                // Trigger d2c message processing in a separate task.
                Task.Run(() => ProcessD2CMessage());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while updating reported property: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Sends telemetry message to the configured IoT hub
        /// </summary>
        public bool SendMessageDeviceToCloud(TelemetryInfo telemetryInfoData)
        {
            try
            {
                string telemetryMessage = JsonSerializer.Serialize(telemetryInfoData, D2CMessageSerializer.NullValueTrimmingSerializer);

                _iotDataAccess.EnqueueD2CMessage(new DeviceToCloudMessage()
                {
                    IotMessageType = IotMessageType.Telemetry,
                    Message = telemetryMessage,
                    D2CCommandType = IotCommandType.None,
                    EnqueueTime = DateTime.Now
                });

                // Trigger d2c message processing in a separate task.
                Task.Run(() => ProcessD2CMessage());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while sending telemetry message: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Disposes the IOT connections.
        /// </summary>
        public async Task DisposeIotConnectionAsync()
        {
            if (IotDeviceClient != null)
            {
                IotDeviceClient.CloseAsync();
                try
                {
                    await IotDeviceClient.CloseAsync();
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error occurred while closing client {ex}");
                }
                finally
                {
                    IotDeviceClient?.Dispose();
                    IotDeviceClient = null;
                    Logger.Info("Device client disposed");
                }
            }

        }

        /// <summary>
        /// Event handler which handles the IOT hub connection status.
        /// This event gets triggered whenever there is a connection status change.
        /// </summary>
        /// <param name="status">IOT hub connection status</param>
        /// <param name="reason">Indicates the reason for the connection status change.</param>
        private void ConnectionStatusChangeEventHandler(ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            Logger.Info($"Connection status changed - Status : {status} | Reason : {reason}");
            // The status is recorded before anything else so the queue processing started below
            // sees Connected.
            currentConnectionStatus = status;

            switch (status)
            {
                case ConnectionStatus.Disconnected:
                    // Reconnect scheduling is attempted only on a final disconnect. It takes
                    // effect only when the reason is Retry_Expired and the network is available,
                    // so the SDK's own retries and offline periods are left alone.
                    RegisterForOnNetworkChangeEvent(reason);
                    break;
                case ConnectionStatus.Connected:
                    // When the connection comes back, messages queued while offline are flushed.
                    Task.Run(() => ProcessD2CMessage());
                    break;
                case ConnectionStatus.Disconnected_Retrying:
                    break;
                case ConnectionStatus.Disabled:
                    //Must dispose the IOT connection from IOTmanager as SDK does not allow SDK re-initialization
                    break;
            }

            // The manager is notified after local handling, for every status including Disabled.
            // Re-initialization after Disabled is left to the manager.
            _iotManager.ConnectionStatusChangeEventHandler(status, reason);

        }

        /// <summary>
        /// Event Handler on network connectivity changed and device system come on active state\
        /// </summary>
        private void OnNetworkConnectedChangeJob(object sender, EventArgs e)
        {
            try
            {
                // The job handles one event only: it unregisters itself and removes the scheduled
                // job first. A later Retry_Expired then registers it again.
                IotServiceContainer.Agent.UnregisterForEvent(EScheulerJobEventName.IotOnNetworkConnectedChangeJob.ToString(), OnNetworkConnectedChangeJob);
                _dependentPluginObject.Schedular.UnRegisterAsync(EScheulerJobEventName.IotOnNetworkConnectedChangeJob.ToString()).GetAsyncResult(false);
                // If the SDK has already reconnected by the time the network event fires, no
                // restart is started.
                if (currentConnectionStatus != ConnectionStatus.Connected)
                {
                    Logger.Info("Attempting to restart IOT connection on network connected.");
                    _iotManager.StartConnection();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred in OnNetworkConnectedChangeJob | Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Method which is used to register for network connectivity change event
        /// </summary>
        private void RegisterForOnNetworkChangeEvent(ConnectionStatusChangeReason reason)
        {
            try
            {
                // The lock keeps concurrent disconnect callbacks from registering the scheduler
                // job or the event handler twice.
                lock (nwEventLocker)
                {
                    if (reason == ConnectionStatusChangeReason.Retry_Expired && _networkConnectionChecker.IsNetworkAvailable() == NetworkStatus.Connected)
                    {
                        //Incase scheduled task is devited immediatly
                        if (!_dependentPluginObject.Schedular.IsScheduledCriteriaAvailableAsync(EScheulerJobEventName.IotOnNetworkConnectedChangeJob.ToString()).GetAsyncResult(false))
                        {
                            SchedulerConfiguration schedulerConfig = new()
                            {
                                PrimaryTriggerCondition = PrimaryTriggerCondition.OnNetworkConnectedChange,
                            };
                            _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfig, EScheulerJobEventName.IotOnNetworkConnectedChangeJob.ToString(), 0, false).GetAsyncResult(false);
                        }
                        // Unregistering before registering keeps exactly one subscription of the
                        // handler, even if this path runs several times.
                        IotServiceContainer.Agent.UnregisterForEvent(EScheulerJobEventName.IotOnNetworkConnectedChangeJob.ToString(), OnNetworkConnectedChangeJob);
                        IotServiceContainer.Agent.RegisterForEvent(EScheulerJobEventName.IotOnNetworkConnectedChangeJob.ToString(), OnNetworkConnectedChangeJob);
                        Logger.Info($"Registered for {EScheulerJobEventName.IotOnNetworkConnectedChangeJob}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while registering for network change event | Error : " + ex.Message);
            }
        }

        /// <summary>
        /// Method that handles iot hub cloud to device message 
        /// </summary>
        /// <param name="message">The cloud to device message</param>
        private async Task RecieveCloudToDeviceMessageAsync(Message message, object userContext)
        {
            string command;
            try
            {
                command = Encoding.UTF8.GetString(message.GetBytes());
                // The message is completed before the command is handed off, so the hub does not
                // redeliver it even if handling later fails. If completing throws, the command is
                // dropped and only logged.
                await IotDeviceClient.CompleteAsync(message);
                // Handling runs on a separate task so the SDK receive callback returns without
                // waiting for the command to finish.
                Task.Run(() => { _iotManager.RecieveCloudToDeviceMessage(command); });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while sending complete message: {ex}");
            }
        }

        /// <summary>
        /// Method that handles the iot hub desired properties change message.
        /// </summary>
        /// <param name="desiredProperties">Desired properties</param>
        /// <param name="userContext">User context object</param>
        private Task RecieveDesiredPropertyChangeAsync(TwinCollection desiredProperties, object userContext)
        {
            // The manager call is queued to the thread pool. The task returned only covers handing
            // the properties to the manager.
            return Task.Run(() => { _iotManager.EnqueueCommand(desiredProperties, userContext); });
        }

        /// <summary>
        /// In order to get all the connection transport settings
        /// </summary>
        private static ITransportSettings[] GetTransportSettings(IWebProxy ProxyDetails)
        {
            MqttTransportSettings mqttSetting = new MqttTransportSettings(TransportType.Mqtt_Tcp_Only);
            // Each transport waits up to 60 seconds for the connection acknowledgement before the
            // SDK moves on.
            mqttSetting.ConnectArrivalTimeout = TimeSpan.FromSeconds(60);
            MqttTransportSettings mqttSettingProxy = new MqttTransportSettings(TransportType.Mqtt_Tcp_Only);
            mqttSettingProxy.ConnectArrivalTimeout = TimeSpan.FromSeconds(60);
            MqttTransportSettings MqttWSTransportsetting = new MqttTransportSettings(TransportType.Mqtt_WebSocket_Only);
            MqttWSTransportsetting.ConnectArrivalTimeout = TimeSpan.FromSeconds(60);
            MqttTransportSettings MqttWSTransportsettingProxy = new MqttTransportSettings(TransportType.Mqtt_WebSocket_Only);
            MqttWSTransportsettingProxy.ConnectArrivalTimeout = TimeSpan.FromSeconds(60);
            if (ProxyDetails != null)
            {
                mqttSetting.Proxy = ProxyDetails;
                MqttWSTransportsetting.Proxy = ProxyDetails;
            }

            // The SDK tries transport settings in array order: MQTT over TCP first, then MQTT over
            // WebSocket. The proxy is applied only to the first two entries, so the last two are
            // always direct connections with no proxy.
            return new ITransportSettings[] { mqttSetting, MqttWSTransportsetting, mqttSettingProxy, MqttWSTransportsettingProxy };
        }

        /// <summary>
        /// Method which returns if IOT device client has been initialized.
        /// </summary>
        public bool IsDeviceClientNull()
        {
            return IotDeviceClient == null;
        }

        /// <summary>
        /// Sends the queued device to cloud messages to the configured Iot Hub.
        /// </summary>
        private void ProcessD2CMessage()
        {
            bool lockTaken = false;
            try
            {
                //Asynchoronous signal times out after spin-waiting for a specified duration.
                //If the timeout expires, a signal is not received.
                Monitor.TryEnter(d2cSynchObject, TimeSpan.FromMilliseconds(100), ref lockTaken);
                if (lockTaken)
                {
                    bool isMessageAvailable = _iotDataAccess.IsDeviceToCloudMessageAvailable();
                    // The loop stops when the queue is empty or the link is not connected.
                    // Messages stay queued until a Connected status triggers processing again.
                    while (isMessageAvailable)
                    {
                        // Proceed sending command response message only when device client is initialized
                        //  and connection status is connected.
                        if (IotDeviceClient != null && currentConnectionStatus == ConnectionStatus.Connected)
                        {
                            // Get the first available message which has the first enqueue time.
                            DeviceToCloudMessage d2CMessage = _iotDataAccess.DequeueD2CMessage();
                            SendD2CMessage(d2CMessage);
                            isMessageAvailable = _iotDataAccess.IsDeviceToCloudMessageAvailable();
                        }
                        else
                        {
                            // Processing resumes when the connection is established again.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while processing D2C command message. " + ex.Message);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(d2cSynchObject);
                }
            }
        }

        /// <summary>
        /// Sends the given D2C message to the configured IoT hub
        /// </summary>
        private void SendD2CMessage(DeviceToCloudMessage d2CMessage)
        {
            try
            {
                if (d2CMessage == null)
                {
                    return;
                }
                switch (d2CMessage.IotMessageType)
                {
                    case IotMessageType.Reported:
                        TwinCollection twin = new TwinCollection();
                        // De-Serialize the d2c message based on the command type
                        object commandResultObject = D2CMessageSerializer.DeSerializeD2CMessage(d2CMessage.Message, d2CMessage.D2CCommandType);
                        // The reported property key is the command type name, so a later result
                        // for the same command type overwrites the earlier one in the twin.
                        twin[d2CMessage.D2CCommandType.ToString()] = commandResultObject;
                        Logger.Info("RemoteAction: Updating Reported property - " + d2CMessage.Message);
                        IotDeviceClient.UpdateReportedPropertiesAsync(twin).ConfigureAwait(false).GetAwaiter().GetResult();
                        break;
                    case IotMessageType.Telemetry:
                        Logger.LogESupportMessageInfo("RemoteAction: sending telemetry message - " + d2CMessage.Message);

                        // The message is deserialized before sending so the state log entry can be
                        // built after the send succeeds. If the telemetry has no CommandResult,
                        // the exception is raised after the send, so no state entry is written.
                        TelemetryInfo telemetryInfoData = JsonSerializer.Deserialize<TelemetryInfo>(d2CMessage.Message);
                        // The bytes are produced by UTF-8 encoding, as the header says.
                        Message azureMessage = new Message(Encoding.UTF8.GetBytes(d2CMessage.Message));
                        azureMessage.ContentEncoding = "utf-8";
                        azureMessage.ContentType = "application/json";
                        IotDeviceClient.SendEventAsync(azureMessage).ConfigureAwait(false).GetAwaiter().GetResult();

                        RemoteCommandStateInfo remoteCommandStateInfo = new RemoteCommandStateInfo
                        {
                            DtVersion = telemetryInfoData.CommandResult.DtVersion,
                            CommandName = telemetryInfoData.CommandResult.Cmd.ToString(),
                            CommandSource = "RemoteAction",
                            StatusCode = telemetryInfoData.CommandResult.ErrorCode,
                            FileToken = telemetryInfoData.CommandResult.FileToken,
                            StartTime = ManagementDateTimeConverter.ToDmtfDateTime(telemetryInfoData.CommandResult.TimeStamp.ConvertToSystemDateTimeFromUnixTimeStamp()),
                            EndTime = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now)
                        };
                        _stateLogger.LogRemoteCommandState(JsonSerializer.Serialize(remoteCommandStateInfo), LogOwners.IOT, SystemStateLogLevel.Information);
                        break;
                    default:
                        // Any other message type is rejected. The exception is caught just below
                        // and only logged, so the message has already been dequeued and is lost.
                        throw new ArgumentException("Device to Cloud message type must be provided");
                }
            }
            catch (IotHubCommunicationException ex)
            {
                // The hub could not be reached: the dequeued message is queued again, to be sent
                // once the link is back.
                Logger.Error("Communication error while sending D2C message, " + ex.Message);
                _iotDataAccess.EnqueueD2CMessage(d2CMessage);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while sending D2C message, " + ex.Message);
            }
        }
    }
}
