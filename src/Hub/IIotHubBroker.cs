using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Microsoft.Azure.Devices.Shared;
using System.Net;
using System.Security;

namespace Torritix.DordeTor.Client.Plugin.Iot.Hub
{
    /// <summary>
    /// Owns the connection to the hub. InitializeAsync must complete with true before reported
    /// properties or messages can be sent. IsDeviceClientNull lets callers check for a live client
    /// before they send.
    /// </summary>
    public interface IIotHubBroker
    {
        /// <summary>
        /// To Initialize the IOT service
        /// </summary>
        /// <param name="ioTManager">IIoTManager</param>
        /// <param name="connectionString">SecureString</param>
        /// <returns>
        /// boolean type which returns true if service is connected
        ///  else returns false
        /// </returns>
        Task<bool> InitializeAsync(IIotManager ioTManager, SecureString connectionString, IWebProxy Proxydetails = null);
        /// <summary>
        /// Method to update reported properties
        /// </summary>
        /// <param name="reportedProperties">Name value pair of all desired properties</param>
        /// <param name="commandType">Specifies command type</param>
        /// <returns>true, on success</returns>
        bool UpdateReportedProperties(TwinCollection reportedProperties, IotCommandType commandType);

        /// <summary>
        /// Method to send device to cloud Message
        /// </summary>
        /// <param name="telemetryInfoData">sent Telementry info</param>
        /// <returns>true, if successfully sent message
        ///          else false</returns>
        bool SendMessageDeviceToCloud(TelemetryInfo telemetryInfoData);

        /// <summary>
        /// Disposes Iot connection
        /// </summary>
        Task DisposeIotConnectionAsync();

        /// <summary>
        ///  Check whether device client object is null. 
        /// </summary>
        /// <returns>true, if object is null. Otherwise false</returns>
        bool IsDeviceClientNull();
    }
}
