using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using System;

namespace Torritix.DordeTor.Client.Plugin.Iot
{
    public interface IIotManager
    {
        bool IsDeviceConnected { get; }

        event EventHandler<bool> OnConnected;

        //Start Connection
        void StartConnection();

        //Stop Connection.
        Task StopConnectionAsync();

        void ProcessCommand();

        /// <summary>
        /// The signature matches the Azure IoT device client's ConnectionStatusChangesHandler
        /// delegate, so this method can be registered as its status callback.
        /// </summary>
        void ConnectionStatusChangeEventHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);

        void RecieveCloudToDeviceMessage(string command);  //Message is arriving from cloud.

        void EnqueueCommand(TwinCollection desiredProperties, object userContext);

        bool IsDeviceClientNull();
    }
}
