/*
 * Keeps the device's hub connection and feeds it a queue of commands. StartConnection reads the
 * connection string from the host's registration details, checks prerequisites and initializes the
 * broker under a static semaphore. Status callbacks then keep IsDeviceConnected, raise
 * OnConnected, or dispose the connection when disabled. Desired-property updates and
 * cloud-to-device messages are saved as commands in the data store, and ProcessCommand hands the
 * next one to the message router. The store's completion event calls ProcessCommand again on the
 * thread pool, so queued commands run one after another.
 */
using System.Net;
using System.Reflection;
using System.Security;
using System.Text.Json;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Processor;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.Iot
{
    public class IotManager : IIotManager
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(IotManager));

        /// <summary>
        /// Lets one connection attempt run at a time; an overlapping call waits its turn and then
        /// connects with the connection string current by then.
        /// </summary>
        private static readonly SemaphoreSlim s_connectSemaphore = new SemaphoreSlim(1, 1);

        private readonly IIotHubBroker _iotHubBroker;
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotUtility _iotUtility;
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IMessageRouterManager _messageRouterManager;
        private readonly IRemoteActionCommandParser _remoteActionCommandParser;

        /// <summary>
        /// Initializes a new instance of the <see cref="IotManager"/> class.
        /// </summary>
        public IotManager(IIotHubBroker iotHubBroker, IIotDataAccess iotDataAccess, IIotUtility iotUtility,
            IDependentPluginObject dependentPluginObject, IMessageRouterManager messageRouterManager,
            IRemoteActionCommandParser remoteActionCommandParser)
        {
            _iotHubBroker = iotHubBroker;
            _iotDataAccess = iotDataAccess;
            _iotUtility = iotUtility;
            _dependentPluginObject = dependentPluginObject;
            _messageRouterManager = messageRouterManager;
            _remoteActionCommandParser = remoteActionCommandParser;
            // A finished command lets the next queued one run.
            _iotDataAccess.OnCompletionOfCommand += (sender, command) => Task.Run(() => ProcessCommand());
        }

        /// <inheritdoc/>
        public bool IsDeviceConnected { get; private set; }

        /// <inheritdoc/>
        public event EventHandler<bool> OnConnected;

        /// <summary>
        /// Connects the device with the connection string of the host's registration details.
        /// </summary>
        public void StartConnection()
        {
            // Wait has no timeout. The semaphore is static, so it is shared by every instance. The
            // finally below releases it on every path, the early returns included.
            s_connectSemaphore.Wait();
            try
            {
                // A null CentralDataStore or null registration details both yield a null string,
                // which is logged and ends the attempt. GetAsyncResult waits synchronously.
                string connectionString = _dependentPluginObject.CentralDataStore?.GetRegistrationDetailsAsync().GetAsyncResult()?.ConnectionString;
                if (string.IsNullOrEmpty(connectionString))
                {
                    Logger.Error("IOT connection not started: no connection string.");
                    return;
                }
                SecureString secureConnectionString = new NetworkCredential(string.Empty, connectionString).SecurePassword;
                if (!_iotUtility.IsPrerequisiteMetToInitializeIotService(secureConnectionString))
                {
                    Logger.Error("IOT connection not started: prerequisites not met.");
                    return;
                }
                // A successful start does not set IsDeviceConnected. The flag turns true only when
                // the status handler sees Connected, while a failed start clears it.
                bool isInitialized = _iotHubBroker.InitializeAsync(this, secureConnectionString).GetAwaiter().GetResult();
                // A failed start has disposed the previous connection too.
                IsDeviceConnected &= isInitialized;
                Logger.Info($"IOT connection initialized: {isInitialized}");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a caller learns of the failure only
                // through IsDeviceConnected.
                Logger.Error("Error occurred while starting IOT connection: " + ex.Message);
            }
            finally
            {
                s_connectSemaphore.Release();
            }
        }

        /// <summary>
        /// Disposes the hub connection.
        /// </summary>
        public async Task StopConnectionAsync()
        {
            // The flag is cleared before the await, so readers see the device as disconnected
            // while the dispose is still running.
            IsDeviceConnected = false;
            await _iotHubBroker.DisposeIotConnectionAsync();
        }

        /// <inheritdoc/>
        public bool IsDeviceClientNull()
        {
            return _iotHubBroker.IsDeviceClientNull();
        }

        /// <summary>
        /// Takes the next queued command from the store and hands it to the message router.
        /// </summary>
        public void ProcessCommand()
        {
            // A null from the store is ignored and nothing is routed.
            BaseCommand command = _iotDataAccess.ProcessCommand();
            if (command != null)
            {
                _messageRouterManager.ProcessInternalRequest(command);
            }
        }

        /// <summary>
        /// Keeps the connection state; raises OnConnected on Connected and disposes the connection on Disabled.
        /// </summary>
        public void ConnectionStatusChangeEventHandler(ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            // Every status other than Connected clears the flag, not just Disabled.
            IsDeviceConnected = status == ConnectionStatus.Connected;
            if (status == ConnectionStatus.Connected)
            {
                OnConnected?.Invoke(this, true);
            }
            else if (status == ConnectionStatus.Disabled)
            {
                // The stop runs on the thread pool and is not awaited, so the status callback
                // returns at once.
                Task.Run(() => StopConnectionAsync());
            }
        }

        /// <summary>
        /// Queues an unexpired cloud to device message.
        /// </summary>
        public void RecieveCloudToDeviceMessage(string command)
        {
            try
            {
                // The message is deserialized only to check its expiry, and the raw JSON string is
                // what gets saved. Expiry equal to the current Unix time counts as expired: with
                // ExpDateTime 1000 and a current time of 1000, the message is dropped.
                CloudToDeviceMessage message = JsonSerializer.Deserialize<CloudToDeviceMessage>(command);
                if (message == null || message.ExpDateTime <= DateTime.UtcNow.ToUnixTimeStamp())
                {
                    Logger.Info("Cloud to device message dropped: expired or empty.");
                    return;
                }
                // A cloud-to-device message is always saved with version 0, type ReProvisioning
                // and priority 1.
                _iotDataAccess.SaveCommand(command, 0, EIoTCommand.ReProvisioning, 1);
                ProcessCommand();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while receiving cloud to device message: " + ex.Message);
            }
        }

        /// <summary>
        /// Queues the commands of a desired-properties update, one per command node it holds.
        /// </summary>
        public void EnqueueCommand(TwinCollection desiredProperties, object userContext)
        {
            try
            {
                long dtVersion = desiredProperties.Version;
                // An update whose version matches the one already taken is ignored whole, so a
                // repeated delivery queues nothing.
                if (!_iotDataAccess.IsDtVersionDifferent(dtVersion))
                {
                    Logger.Info($"Desired properties version {dtVersion} already taken.");
                    return;
                }
                var commandList = new List<CommandMetadata>();
                // Values are visited in enum declaration order, which sets the order in which
                // commands are saved.
                foreach (EIoTCommand commandType in Enum.GetValues<EIoTCommand>())
                {
                    string node = GetNodeName(commandType);
                    if (!desiredProperties.Contains(node))
                        continue;
                    if (commandType == EIoTCommand.CommercialDtc)
                    {
                        // A CommercialDtc node whose source is not valid is dropped without a log
                        // entry.
                        if (_remoteActionCommandParser.IsCommercialDtcCommandIsHavingValidSource(desiredProperties))
                            _remoteActionCommandParser.ParseDesiredPropertiesAndUpdateCommercialDtcCommand(commandList, desiredProperties);
                    }
                    else if (commandType == EIoTCommand.SiteConfig)
                    {
                        // SiteConfigApi reads its JSON from the command and ends no in-progress row.
                        _messageRouterManager.ProcessInternalRequest(new BaseCommand { MessageId = commandType.ToString(), Command = desiredProperties[node].ToString() });
                    }
                    else
                    {
                        // Other commands are stored as the JSON text of their node, tagged with
                        // this update's version.
                        commandList.Add(new CommandMetadata { Command = desiredProperties[node].ToString(), CommandType = commandType, Priority = 1, DtVersion = dtVersion });
                    }
                }
                // Saving waits until every node is read, so an exception while reading saves
                // nothing from this update. A SiteConfig request may already have been routed by
                // then.
                foreach (CommandMetadata command in commandList)
                {
                    _iotDataAccess.SaveCommand(command.Command, command.DtVersion, command.CommandType, command.Priority);
                }
                // This runs even when no command was saved, which lets a command that was already
                // queued start.
                ProcessCommand();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while queuing desired properties: " + ex.Message);
            }
        }

        /// <summary>
        /// The twin node of a command: its [ClientNode] name, else its own name.
        /// </summary>
        internal static string GetNodeName(EIoTCommand commandType)
        {
            // For a value with no declared field, such as a combination of values, ToString gives
            // a number and GetField gives null, so that text is the node name. A field marked
            // [ClientNode("X")] maps to "X".
            string name = commandType.ToString();
            return typeof(EIoTCommand).GetField(name)?.GetCustomAttribute<ClientNodeAttribute>()?.Name ?? name;
        }
    }
}
