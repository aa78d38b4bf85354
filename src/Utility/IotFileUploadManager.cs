using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using static Torritix.DordeTor.Client.AgentContracts.Enums;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Wrapper class for FileUpload to upload feed from SA to DCF
    /// </summary>
    public class IotFileUploadManager : IIotFileUploadManager
    {
        /// <summary>
        /// Provides reference to the interface to hold IAgent Object
        /// </summary>
        private readonly IAgent _agent = null;

        /// <summary>
        /// Provides reference to the interface to hold PluginResolver
        /// </summary>
        private readonly IPluginResolver _pluginResolver = null;

        /// <summary>
        /// Reference to DataAccess object
        /// </summary>
        private readonly IIotDataAccess _iotDataAccess;

        /// <summary>
        /// Gets the InternalFileUpload interface
        /// </summary>
        private AgentContracts.IFileUpload FileUpload
        {
            // Resolved on every access; if the plugin is missing this yields null and the call on
            // it throws, which the try blocks below catch.
            get
            {
                return _pluginResolver.GetInternalPlugin(_agent, typeof(AgentContracts.IFileUpload)) as AgentContracts.IFileUpload;
            }
        }

        /// <summary>
        /// Provides reference to the object for Logger class
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(IotFileUploadManager));

        /// <summary>
        /// Initializes a new instance of FileUploadManager.
        /// </summary>
        /// <param name="pluginResolver">Plugin resolver</param>
        /// <param name="iotDataAccess">Data access object</param>
        public IotFileUploadManager(IPluginResolver pluginResolver, IIotDataAccess iotDataAccess)
        {
            // Takes the agent from the shared container, not from a constructor argument, so that
            // container must already hold it when this object is built.
            _agent = IotServiceContainer.Agent;
            _pluginResolver = pluginResolver;
            _iotDataAccess = iotDataAccess;
        }

        /// <summary>
        /// Uploads the click feed to SA using DCF Agent
        /// </summary>
        /// <returns></returns>
        public bool TryUploadClickFeed(RemoteCommandInfo commandInfo, out FusDetails fusDetails)
        {
            // A null command fails before any upload, with fusDetails set to null.
            if (commandInfo is null)
            {
                _logger.Error("Command Info cannot be NULL.");
                fusDetails = null;
                return false;
            }

            _logger.Info($"Attempting to upload click feed. Command : {commandInfo.Cmd} | DtVersion : {commandInfo.DtVersion}.");

            fusDetails = null;
            try
            {
                // Always sends the MapView upload type; the command is only read for logging.
                fusDetails = FileUpload.UploadClickFeedAsync(EUploadType.MapView).GetAsyncResult();
                // True means the upload call returned without throwing; fusDetails may still be
                // null.
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred while uploading click-feed | Type : {EUploadType.MapView} | Error : {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Uploads the collections to SA using Torritix Agent Core
        /// </summary>
        /// <returns></returns>
        public bool TryUploadCollections(RemoteCommandInfo commandInfo, out FusDetails fusDetails)
        {
            if (commandInfo is null)
            {
                _logger.Error("Command Info cannot be NULL.");
                fusDetails = null;
                return false;
            }

            _logger.Info($"Attempting to upload collections. Command : {commandInfo.Cmd} | DtVersion : {commandInfo.DtVersion}.");

            fusDetails = null;
            try
            {
                // False from this check returns false with fusDetails null, the same result as a
                // failed upload.
                if (CanUploadFile(commandInfo))
                {
                    // Only this command uploads PlatformInfo; every other command uploads MapView.
                    if (commandInfo.Cmd is RemoteScanCommand.GetAll_ScanDecompress)
                    {
                        fusDetails = FileUpload.UploadCollectionsAsync(EUploadType.PlatformInfo).GetAsyncResult();
                    }
                    else
                    {
                        fusDetails = FileUpload.UploadCollectionsAsync(EUploadType.MapView).GetAsyncResult();
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The logged type is always MapView, even when the failed upload was PlatformInfo.
                _logger.Error($"Error occurred while uploading collections | Type : {EUploadType.MapView} | Error : {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Uploads the debug logs using Torritix Agent Core
        /// </summary>
        public void UploadDebugLogs(List<DebugLogsRequest> debugLogsRequest, out FusDetails fusDetails)
        {
            // No return value; a failure is logged and leaves fusDetails null, so callers must
            // check it.
            fusDetails = null;
            try
            {
                fusDetails = FileUpload.UploadDebugLogsAsync(debugLogsRequest).GetAsyncResult();
            }
            catch (Exception e)
            {
                _logger.Error($"Error occurred while uploading debuglogs | Type : {EDebugLogType.pclog} | Error : {e.Message}");
            }
        }


        private bool CanUploadFile(RemoteCommandInfo commandInfo)
        {
            // Commands from any source other than PPID are always allowed to upload.
            if (commandInfo.src != RemoteActionTriggerdSource.PPID)
            {
                return true;
            }

            // If Source is PPID then check if Agent is supposed to send feed out.
            bool canSendFile = !_iotDataAccess.GetAllCommandsByDtVersion(commandInfo.DtVersion)
                                              .Where(x => x.CommandType == EIoTCommand.RemoteAction).Any();

            _logger.Info($"Can Upload File : {canSendFile}");

            return canSendFile;
        }
    }
}
