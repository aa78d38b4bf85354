using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using System;
using System.Text.Json;
using ILogger = Torritix.DordeTor.Client.Logger.ILogger;
using LogManager = Torritix.DordeTor.Client.Logger.LogManager;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    /// <summary>
    /// Forwards a cloud system-restore command to the internal router. Any failure is reported back
    /// to the cloud.
    /// </summary>
    public class SystemRestoreApi : BaseHandler
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(SystemRestoreApi));
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotUtility _iotUtility;
        private readonly IIotResponseHandler _iotResponseHandler;
        public SystemRestoreApi(IIotDataAccess iotDataAccess, IIotUtility iotUtility, IIotResponseHandler iotResponseHandler, IMessageRouterManager messageRouterManager
            ) : base(messageRouterManager)
        {
            _iotDataAccess = iotDataAccess;
            _iotUtility = iotUtility;
            _iotResponseHandler = iotResponseHandler;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                Logger.Info("Invoking System Restore API");
                // As with other remote commands, the payload comes from the stored in-progress
                // command rather than the message argument.
                InProgressCommand inprogresscommand = _iotDataAccess.GetInProgressCommand();
                // No in-progress command means the method returns silently, with no report sent to
                // the cloud.
                if (inprogresscommand == null)
                {
                    return;
                }
                SystemRestoreCommand systemRestoreCommand = JsonSerializer.Deserialize<SystemRestoreCommand>(inprogresscommand.Command);
                // Wraps the deserialized request into an InitiateSystemRestore router command.
                BaseCommand command = _iotUtility.GetSystemRestoreCommand(SystemRestoreCommandInfo.InitiateSystemRestore.ToString(), systemRestoreCommand);
                //MUST NOT BE CHANGED. If this internal request will be sent as public then APP will not be able to send any other command untill client restarts
                //This is because behavior is different for external and internal request. External request processing have more delays for concurrency/perfromance and other things.
                //Note: SCA app is considering public request as stale if its processing time is more than 5 mins.
                MessageRouter.ProcessInternalRequest(command);
            }
            catch (Exception ex)
            {
                Logger.Error("Error while invoking System Restore API " + ex.Message);
                // Any exception, including a deserialization failure, sends this fixed status
                // report with src 2 and Status 0.
                _iotResponseHandler.SendSystemRestoreStatusToIOT(new SystemRestoreReported()
                {
                    src = 2,
                    Status = 0
                });
                // Records the local failure on the stored command, so it is not left in its
                // earlier state.
                _iotDataAccess?.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
            }
        }
    }
}
