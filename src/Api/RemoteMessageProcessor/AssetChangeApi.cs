/*
 * Handles an asset-change push by reading the stored in-progress command, refreshing asset device
 * details through the registration manager, and recording the payload's regDt so the same change
 * is not refreshed twice. The in-progress record is the shared state here: it is read first, and
 * its status is set to Completed in the finally block whether the refresh runs, is skipped or
 * throws.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
    using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
    using Torritix.DordeTor.Client.Plugin.Iot.Utility;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;
    using Torritix.DordeTor.Client.MessageRouter.Handler;
    using System;
    using System.Text.Json;

    public class AssetChangeApi : BaseHandler
    {
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotDataAccess _iotDataAccess;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(AssetChangeApi));

        public AssetChangeApi(IMessageRouterManager messageRouterManager, IDependentPluginObject dependentPluginObject,
            IIotDataAccess iotDataAccess) : base(messageRouterManager)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotDataAccess = iotDataAccess;
        }

        public override void Invoke(Torritix.DordeTor.Client.DomainModel.BaseCommand message)
        {
            try
            {
                // The base call runs first; if it throws, the catch logs the error and the finally
                // block still marks the command Completed.
                base.Invoke(message);
                Logger.Info("AssetChangeApi invoked with command " + message.Command);
                InProgressCommand inProgressIoTCommand = _iotDataAccess.GetInProgressCommand();
                if (inProgressIoTCommand == null)
                    return;
                AssetChange assetChange =
                    JsonSerializer.Deserialize<AssetChange>(inProgressIoTCommand.Command);
                // The payload's regDt, as a string, is the key that UpdateIotCommandState below
                // stores, so a repeated push with the same regDt stops here.
                if (_iotDataAccess.IsCommandAlreadyProcessed(inProgressIoTCommand.CommandType, assetChange.regDt.ToString()))
                    return;

                // The refresh is awaited, so a failure inside it is caught here and success is
                // logged only once it finishes.
                _dependentPluginObject.RegistrationManager.GetAssetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // This is reached only after the refresh returns, so a failed refresh leaves regDt
                // unrecorded and the same change is tried again on the next push.
                _iotDataAccess.UpdateIotCommandState(inProgressIoTCommand.CommandType, inProgressIoTCommand.DtVersion, assetChange.regDt.ToString(), false);

                Logger.Info("Successfully Processed AssetDetails iot push");
            }
            catch (Exception exception)
            {
                Logger.Error("Exception occurred while processing Retail change " + exception.Message);
            }
            finally
            {
                _iotDataAccess.UpdateInProgressCommandStatus(Torritix.DordeTor.Client.DomainModel.RemoteScanStatus.Completed);
            }
        }
    }
}
