using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.Plugin.Iot.Hub
{
    /// <summary>
    /// Turns command progress, errors and telemetry into reported-property updates and
    /// device-to-cloud messages. Separate "frDrvCat" methods exist because the driver catalog flow
    /// reports through DrvCatInfo rather than RemoteCommandInfo.
    /// </summary>
    public interface IIotResponseHandler
    {
        /// <summary>
        /// To send Remote commands progress status and execution status to IoT services to update Td twins
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="remoteCommandStatus"></param>
        void SendStatusMessage(RemoteScanCommand cmd, RemoteScanStatus remoteCommandStatus, int? progress = null, RemoteCommandInfo commandInfo = null);

        /// <summary>
        /// To send Remote commands Error execution status to IoT cloud to update reported properties in Td
        /// </summary>
        void SendErrorResponse(RemoteCommandInfo commandInfo, string errorCode);

        /// <summary>
        /// To send Remote commands Warning scenarios to IoT cloud to update reported properties and telemetry message in Td
        /// </summary>
        void SendTelemetryMessage(RemoteCommandInfo commandInfo, string fileToken, Dictionary<string, object> cmdDetails, string caseNumber = null, string errorCode = null);

        /// <summary>
        /// To send Remote commands Error execution status to IoT cloud to update reported properties in Td
        /// DriverCatalog flow
        /// </summary>
        void SendErrorResponsefrDrvCat(RemoteCommandInfo commandInfo, string errorCode);

        /// <summary>
        /// To update TD reported property 
        /// </summary>
        /// <param name="reported"></param>
        void UpdateReportedProperty(RemoteCommandInfo reported);

        /// <summary>
        /// To update TD reported  property and send telemetry message together
        /// </summary>
        /// <param name="commandInfo"></param>
        void SendReportedPropertyAndTelemetryMessage(RemoteCommandInfo commandInfo, string fileToken, Dictionary<string, object> cmdDetails, string errorCode);

        /// <summary>
        /// To send Remote commands progress status and execution status to IoT services to update Td twins
        /// </summary>
        /// <param name="commandResult"></param>
        void SendMessageDeviceToCloud(CommandResult commandResult);

        /// <summary>
        /// to send service stop error message to cloud
        /// </summary>
        /// <param name="commandInfo"></param>
        void SendServiceStopError(RemoteCommandInfo commandInfo);

        /// <summary>
        /// To update TD reported property  by Driver Catalog flow
        /// </summary>
        /// <param name="reported"></param>
        void UpdateReportedPropertyfrDrvCat(DrvCatInfo reported);

        /// <summary>
        /// Sends system restore status to Client Twin in IoT
        /// </summary>
        /// <param name="systemRestoreReported">SystemRestoreReported instance</param>
        void SendSystemRestoreStatusToIOT(SystemRestoreReported systemRestoreReported);
    }
}
