// Stand-in for the host's file upload plug-in: records each upload and answers a new token; a test can make the next upload fail.
using Torritix.DordeTor.Client.DomainModel.Iot;
using EUploadType = Torritix.DordeTor.Client.AgentContracts.Enums.EUploadType;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IFileUpload
    {
        Task<FusDetails> UploadClickFeedAsync(EUploadType uploadType);
        Task<FusDetails> UploadCollectionsAsync(EUploadType uploadType);
        Task<FusDetails> UploadDebugLogsAsync(List<DebugLogsRequest> debugLogsRequest);
    }

    public class FileUploadStandIn : StandInBase, IFileUpload
    {
        private volatile bool _failNext;

        /// <summary>Test hook: the next upload answers without a token (upload failed).</summary>
        public void FailNextUpload() => _failNext = true;

        public Task<FusDetails> UploadClickFeedAsync(EUploadType uploadType) => Upload(nameof(UploadClickFeedAsync), uploadType);
        public Task<FusDetails> UploadCollectionsAsync(EUploadType uploadType) => Upload(nameof(UploadCollectionsAsync), uploadType);
        public Task<FusDetails> UploadDebugLogsAsync(List<DebugLogsRequest> debugLogsRequest) => Upload(nameof(UploadDebugLogsAsync), debugLogsRequest);

        private Task<FusDetails> Upload(string method, object files)
        {
            Record(method, files);
            bool fail = _failNext;
            _failNext = false;
            return Task.FromResult(fail ? new FusDetails() : new FusDetails { FusId = Guid.NewGuid().ToString() });
        }
    }
}
