/*
 * Handles a commercial DTC trigger taken from the stored in-progress command. It checks the
 * trigger's time, source and age, gets an access token, and asks the helper to fetch the matching
 * remote action messages. It then saves each resulting command and the returned config settings
 * into the data store. A rejected check sends an error code to the IoT hub through
 * SendInvalidCommandErrorCodeToIotHub. Whatever the outcome, the finally block marks the
 * in-progress command Completed and records the CommercialDtc state; only when no check failed is
 * the manager asked, on a background task, to process commands.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json;

using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Plugin.Iot.Processor;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    public class CommercialDtcApi : BaseHandler
    {
        #region Private Variables
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotResponseHandler _iotResponseHandler;
        private readonly ICommercialDtcApiHelper _commercialDtcApiHelper;
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotManager _iotManager;
        #endregion Private Variables

        #region Constructor
        public CommercialDtcApi(IIotDataAccess iotDataAccess, IIotManager iotManager, IMessageRouterManager messageRouterManager,
            IIotResponseHandler iotResponseHandler, ICommercialDtcApiHelper commercialDtcApiHelper, IDependentPluginObject dependentPluginObject) : base(messageRouterManager)
        {
            _iotDataAccess = iotDataAccess;
            _iotResponseHandler = iotResponseHandler;
            _commercialDtcApiHelper = commercialDtcApiHelper;
            _dependentPluginObject = dependentPluginObject;
            _iotManager = iotManager;
        }
        #endregion Constructor

        #region Override Functions
        public override void Invoke(BaseCommand message)
        {
            // Starts at 0 so that, if reading the in-progress command throws, the finally block
            // still records the state with version 0.
            long? dtVersion = 0;
            // Cleared only by the validation returns below; an exception handled by the catch
            // leaves it true, so the background processing in finally still starts.
            var isSuccess = true;
            try
            {
                var inProgressCommand = _iotDataAccess.GetInProgressCommand();
                dtVersion = inProgressCommand.DtVersion;
                // The stored command text is JSON for a RemoteCommandInfo, and Prms becomes the
                // message id list sent in the query. Time and DtVersion are nullable, so .Value
                // throws InvalidOperationException when either is missing, and the catch handles
                // it.
                var remoteCommandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                var commercialDtcCommand = new CommercialDtcCommandInfo
                {
                    msgId = remoteCommandInfo.Prms,
                    src = remoteCommandInfo.src,
                    time = remoteCommandInfo.Time.Value,
                    dtVersion = remoteCommandInfo.DtVersion.Value
                };

                // Zero or negative Unix times are rejected before any conversion and answered with
                // the invalid-command code.
                if (commercialDtcCommand.time <= 0)
                {
                    Logger.Info($"Invalid time received for Commercial dtc command:: {commercialDtcCommand.time}");
                    SendInvalidCommandErrorCodeToIotHub(commercialDtcCommand, IotCodeInformation.InvalidCommandCode.Code);
                    isSuccess = false;
                    return;
                }

                // Only scheduled triggers are accepted; any other source gets the invalid-command
                // code.
                if (commercialDtcCommand.src != RemoteActionTriggerdSource.Scheduled)
                {
                    Logger.Info($"Invalid source received for Commercial dtc command: {commercialDtcCommand.src}");
                    SendInvalidCommandErrorCodeToIotHub(commercialDtcCommand, IotCodeInformation.InvalidCommandCode.Code);
                    isSuccess = false;
                    return;
                }

                var commandTime = commercialDtcCommand.time.ConvertToSystemDateTimeFromUnixTimeStamp();

                // Age in minutes against the configured limit: a trigger stamped 30 minutes ago
                // with a limit of 20 gives 30 > 20 and is answered with the timeout code. A
                // timestamp later than now gives a negative age and passes.
                if (DateTime.Now.Subtract(commandTime).TotalMinutes > IotConstants.CommercialDtcCommandTimeoutinMinutes)
                {
                    Logger.Info($"Commercial dtc command is expired. Time: {commandTime}");
                    SendInvalidCommandErrorCodeToIotHub(commercialDtcCommand, IotCodeInformation.TimeOutCode.Code);
                    isSuccess = false;
                    return;
                }

                // Blocks on the async token call; a null or empty token is reported with the Satd
                // call failure code, since the helper puts the token in the bearer header.
                var accessToken = _dependentPluginObject.MyAccount.GetAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                if (string.IsNullOrEmpty(accessToken))
                {
                    Logger.Info("Access token is empty");
                    SendInvalidCommandErrorCodeToIotHub(commercialDtcCommand, IotCodeInformation.SatdApiCallFailed.Code);
                    isSuccess = false;
                    return;
                }

                // Actions come back null when the call fails at any step or the response lists no
                // messages; responseData may still be non-null then, but it is dropped by the
                // return below.
                var (dtcRemoteActions, responseData) = _commercialDtcApiHelper.CallSatdApiAndUpdateCommandDetails(commercialDtcCommand, accessToken);

                if (dtcRemoteActions == null)
                {
                    Logger.Info("No commands available in Dtc Api call");
                    SendInvalidCommandErrorCodeToIotHub(commercialDtcCommand, IotCodeInformation.SatdApiCallFailed.Code);
                    isSuccess = false;
                    return;
                }

                // The returned flag is only logged; a false result, such as an empty command list
                // after filtering, does not clear isSuccess.
                var status = ParseAndEnqueueDtcCommandsAndConfig(dtcRemoteActions, responseData, commercialDtcCommand);
                Logger.Debug($"Commercial dtc command parsing status: {status}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while invoking commercial dtc Api call. Details:" + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early returns and exceptions, and finishes
                // before the background processing is started.
                UpdateInprogressCommandStatus(dtVersion);
                if (isSuccess)
                {
                    // The task is discarded, so Invoke returns without waiting and exceptions from
                    // ProcessCommand are not observed here.
                    _ = Task.Run(() =>
                    {
                        _iotManager.ProcessCommand();
                    });
                }
            }
        }

        /// <summary>
        /// Marks the stored in-progress command Completed, then records CommercialDtc state under
        /// the given version; both happen even when the trigger was rejected.
        /// </summary>
        private void UpdateInprogressCommandStatus(long? dtVersion)
        {
            _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
            _iotDataAccess.UpdateIotCommandState(EIoTCommand.CommercialDtc, dtVersion, EIoTCommand.CommercialDtc.ToString());
        }
        #endregion Override Functions

        #region Private Methods       
        /// <summary>
        /// Returns true only after all parsed commands and the config settings are saved; empty
        /// input returns false without touching the store. If a save throws midway, commands saved
        /// before it stay stored, the config settings are not written, and false is returned.
        /// </summary>
        private bool ParseAndEnqueueDtcCommandsAndConfig(DtcRemoteActions dtcRemoteAction, CommercialDtcResponseData responseData, CommercialDtcCommandInfo commercialDtcCommandInfo)
        {
            var status = false;
            try
            {
                if (dtcRemoteAction == null || dtcRemoteAction.commands == null || dtcRemoteAction.commands.Count <= 0)
                {
                    Logger.Info("No commands available in Dtc Api call");
                    return status;
                }

                var enqueueDtcCommandList = RemoteActionCommandParser.ParseCommercialApiCommands(dtcRemoteAction, commercialDtcCommandInfo);

                foreach (var enqueueDtcCommand in enqueueDtcCommandList)
                {
                    // Each command is stored with its own version, type and priority, tagged with
                    // CommercialDtc as the source string.
                    _iotDataAccess.SaveCommand(enqueueDtcCommand.Command, enqueueDtcCommand.DtVersion, enqueueDtcCommand.CommandType, enqueueDtcCommand.Priority, false, RemoteActionTriggerdSource.CommercialDtc.ToString());
                }

                // Written after the commands, so it is skipped whenever any command save throws.
                SaveDtcCommandConfigSettings(responseData);

                status = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while parsing and en-queuing commercial dtc commands. Details:" + ex.Message);
            }
            return status;
        }

        /// <summary>
        /// Stores the whole response as JSON under the CommercialDtcCommands key, then each
        /// message's config under that message's cmd name. A null response is still written, as the
        /// JSON text null, before the early return. Two messages with the same cmd write to the
        /// same key.
        /// </summary>
        public void SaveDtcCommandConfigSettings(CommercialDtcResponseData responseData)
        {
            _iotDataAccess.SaveAppSettingValue(IotSettingKey.CommercialDtcCommands.ToString(), JsonSerializer.Serialize(responseData));

            if (responseData == null || responseData.data == null || responseData.data.getRemoteActionMessages == null || responseData.data.getRemoteActionMessages.Count <= 0)
            {
                return;
            }

            foreach (var remoteCommandInfo in responseData.data.getRemoteActionMessages)
            {
                _iotDataAccess.SaveAppSettingValue(remoteCommandInfo.cmd.ToString(), JsonSerializer.Serialize(remoteCommandInfo.config));
            }
        }

        /// <summary>
        /// Builds the result sent to the cloud for a rejected trigger: the given error code, the
        /// trigger's version, an empty file token, the Scheduled source and the current Unix time.
        /// </summary>
        private void SendInvalidCommandErrorCodeToIotHub(CommercialDtcCommandInfo commercialDtcCommand, string errorCode)
        {
            var commandResult = new CommandResult
            {
                ErrorCode = errorCode,
                Cmd = RemoteScanCommand.CommercialDtc,
                DtVersion = commercialDtcCommand.dtVersion.ToString(),
                FileToken = string.Empty,
                src = RemoteActionTriggerdSource.Scheduled,
                TimeStamp = DateTime.Now.ToUnixTimeStamp()
            };

            _iotResponseHandler.SendMessageDeviceToCloud(commandResult);
        }
        #endregion Private Methods

        #region Private Const
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CommercialDtcApi));
        #endregion Private Variables
    }
}
