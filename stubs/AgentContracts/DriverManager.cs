// Stand-in for the host's driver manager plug-in: records calls, answers from settable values, raises a final progress message per scan/install; never touches this machine.
using Torritix.DordeTor.Client.AgentContracts.DtoModel;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using DriverScanDetails = Torritix.DordeTor.Client.DomainModel.DriverUpdate.DriverScanDetails;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IDriverManager
    {
        event EventHandler<MessageResponse> DriverProgressChangedEvent;
        Task ScanAsync(RequestDetails requestDetails, string sessionId, string guid = null, bool other = false, CatalogTypesForCustomXml catalogType = default);
        Task DownloadInstallAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> drivers);
        Task DownloadFilesAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> drivers);
        Task<string> GetCurrentBdbStateAsync();
        Task<List<RestorePointDetails>> GetFilteredRestorePointDetailsAsync();
        Task<ERestorePoint> GetLastRestoreStatusAsync();
        Task<CustomCatalogRetryCodes> ProcessCustomCatalogAsync(EScanSource scanSource);
    }

    public class DriverManagerStandIn : StandInBase, IDriverManager
    {
        public event EventHandler<MessageResponse> DriverProgressChangedEvent;

        /// <summary>BIOS/driver precheck state; null means no precheck error.</summary>
        public string BdbState { get; set; }
        public List<RestorePointDetails> RestorePoints { get; set; } = new();
        public ERestorePoint LastRestoreStatus { get; set; }
        public CustomCatalogRetryCodes CustomCatalogStatus { get; set; } = CustomCatalogRetryCodes.CatalogDownloaded;

        /// <summary>Test hook: raises a progress message through the progress event.</summary>
        public void RaiseProgress(MessageResponse response) => DriverProgressChangedEvent?.Invoke(this, response);

        public Task ScanAsync(RequestDetails requestDetails, string sessionId, string guid = null, bool other = false, CatalogTypesForCustomXml catalogType = default)
        {
            Record(nameof(ScanAsync), requestDetails, sessionId, guid, other, catalogType);
            RaiseFinal(() => DriverProgressChangedEvent, requestDetails, new DriverUpdateProgressResponse { IsFinalResponse = true });
            return Task.CompletedTask;
        }

        public Task DownloadInstallAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> drivers)
        {
            Record(nameof(DownloadInstallAsync), requestDetails, sessionId, drivers);
            RaiseFinal(() => DriverProgressChangedEvent, requestDetails, Final(EDriverOperationCategory.Install));
            return Task.CompletedTask;
        }

        public Task DownloadFilesAsync(RequestDetails requestDetails, string sessionId, List<DriverScanDetails> drivers)
        {
            Record(nameof(DownloadFilesAsync), requestDetails, sessionId, drivers);
            RaiseFinal(() => DriverProgressChangedEvent, requestDetails, Final(EDriverOperationCategory.Download));
            return Task.CompletedTask;
        }

        public Task<string> GetCurrentBdbStateAsync()
        {
            Record(nameof(GetCurrentBdbStateAsync));
            return Task.FromResult(BdbState);
        }

        public Task<List<RestorePointDetails>> GetFilteredRestorePointDetailsAsync()
        {
            Record(nameof(GetFilteredRestorePointDetailsAsync));
            return Task.FromResult(RestorePoints);
        }

        public Task<ERestorePoint> GetLastRestoreStatusAsync()
        {
            Record(nameof(GetLastRestoreStatusAsync));
            return Task.FromResult(LastRestoreStatus);
        }

        public Task<CustomCatalogRetryCodes> ProcessCustomCatalogAsync(EScanSource scanSource)
        {
            Record(nameof(ProcessCustomCatalogAsync), scanSource);
            return Task.FromResult(CustomCatalogStatus);
        }

        private static DriverUpdateProgressResponse Final(EDriverOperationCategory category) => new()
        {
            IsFinalResponse = true,
            PercentageCompleted = 100,
            OperationCategory = category,
            DriverInstallInfo = new() { AllDriversProgress = new() }
        };
    }
}
