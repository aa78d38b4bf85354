/*
 * Implements the IIotProcessor contract for the non-commercial case: IsCommercialProject reports
 * false, and the only call with an effect is DeleteExpiredCommand, which forwards to the injected
 * IIotDataAccess. The driver-scan, error-telemetry and post-installation hooks ignore their
 * arguments and either return false or do nothing.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.BIOSUpdate;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.Iot.Processor
{
    public class IotConsumerProcessor : IIotProcessor
    {
        /// <summary>
        /// Data store supplied through the constructor; the only member that uses it is
        /// DeleteExpiredCommand.
        /// </summary>
        private readonly IIotDataAccess _iotDataAccess;

        public IotConsumerProcessor(IIotDataAccess iotDataAccess)
        {
            _iotDataAccess = iotDataAccess;
        }

        /// <summary>
        /// Returns a fixed false, whatever the device or command state.
        /// </summary>
        public bool IsCommercialProject()
        {
            return false;
        }

        public void DeleteExpiredCommand()
        {
            _iotDataAccess.DeleteExpiredCommand();
        }  

        /// <summary>
        /// Returns false without reading the command or the message.
        /// </summary>
        public bool ProcessTDandDrvCatforDriverScan(RemoteCommandInfo commandInfo, MessageResponse message)
        {

            return false;
        }

        /// <summary>
        /// Returns false whatever the details, scanning data, prerequisites or installation status
        /// passed in.
        /// </summary>
        public bool ProcessErrorTelemerytoTd(RemoteCommandInfo commandInfo, Dictionary<string, object> details, MessageResponse message, IIotScanningData ScanningData, ITdPrerequisiteInfo TdPrerequisiteInformation, string installationStatus)
        {
            return false;
        }

        public void HandlePostInstallationCondition(RemoteCommandInfo commandInfo, Dictionary<string, object> details, DriverUpdateProgressResponse driverUpdateProgressResponse, MessageResponse message, ITdPrerequisiteInfo TdPrerequisiteInformation, IIotScanningData scanningData)
        {
        }

        /// <summary>
        /// Keeps no timeout state, so this call does nothing.
        /// </summary>
        public void UpdateCommandTimeoutPeriod() { }
    }

}
