// Stand-in for the host's alert management plug-in: records calls; raises no alert.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IAlertManagement
    {
        Task ProcessEnqueuedAlertsAsync();
    }

    public class AlertManagementStandIn : StandInBase, IAlertManagement
    {
        public Task ProcessEnqueuedAlertsAsync()
        {
            Record(nameof(ProcessEnqueuedAlertsAsync));
            return Task.CompletedTask;
        }
    }
}
