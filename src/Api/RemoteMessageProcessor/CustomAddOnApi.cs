/*
 * Runs custom add-ons requested through the IoT hub. Invoke deserializes the Id list from the
 * in-progress command and keeps the ids whose last run falls outside a window in hours taken from
 * the MaxHoursQueryOnDemand feature setting. It passes the kept ids to the notification manager,
 * reports an ackDt to the hub and then stores one processed record per id. The in-progress status
 * is set to Completed in the finally block on every path, including the early return.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    using Torritix.Client.Framework.Interfaces;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;
    using Torritix.DordeTor.Client.MessageRouter.Handler;
    using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
    using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
    using Torritix.DordeTor.Client.Plugin.Iot.Hub;
    using Torritix.DordeTor.Client.Plugin.Iot.Utility;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Versioning;
    using System.Text.Json;
    using Microsoft.Azure.Devices.Shared;
    using Torritix.DordeTor.Client.Utilities;

    [SupportedOSPlatform("windows")]
    public class CustomAddOnApi : BaseHandler
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CustomAddOnApi));
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotDataAccess _iotDataAccess;

        private readonly IIotHubBroker _iotHubBroker;

        public CustomAddOnApi(IDependentPluginObject dependentPluginObject,
            IIotDataAccess iotDataAccess, IIotHubBroker iotHubBroker,
            IMessageRouterManager messageRouterManager)
            : base(messageRouterManager)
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
                CustomAddOn customAddonCommand =
                    JsonSerializer.Deserialize<CustomAddOn>(inProgressIoTCommand.Command, serializeOptions);
                // GetAsyncResult blocks until the setting arrives, and the value is used as a
                // number of hours in the window check below.
                double customAddonTimeOut = _dependentPluginObject.PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.MaxHoursQueryOnDemand, ELaunchContext.Plugin).GetAsyncResult();
                List<string> addonsToProcess = new List<string>();
                // An empty Id list leaves addonsToProcess empty, so nothing is run, acknowledged
                // or recorded; a null list throws here and the catch logs it.
                foreach (var id in customAddonCommand.Id)
                {
                    // An add-on runs when it has no processed record, or when its record's
                    // CreatedDate is older than the window. For example, with a window of 24, a
                    // record must be older than 24 hours.
                    if ((_iotDataAccess.GetProcessedCommand(EIoTCommand.customAddOn, id) == null) ||
                     (_iotDataAccess.GetProcessedCommand(EIoTCommand.customAddOn, id).CreatedDate <
                      DateTime.Now.AddHours(-customAddonTimeOut).ToUnixTimeStamp()))
                    {
                        addonsToProcess.Add(id);
                    }
                    else
                    {
                        Logger.Info($"CustomAddOn {id} - already executed within the allowed time range. Hence not going to execute.");
                    }
                }

                // When every requested id ran inside the window, no acknowledgment is sent to the
                // hub.
                if (addonsToProcess.Count > 0)
                {
                    Logger.Info($"Processing custom add-on: {JsonSerializer.Serialize(customAddonCommand)}");
                    // This call blocks until the add-ons finish. If it throws, the reported
                    // property and the per-id records are skipped, so those ids still pass the
                    // window check on the next command.
                    _dependentPluginObject.NotificationManager.ProcessAddOnAsync(addonsToProcess).ConfigureAwait(false).GetAwaiter().GetResult();
                    var CustomAddonUpdate = new CustomAddonReported()
                    {
                        ackDt = (DateTime.Now).ToUnixTimeStamp()
                    };
                    var reportedProperty = new TwinCollection();
                    reportedProperty["customAddOn"] = CustomAddonUpdate;
                    Logger.Info(($"CustomAddOn: Updating Reported property - {reportedProperty["customAddOn"]}"));
                    // The customAddOn reported property carries only ackDt, not which ids ran.
                    _iotHubBroker.UpdateReportedProperties(reportedProperty, IotCommandType.customAddOn);
                    
                    // Each id is stored as the key of its own record, which is the key the window
                    // check above passes to GetProcessedCommand.
                    foreach (var id in addonsToProcess)
                    {
                        _iotDataAccess.UpdateIotCommandState(inProgressIoTCommand.CommandType,
                        inProgressIoTCommand.DtVersion, id, false);
                    }                    
                }                
            }
            catch (Exception exception)
            {
                Logger.Error("Error occurred while processing request." + exception.Message);
            }
            finally
            {
                this._iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
            }
        }
    }
}
