// Stand-in for the host's hardware diagnostics plug-in: records calls and raises a final (100%) progress message per test run; runs no test.
using Torritix.DordeTor.Client.DiagsHelper;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.HardwareDiags;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IHardwareDiagnostics
    {
        event EventHandler<MessageResponse> OnProgressChanged;
        Task RunTestAsync(RunTestRequest runTestRequest);
        Task TerminateAsync(TerminateSessionRequest terminateSessionRequest);
    }

    public class HardwareDiagnosticsStandIn : StandInBase, IHardwareDiagnostics
    {
        public event EventHandler<MessageResponse> OnProgressChanged;

        /// <summary>Test hook: raises a progress message through the progress event.</summary>
        public void RaiseProgress(MessageResponse response) => OnProgressChanged?.Invoke(this, response);

        public Task RunTestAsync(RunTestRequest runTestRequest)
        {
            Record(nameof(RunTestAsync), runTestRequest);
            RaiseFinal(() => OnProgressChanged, runTestRequest.RequestDetails, new DiagsRunningInformation());
            return Task.CompletedTask;
        }

        public Task TerminateAsync(TerminateSessionRequest terminateSessionRequest)
        {
            Record(nameof(TerminateAsync), terminateSessionRequest);
            return Task.CompletedTask;
        }
    }
}
