// Stand-in for the host's contract of the Iot plug-in (IIotPlugin): the public members src/IotPlugin.cs declares.
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IIotPlugin : IAgentPlugin
    {
        event EventHandler<MessageResponse> ResponseEvent;
        EPluginExecutionState PluginState { get; set; }
        void OnStartPlugin();
        void OnStopPlugin();
        Task<EServiceType> GetServiceTypeAsync();
        Task HandleCancelBtnClickAsync(ENotificationName notificationName);
        Task<string> GetPageNameOnNotificationClickAsync();
        Task<string> GetIotScanNameAsync();
        Task<string> GetIotCmdNameOnTncSelectionAsync(bool isTncAccepted);
        Task HandleUICloseAsync();
        Task IotScanReadinessAsync(string requestId);
        Task<List<string>> GetParmsDetailsAsync();
        Task SendIotHWRemediationStatusAsync(IotCaseCreationStatus iotCaseCreationStatus, string caseNumber = "");
        Task CancelSoftwareScanAsync();
        Task SendDriverErrorDetailstoDTCAsync();
        Task SendErrorResponseforUnavailablePupAsync();
        Task SendFinalSystemRestoreStatusAsync();
        Task<string> RunPassiveScanOnRunNowButtonClickAsync(ENotificationName passiveNotificationType);
        Task<bool> GetIotConnectionStatusAsync();
        Task SendSystemRestoreD2CAsync(CommandResult commandResult);
        Task DeleteAllCommandsAsync();
        void SendErrorMessageBackToIot();
        Task<string> HandleSacbDtcNotificationTimeOutAsync(ENotificationName sacbDtcRemoteAction);
        Task<string> HandleSystemRestorePrimaryButtonClickAsync(ENotificationName systemRestoreNotificationType);
        Task<string> HandleSystemRestoreSecondaryButtonClickAsync(ENotificationName systemRestoreNotificationType);
    }
}
