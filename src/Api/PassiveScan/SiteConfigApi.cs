/*
 * Handles a site configuration command carried in the routed message itself. The JSON is parsed,
 * checked for a positive time, and passed to the delta tracker, which decides whether it runs. An
 * accepted command triggers a blocking site configuration sync, whose outcome picks the status
 * code and log level. A failure also uploads debug logs to get a file token. A remote command
 * state record with DMTF start and end times is then written to the state logger, and the finally
 * block records the command as handled only when the sync succeeded.
 */
using System;
using System.Text.Json;
using System.Management;
using System.Collections.Generic;

using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities.StateLogger;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.DomainModel.AddLogger;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    public class SiteConfigApi : BaseHandler
    {
        #region Private Variables
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IDeltaTrecker _deltaTrecker;
        private readonly ISystemStateLogger _stateLogger;
        private readonly IIotFileUploadManager _iotFileUploadManager;
        #endregion Private Variables

        #region Constructor
        public SiteConfigApi(IDependentPluginObject dependentPluginObject, IIotDataAccess iotDataAccess,
            IDeltaTrecker deltaTrecker, IMessageRouterManager messageRouterManager, ISystemStateLogger stateLogger, IIotFileUploadManager iotFileUploadManager) : base(messageRouterManager)
        {                                   
            _dependentPluginObject = dependentPluginObject;
            _iotDataAccess = iotDataAccess;
            _deltaTrecker = deltaTrecker;
            _stateLogger = stateLogger;
            _iotFileUploadManager = iotFileUploadManager;
        }        
        #endregion Constructor

        #region Override Functions
        public override void Invoke(BaseCommand message)
        {
            // Declared outside the try so finally can see it; it can still be null there, and
            // finally then skips it because the status flag stays false unless the sync ran.
            SiteConfig siteConfigCommand = null;
            var siteconfigCallStatus = false;
            try
            {
                if (string.IsNullOrEmpty(message.Command))
                {
                    Logger.Info("Received invalid site config command: " + message.Command);
                    return;
                }

                siteConfigCommand = JsonSerializer.Deserialize<SiteConfig>(message.Command);

                if (siteConfigCommand == null || siteConfigCommand.time <= 0)
                {
                    Logger.Info("Received invalid site config command Time: " + message.Command);
                    return;
                }

                // The tracker judges the raw command text together with its version; a rejected
                // command returns before any sync, leaving the status false.
                var isValidCommand = _deltaTrecker.IsValidSiteConfigCommand(message.Command, siteConfigCommand.DtVersion);

                Logger.Info($"Delta tracker command status check: {isValidCommand}");

                if (!isValidCommand)
                {
                    return;
                }
                siteconfigCallStatus = _dependentPluginObject.SiteConfigurationManager.SyncSiteConfigurationAsync().ConfigureAwait(false).GetAwaiter().GetResult();                

                Logger.Info($"Site config call status: {siteconfigCallStatus}");

                // Defaults describe a failed sync and switch to the success code and Debug level
                // only when the sync returned true.
                var statusCode = IotCodeInformation.SiteConfigCallFailed.Code;
                var debugLogLevel = SystemStateLogLevel.Error;

                if (siteconfigCallStatus)
                {
                    debugLogLevel = SystemStateLogLevel.Debug;
                    statusCode = IotCodeInformation.SiteConfigCallSuccess.Code;
                }

                var fileToken = string.Empty;
                if (!siteconfigCallStatus)
                {
                    // On failure, API debug logs flagged as a site config failure are uploaded;
                    // the upload's FusId becomes the file token, which stays empty if no upload
                    // details come back.
                    var logInfo = CommonUtility.GetDebugLogInfo(EDebugLogType.Api);
                    logInfo.IsSiteConfigCallFailed = true;
                    List<DebugLogsRequest> lstLogInfo = new List<DebugLogsRequest> { logInfo };
                    _iotFileUploadManager.UploadDebugLogs(lstLogInfo, out FusDetails fusDetails);
                    if (fusDetails != null)
                    {
                       fileToken = fusDetails?.FusId;
                    }
                }
                
                // StartTime is the command's own timestamp and EndTime the moment of logging, both
                // converted to DMTF date-time strings by System.Management.
                var remoteCommandStateInfo = new RemoteCommandStateInfo
                {
                    DtVersion = siteConfigCommand.DtVersion.ToString(),
                    CommandName = "SiteConfig",
                    CommandSource = "RemotefAction",
                    StatusCode = statusCode,
                    FileToken = fileToken,
                    StartTime = ManagementDateTimeConverter.ToDmtfDateTime(siteConfigCommand.time.ConvertToSystemDateTimeFromUnixTimeStamp()),
                    EndTime = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now)
                };

                _stateLogger.LogRemoteCommandState(JsonSerializer.Serialize(remoteCommandStateInfo), LogOwners.iDRAC_SecureConnect, debugLogLevel);
            }
            catch (Exception ex)
            {
                // An exception thrown after a successful sync, such as while logging state, leaves
                // the status true, so finally still records the command.
                Logger.Error("Error occured while invoking SiteConfig call, Details:" + ex.Message);
            }
            finally
            {
                UpdateInprogressCommandStatus(siteConfigCommand, siteconfigCallStatus);
            }
        }

        /// <summary>
        /// On success, updates the SiteConfig command state and saves a received-command record
        /// keyed by name, time and version unless one already exists, so repeated handling adds no
        /// duplicate. A failed or skipped command records nothing.
        /// </summary>
        private void UpdateInprogressCommandStatus(SiteConfig siteConfigCommand, bool siteconfigCallStatus)
        {
            if (siteconfigCallStatus)
            {
                _iotDataAccess.UpdateIotCommandState(EIoTCommand.SiteConfig, siteConfigCommand.DtVersion, EIoTCommand.SiteConfig.ToString());
                if (!_iotDataAccess.IsReceivedIotCommandExist(EIoTCommand.SiteConfig.ToString(), siteConfigCommand.time, siteConfigCommand.DtVersion))
                {
                    _iotDataAccess.SaveReceivedIotCommand(siteConfigCommand.DtVersion, EIoTCommand.SiteConfig.ToString(), siteConfigCommand.time);
                }
            }
        }
        #endregion Override Functions

        #region Private Const
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(SiteConfigApi));
        #endregion Private Variables
    }
}
