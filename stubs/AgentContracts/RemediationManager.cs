// Stand-in for the host's remediation manager plug-in: records each remediation request; remedies nothing.
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IDordeTorRemediationManager
    {
        Task ProcessRemediationAsync(List<RemoteActionTriggerdSource> sources, string msgId);
    }

    public class RemediationManagerStandIn : StandInBase, IDordeTorRemediationManager
    {
        public Task ProcessRemediationAsync(List<RemoteActionTriggerdSource> sources, string msgId)
        {
            Record(nameof(ProcessRemediationAsync), sources, msgId);
            return Task.CompletedTask;
        }
    }
}
