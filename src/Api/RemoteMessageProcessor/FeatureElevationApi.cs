/*
 * Downloads configuration packages named by a feature elevation command and arranges a retry
 * through a scheduled job when no download takes place. Invoke acknowledges the command to the hub
 * on the first attempt only. When the file list names the configuration cab and its version key is
 * not yet recorded, it asks the policy manager to update the configuration files and records the
 * key on success. If nothing was downloaded and RetryCount is at most 3, it calls
 * StopInProgressCommand(true), registers an hourly FeatureElevationJob and subscribes
 * FeatureElevationJobHandler, which resets the waiting command and reruns command processing.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.DomainModel.BootAlert;
    using Torritix.DordeTor.Client.DomainModel.Policy;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;
    using Torritix.DordeTor.Client.MessageRouter.Handler;
    using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
    using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
    using Torritix.DordeTor.Client.Plugin.Iot.Hub;
    using Torritix.DordeTor.Client.Plugin.Iot.Utility;
    using Torritix.DordeTor.Client.SystemInformation.Manager;
    using Torritix.DordeTor.Client.Utilities;
    using Microsoft.Azure.Devices.Shared;
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Threading.Tasks;

    public class FeatureElevationApi : BaseHandler
    {
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotHubBroker _iotHubBroker;
        private readonly IAgent _iotAgent;
        private readonly IIotManager _iotManager;
        private readonly IDependentPluginObject _dependentPluginObject;

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(FeatureElevationApi));

        public FeatureElevationApi(IMessageRouterManager messageRouterManager,
            IIotDataAccess iotDataAccess, IIotHubBroker iotHubBroker,
           IIotManager iotManager, IDependentPluginObject dependentPluginObject, IAgent iotAgent)
            : base(messageRouterManager)
        {
            _iotDataAccess = iotDataAccess;
            _iotHubBroker = iotHubBroker;
            _iotManager = iotManager;
            _iotAgent = iotAgent;
            _dependentPluginObject = dependentPluginObject;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                InProgressCommand? inProgressIoTCommand =
                    _iotDataAccess.GetInProgressCommand();

                if (inProgressIoTCommand == null)
                    return;

                CabFile cabFiles =
                   JsonSerializer.Deserialize<CabFile>(inProgressIoTCommand.Command);
                Logger.Debug($"Processing feature elevation command: {cabFiles}");
                // The acknowledgment is sent only when RetryCount is 0, so later attempts with a
                // nonzero count do not send another one.
                if (inProgressIoTCommand.RetryCount == 0)
                {
                    var featureElevationUpdate = new CustomAddonReported()
                    {
                        ackDt = (DateTime.Now).ToUnixTimeStamp()
                    };
                    var reportedProperty = new TwinCollection();
                    reportedProperty["featureElevation"] = featureElevationUpdate;
                    Logger.Info(($"Feature Elevation: Updating Reported property - {reportedProperty["featureElevation"]}"));
                    _iotHubBroker.UpdateReportedProperties(reportedProperty, IotCommandType.featureElevation);
                }
                bool isDcuConfigurationDownloaded = false;
                // Each entry is a list holding a file name at index 0; index 1 is read as the
                // version key only when the name matches. An empty entry throws, and the catch
                // logs it.
                foreach (List<string> file in cabFiles.Files)
                {
                    // The name is compared without regard to case, so DORDETORCONFIGURATION.CAB
                    // also matches.
                    if(string.Equals(file[0],"DordeTorConfiguration.cab",StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The key at index 1 prevents downloading the same package version twice;
                        // the state is recorded once the download succeeds, so a retry downloads again.
                        if (!_iotDataAccess.IsCommandAlreadyProcessed(inProgressIoTCommand.CommandType, file[1]))
                        {
                            isDcuConfigurationDownloaded = _dependentPluginObject.PolicyManager.UpdateConfigurationFilesAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                            if (isDcuConfigurationDownloaded)
                                _iotDataAccess.UpdateIotCommandState(inProgressIoTCommand.CommandType,
                                inProgressIoTCommand.DtVersion, file[1], false);
                        }
                    }
                }
                // The flag also stays false when the cab key was already recorded or no cab is
                // listed, so those cases schedule a retry too. For example, a RetryCount of 3
                // schedules a retry and a RetryCount of 4 does not.
                if (!isDcuConfigurationDownloaded && inProgressIoTCommand?.RetryCount <= 3)
                {
                    _iotDataAccess.StopInProgressCommand(true);
                    var schedulerConfiguration = new SchedulerConfiguration()
                    {
                        PrimaryTriggerCondition = PrimaryTriggerCondition.Weather,
                        SecondaryTriggerConditions = new List<SecondaryTriggerCondition>() { SecondaryTriggerCondition.DeviceUnLock },
                        TimeIntervalInMinutes = 60
                    };
                    // The name FeatureElevationJob is the same one passed to RegisterForEvent
                    // below, which links the scheduled job to its handler.
                    _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfiguration, "FeatureElevationJob", 0).ConfigureAwait(false).GetAwaiter().GetResult();
                    _iotAgent.RegisterForEvent("FeatureElevationJob", new EventManagerHandler(FeatureElevationJobHandler));
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Error occurred while processing request." + exception.Message);
            }
            finally
            {
                // This also runs after a retry is scheduled, so the status is Completed even when
                // the command is waiting for the job.
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
            }
        }
        /// <summary>
        /// Event callback for FeatureElevationJob. It resets the waiting featureElevation command
        /// and then starts ProcessCommand on a thread-pool task, so the event source returns
        /// without waiting for the rerun.
        /// </summary>
        public void FeatureElevationJobHandler(object sender, EventManagerArgs e)
        {
            _iotDataAccess.ResetWaitingCommand(EIoTCommand.featureElevation);                    
            Task.Run(() => _iotManager.ProcessCommand());
        }
    }
}
