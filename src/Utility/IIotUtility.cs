using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Processor;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using System.Security;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Helper rules for prerequisites, operation types and timeouts.
    /// GetTdDeadCommandTimeoutInMinutes falls back to 43200 minutes, which is 30 days times 1440
    /// minutes per day and matches IotConstants.TdDeadCommandTimeoutInDays.
    /// </summary>
    public interface IIotUtility
    {
        /// <summary>
        /// Decide whether to initialize service or not
        /// </summary>
        /// <param name="secureConnectionString">specifies iothub connection string</param>
        /// <returns>true, if prerequisite is met
        ///          otherwise, false</returns>
        bool IsPrerequisiteMetToInitializeIotService(SecureString secureConnectionString);

        /// <summary>
        /// Gets notification type for remote action
        /// </summary>
        /// <param name="commandInfo"></param>
        /// <returns>prerequisite type</returns>
        EPrerequisiteType PrerequisiteToPushRemoteActionNotification(RemoteCommandInfo commandInfo);

        /// <summary>
        /// Gets notification type for remote action
        /// </summary>
        /// <param name="tdPrerequisiteInfo">specifies task dispatcher prerequisite input</param>
        /// <returns>prerequisite type</returns>
        EPrerequisiteType PrerequisiteToPushRemoteActionNotificationForTd(ITdPrerequisiteInfo tdPrerequisiteInfo, RemoteCommandInfo commandInfo = null);

        /// <summary>
        /// To check whether scan is illegal
        /// </summary>
        /// <param name="tdPrerequisiteInfo"></param>
        /// <returns></returns>
        bool IsSupressRemoteActionNotificationEnabled(ITdPrerequisiteInfo tdPrerequisiteInfo);

        /// <summary>
        /// Returns Operation Type of the remote command
        /// </summary>
        /// <param name="cmd">Command</param>
        EOperationType GetOperationType(RemoteScanCommand cmd);

        /// <summary>
        /// Adding driver recommendation details in telemetry message
        /// </summary>
        Dictionary<string, object> AddingDriverDetailsInTelemetryMessage(Dictionary<string, object> details, DriverUpdateProgressResponse scanResponse,
            RemoteCommandInfo commandInfo);

        /// <summary>
        /// To get last reboot date and time
        /// </summary>
        /// <returns>DateTime</returns>
        DateTime GetSystemLastRebootDateTime();

        /// <summary>
        /// Specifies system restore command from incoming command
        /// </summary>
        /// <param name="command">specifies incoming remote command string</param>
        /// <param name="commandInfo">specifies system restore command</param>
        /// <returns>Base Command<see cref="BaseCommand"/></returns>
        BaseCommand GetSystemRestoreCommand(string command, SystemRestoreCommand commandInfo);

        /// <summary>
        /// Gets the configuration value TdDeadCommandTimeoutInMinutes
        /// If the value not availble or exception, defualt value(43200) will be returned.
        /// </summary>
        /// <returns></returns>
        int GetTdDeadCommandTimeoutInMinutes();

        /// <summary>
        /// Processes Error Response For Foreground Scan Operations
        /// </summary>
        /// <param name="response">SDK response<see cref="MessageResponse"/></param>
        /// <param name="scanresponse">Expanded reponse<see cref="DriverUpdateProgressResponse"/></param>
        /// <param name="commandInfo">IOT Command Info<see cref="RemoteCommandInfo"/></param>
        void ProcessErrorFromResponse(MessageResponse response, DriverUpdateProgressResponse scanresponse, RemoteCommandInfo commandInfo, string errorCode, IIoTEventHandlers _ioTEventHandlers);
    }
}
