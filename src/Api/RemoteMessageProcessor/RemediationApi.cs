/*
 * Starts a remediation requested through the IoT hub. Invoke deserializes the in-progress command
 * with the shared serializer options and hands its Source and msgId to the remediation manager. It
 * then acknowledges the Source to the hub and records the command text as processed. The
 * in-progress status is set to Completed in the finally block on every path, including the early
 * return.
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
    using System.Runtime.Versioning;
    using System.Text.Json;
    using Torritix.DordeTor.Client.Utilities;
    using Microsoft.Azure.Devices.Shared;
    using System.Collections.Generic;
    using Torritix.DordeTor.Client.Plugin.Iot.Hub;
    using Torritix.DordeTor.Client.DomainModel;

    [SupportedOSPlatform("windows")]
    public class RemediationApi : BaseHandler
    {
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotHubBroker _iotHubBroker;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RemediationApi));
        public RemediationApi(IDependentPluginObject dependentPluginObject,
             IIotDataAccess iotDataAccess, IMessageRouterManager messageRouterManager, IIotHubBroker iotHubBroker) : base(messageRouterManager)
        {
            _dependentPluginObject = dependentPluginObject;
            _iotDataAccess = iotDataAccess;
            _iotHubBroker = iotHubBroker;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                InProgressCommand inProgressIoTCommand =
                   _iotDataAccess.GetInProgressCommand();

                if (inProgressIoTCommand == null)
                    return;
                var serializeOptions = JsonSerializerOptionsUtility.JsonPropertySerializeOptions();
                Remediation remediationCommand =
                   JsonSerializer.Deserialize<Remediation>(inProgressIoTCommand.Command, serializeOptions);               
                // The single Source is wrapped in a list because both the remediation manager and
                // the acknowledgment take a list, so the acknowledgment here always holds exactly
                // one entry.
                List<RemoteActionTriggerdSource> remoteActionTriggerdSources = new List<RemoteActionTriggerdSource>() {remediationCommand.Source};
                // The returned task is not awaited, so the acknowledgment and the state update
                // below run without waiting for remediation to finish, and failures inside the
                // task do not reach the catch.
                _dependentPluginObject.DordeTorRemediationManager.ProcessRemediationAsync(remoteActionTriggerdSources, remediationCommand.msgId);
                SendAcknowledgementToIot(remoteActionTriggerdSources);
                // The whole command JSON is the key, the same choice DataEraseApi makes.
                _iotDataAccess.UpdateIotCommandState(EIoTCommand.remediation,
                    inProgressIoTCommand.DtVersion, inProgressIoTCommand.Command, false);
            }
            catch (Exception exception)
            {
                Logger.Error("Error occurred while processing request." + exception.Message);
            }
            finally
            {
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
            }
        }

        /// <summary>
        /// Builds one RemediationReported per source, with src set to the enum's integer value and
        /// ackDt set to the current Unix time, and sends them as a list under the remediation key.
        /// For example, a single source produces a one-element array.
        /// </summary>
        private void SendAcknowledgementToIot(List<RemoteActionTriggerdSource> source)
        {
            Logger.Debug($"Sending AcknowledgementToIot for Remediation");
            List<RemediationReported> remediations = new List<RemediationReported>();
            foreach (RemoteActionTriggerdSource triggerdSource in source)
            {
                RemediationReported remediation = new RemediationReported()
                {
                    src = (int)triggerdSource,
                    ackDt = (DateTime.Now).ToUnixTimeStamp()
                };
                remediations.Add(remediation);
            }
            var reportedProperty = new TwinCollection();
            reportedProperty["remediation"] = remediations;
            _iotHubBroker.UpdateReportedProperties(reportedProperty, IotCommandType.remediation);
        }
    }
}
