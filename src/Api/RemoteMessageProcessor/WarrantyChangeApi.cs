/*
 * Processes a warranty change held as the stored in-progress command. It skips commands already
 * processed, forces a refresh of the warranty and the warranty list, and then records the command
 * state. The aposDt value from the command JSON, as a string, is the key for both the
 * already-processed check and the state update. The in-progress status is marked Completed on
 * every exit path.
 */
using System;
using System.Text.Json;

using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Processor;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    public class WarrantyChangeApi : BaseHandler
    {
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotDataAccess _iotDataAccess;

        public WarrantyChangeApi(IMessageRouterManager messageRouterManager,
               IDependentPluginObject dependentPluginObject,
               IIotDataAccess iotDataAccess) : base(messageRouterManager)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotDataAccess = iotDataAccess;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                InProgressCommand currentCommand = _iotDataAccess.GetInProgressCommand();

                // With no in-progress command there is nothing to process; the finally block still
                // marks the in-progress status Completed.
                if (currentCommand == null)
                {
                    return;
                }

                var command = JsonSerializer.Deserialize<WarrantyChange>(currentCommand.Command);

                // A command whose type and aposDt were already handled returns before refreshing;
                // the finally block still completes it.
                if (_iotDataAccess.IsCommandAlreadyProcessed(currentCommand.CommandType, command.aposDt.ToString()))
                {
                    return;
                }

                Logger.Info("Processing warrantyChange command");

                // Both refreshes are awaited, so the command is recorded as processed only once
                // they finish, and a failure inside them reaches this catch.
                _dependentPluginObject.Warranty.GetWarrantyAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                _dependentPluginObject.Warranty.GetWarrantyListAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                // Reached only after both refreshes return, so a failure in either leaves no state
                // record for this aposDt.
                _iotDataAccess.UpdateIotCommandState(currentCommand.CommandType, currentCommand.DtVersion, command.aposDt.ToString(), false);
            }
            catch (Exception Ex)
            {
                Logger.Error("Exception occurred while processing Warranty change " + Ex.Message);
            }
            finally
            {
                // Runs after every path: the null command, the duplicate, success and exception.
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
            }
        }

        #region Private Const
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(WarrantyChangeApi));
        #endregion Private Variables
    }
}
