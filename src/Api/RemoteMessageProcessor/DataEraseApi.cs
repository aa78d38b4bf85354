/*
 * Handles a data-erase command. The payload's Source is acknowledged to the IoT hub, sanitization
 * is started on a background task with the payload's Time, and the command text is recorded as
 * processed. The in-progress lookup comes before the try so that the finally block can mark
 * Completed only when a command existed.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
   
    using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
    using Torritix.DordeTor.Client.Plugin.Iot.Hub;
    using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
    using Torritix.DordeTor.Client.Plugin.Iot.Utility;
    using Torritix.DordeTor.Client.DomainModel.Sanitization;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;
    using Torritix.DordeTor.Client.MessageRouter.Handler;
    using System;
    using System.Text.Json;
    using Microsoft.Azure.Devices.Shared;
    using Torritix.DordeTor.Client.Utilities;
    using System.Threading.Tasks;

    public class DataEraseApi : BaseHandler
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(DataEraseApi));
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotHubBroker _iotHubBroker;
        private readonly IIotDataAccess _iotDataAccess;
        public DataEraseApi(IMessageRouterManager messageRouterManager, IDependentPluginObject dependentPluginObject, IIotHubBroker iotHubBroker, IIotDataAccess iotDataAccess) : base(messageRouterManager)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotHubBroker = iotHubBroker;
            _iotDataAccess = iotDataAccess;

        }

        public override void Invoke(Torritix.DordeTor.Client.DomainModel.BaseCommand message)
        {
            // This call sits outside the try, so an exception from it is not caught by this
            // method.
            InProgressCommand? inProgressIoTCommand = _iotDataAccess.GetInProgressCommand();
            try
            {
                if (inProgressIoTCommand == null)
                {
                    _logger.Debug("No command in progress.");
                    return;
                }

                _logger.Info("Processing DataSanitization command");
                DataErase? sanitizationModel =
                    JsonSerializer.Deserialize<DataErase>(inProgressIoTCommand.Command);
                // The acknowledgment is sent before sanitization starts, so the hub receives ackDt
                // whatever the sanitization outcome.
                SendAcknowledgementToIot(sanitizationModel.Source);
                // Task.Run returns without waiting, so the command state is recorded while
                // sanitization is still running, and an exception inside SanitizeAsync does not
                // reach the catch below.
                Task.Run(() => _dependentPluginObject.DataSanitization.SanitizeAsync(new SanitizationParameters
                {
                    CommandTime = sanitizationModel.Time
                }));
                // The whole command JSON is passed as the key here, not a single field of the
                // payload.
                _iotDataAccess.UpdateIotCommandState(EIoTCommand.DataErase, inProgressIoTCommand.DtVersion,
                    inProgressIoTCommand.Command, false);
            }
            catch (Exception exception)
            {
                _logger.Error("Exception occurred while processing Data Sanitization : " + exception.Message);
            }

            finally
            {
                // On the early return there is nothing in progress, so the status update is
                // skipped.
                if (inProgressIoTCommand != null)
                {
                    _iotDataAccess.UpdateInProgressCommandStatus(Torritix.DordeTor.Client.DomainModel.RemoteScanStatus.Completed);
                }
            }
        }
        /// <summary>
        /// Builds the dataErase reported property from the given source and the current Unix time,
        /// then pushes it through the hub broker.
        /// </summary>
        private void SendAcknowledgementToIot(long source)
        {
            _logger.Info("Sending ACK to IOT.");
            DataEraseReported dataErase = new DataEraseReported()
            {
                Source = source,
                AckDt = (DateTime.Now).ToUnixTimeStamp()
            };
            var reportedProperty = new TwinCollection();
            reportedProperty["dataErase"] = dataErase;
            _logger.Debug(($"DataErase: Updating Reported property - {dataErase}"));
            _iotHubBroker.UpdateReportedProperties(reportedProperty, IotCommandType.dataErase);
        }
    }
}
