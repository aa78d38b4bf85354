// Stand-in for the host's software diagnostics (SRE) plug-in: records each scan request and raises a final (100%) progress message for it; scans nothing.
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface ISreDiagnostics
    {
        event EventHandler<MessageResponse> ProgressEvent;
        Task RunCleanFileScanAsync(SoftwareScanRequest request);
        Task RunTunePerformanceScanAsync(SoftwareScanRequest request);
        Task RunNetworkOptimizationScanAsync(SoftwareScanRequest request);
        Task RunSecurityScanAsync(SoftwareScanRequest request);
        Task RunBoostPerformanceScanAsync(SoftwareScanRequest request);
        Task TerminateSoftwareDiagsProcessAsync();
    }

    public class SreDiagnosticsStandIn : StandInBase, ISreDiagnostics
    {
        public event EventHandler<MessageResponse> ProgressEvent;

        public Task RunCleanFileScanAsync(SoftwareScanRequest request) => Scan(nameof(RunCleanFileScanAsync), request);
        public Task RunTunePerformanceScanAsync(SoftwareScanRequest request) => Scan(nameof(RunTunePerformanceScanAsync), request);
        public Task RunNetworkOptimizationScanAsync(SoftwareScanRequest request) => Scan(nameof(RunNetworkOptimizationScanAsync), request);
        public Task RunSecurityScanAsync(SoftwareScanRequest request) => Scan(nameof(RunSecurityScanAsync), request);
        public Task RunBoostPerformanceScanAsync(SoftwareScanRequest request) => Scan(nameof(RunBoostPerformanceScanAsync), request);

        public Task TerminateSoftwareDiagsProcessAsync()
        {
            Record(nameof(TerminateSoftwareDiagsProcessAsync));
            return Task.CompletedTask;
        }

        private Task Scan(string method, SoftwareScanRequest request)
        {
            Record(method, request);
            // A completed scan hands over to the report (redirect), which the plug-in reads as final.
            RaiseFinal(() => ProgressEvent, request.RequestDetails, new SreResponseData { Command = request.ScanID, IsRedirectRequired = true });
            return Task.CompletedTask;
        }
    }
}
