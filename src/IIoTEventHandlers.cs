/*
 * Declares the plugin's event handlers: scan progress, service tag, warranty, periodic
 * service-status checks and connection string changes. It also declares calls that deregister
 * hardware, driver and software scan progress messages, and HardwareDiagsApi calls the hardware
 * one after a scan errors or completes. The driver-install members handle message time-outs, raise
 * an event when the prerequisite driver scan completes, and run a driver scan before installation.
 */
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using System;

namespace Torritix.DordeTor.Client.Plugin.Iot
{
    public interface IIoTEventHandlers
    {
        void OnScanProgressChangeEvent(object sender, MessageResponse response);

        void DeregisterHardwareScanProgressMessage();

        void ServiceTagChangedEvent(object sender, EventManagerArgs e);      

        void WarrantyChangeEvent(object sender, EventManagerArgs e);

        void CheckIotServiceStatusEveryHour(object sender, EventManagerArgs e);

        void OnConnectionStringChangeEvent(object sender, EventManagerArgs e);

        void DeregisterDriverScanProgressMessage();

        void DeregisterSoftwareScanProgressMessage();

        // Driver install flow.
        void HandleMessageTimeOut();

        event EventHandler<MessageResponse> OnPreRequisiteDriverScanCompleted;

        bool HandleDriverScanBeforeDriverInstallation(RemoteCommandInfo commandInfo);
    }
}
