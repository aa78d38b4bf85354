// Stand-in for the host's UI plug-in: records each request to open the remote-action flow; opens no window.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IUIPlugin
    {
        Task<bool> InitiateIotRemoteActionFlowAsync();
    }

    public class UIPluginStandIn : StandInBase, IUIPlugin
    {
        public bool FlowStarts { get; set; } = true;

        public Task<bool> InitiateIotRemoteActionFlowAsync()
        {
            Record(nameof(InitiateIotRemoteActionFlowAsync));
            return Task.FromResult(FlowStarts);
        }
    }
}
