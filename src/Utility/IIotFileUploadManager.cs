using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// File uploads for remote commands. Each Try method returns false on failure. FusDetails comes
    /// back through out and is always assigned, as C# requires for out parameters.
    /// </summary>
    public interface IIotFileUploadManager
    {
        /// <summary>
        /// To click feed
        /// </summary>
        /// <param name="commandInfo"></param>
        /// <returns></returns>
        public bool TryUploadClickFeed(RemoteCommandInfo commandInfo, out FusDetails fusDetails);

        /// <summary>
        /// Upload logs to server
        /// </summary>
        /// <param name="commandInfo"></param>
        /// <returns></returns>
        public bool TryUploadCollections(RemoteCommandInfo commandInfo, out FusDetails fusDetails);

        /// <summary>
        /// Upload debug logs to server
        /// </summary>
        /// <param name="debugLogsRequest"></param>
        /// <returns></returns>
        public void UploadDebugLogs(List<DebugLogsRequest> debugLogsRequest, out FusDetails fusDetails);
    }
}
