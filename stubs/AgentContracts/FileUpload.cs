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
        private volatile string _failNext;
        private volatile bool _throwNext;

        /// <summary>Test hook: the next upload fails with the given error number (no token, not UPLOAD_SUCCESS), or throws when asked.</summary>
        public void FailNextUpload(string errorNumber = "0", bool thrown = false) => (_failNext, _throwNext) = (errorNumber, thrown);

        public Task<FusDetails> UploadClickFeedAsync(EUploadType uploadType) => Upload(nameof(UploadClickFeedAsync), uploadType);
        public Task<FusDetails> UploadCollectionsAsync(EUploadType uploadType) => Upload(nameof(UploadCollectionsAsync), uploadType);
        public Task<FusDetails> UploadDebugLogsAsync(List<DebugLogsRequest> debugLogsRequest) => Upload(nameof(UploadDebugLogsAsync), debugLogsRequest);

        private Task<FusDetails> Upload(string method, object files)
        {
            Record(method, files);
            string fail = _failNext;
            _failNext = null;
            if (fail != null && _throwNext)
            {
                _throwNext = false;
                throw new IOException($"Upload failed with error {fail}.");
            }
            return Task.FromResult(fail != null ? new FusDetails { ErrorNumber = fail } : new FusDetails { FusId = Guid.NewGuid().ToString(), UploadStatus = EUploadStatus.UPLOAD_SUCCESS });
        }
    }
}
