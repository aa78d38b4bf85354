using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Processor;
using Torritix.DordeTor.Client.Plugin.Iot.Storage;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Text.Json;
using static Torritix.DordeTor.Client.Plugin.Iot.Utility.IotCodeInformation;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    /// <summary>
    /// Handler for Driver Scan API.
    /// </summary>
    public class DriverScanApi : BaseHandler
    {
        #region Private fields

        /// <summary>
        /// Iot Response Handler
        /// </summary>
        private readonly IIotResponseHandler _iotResponseHandler;

        /// <summary>
        /// Contains method signature required for retrieving In progress command information using database.
        /// </summary>
        private readonly IIotDataAccess _iotDataAccess;

        /// <summary>
        /// File upload manager.
        /// </summary>
        private readonly IIotFileUploadManager _iotFileUploadManager;

        /// <summary>
        /// IoT Event handlers
        /// </summary>
        private readonly IIoTEventHandlers _ioTEventHandlers;

        private readonly IIotScanProgressHelper _iotScanProgressHelper;
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IIotProcessor _iotProcessor;
        private readonly IIotUtility _iotUtility;

        /// <summary>
        /// Logger instance
        /// </summary>
        ///
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DriverScanApi));

        #endregion

        #region Constructor


        /// <summary>
        /// Initializes a new instance of the <see cref="DriverScanApi"/> class.
        /// </summary>
        ///
        /// <param name="iotResponseHandler">IoT response handler</param>
        /// <param name="iotDataAccess">IoT data access</param>
        /// <param name="iotFileUploadManager">IoT file upload manager</param>       
        /// <param name="messageRouterManager">Centralized Message router</param>
        /// <param name="ioTEventHandlers">IoT event handler</param>  
        /// <param name="iotScanProgressHelper">IoT scan progress helper</param>
        ///<param name="dependentPluginObject">Encapsulates Agent Functionalities</param> 
        public DriverScanApi(IIotResponseHandler iotResponseHandler, IIotDataAccess iotDataAccess,IIotFileUploadManager iotFileUploadManager,
             IMessageRouterManager messageRouterManager, IIoTEventHandlers ioTEventHandlers, IIotScanProgressHelper iotScanProgressHelper,
             IDependentPluginObject dependentPluginObject) : base(messageRouterManager)
        {
            _iotResponseHandler = iotResponseHandler;
            _iotDataAccess = iotDataAccess;
            _iotFileUploadManager = iotFileUploadManager;            
            _ioTEventHandlers = ioTEventHandlers;
            _iotScanProgressHelper = iotScanProgressHelper;
            _dependentPluginObject = dependentPluginObject;
            _iotProcessor = IotServiceContainer.ServiceProvider.GetService(typeof(IIotProcessor))
            as IIotProcessor;
            _iotUtility = IotServiceContainer.ServiceProvider.GetService(typeof(IIotUtility))
           as IIotUtility;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// API invoker.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void Invoke(MessageResponse message)
        {
            // Declared outside the try so the upload out-parameter has a variable to write into.
            FusDetails? fusDetails = null;
            try
            {
                InProgressCommand commandInfo = _iotDataAccess.GetInProgressCommand();
                if (commandInfo is null)
                {
                    return;
                }
                RemoteCommandInfo objRemoteCommandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(commandInfo.Command);
                objRemoteCommandInfo.Status = Enum.TryParse<RemoteScanStatus>(commandInfo.Status, out RemoteScanStatus remoteScanStatus) ? remoteScanStatus : RemoteScanStatus.RequestReceived;
                objRemoteCommandInfo.DtVersion = commandInfo.DtVersion;                
                DriverUpdateProgressResponse? scanresponse = (DriverUpdateProgressResponse?)message.ResponseData;

                // A recognised BDB pre-check failure ends the command before any progress or final
                // handling.
                if (HandleBdbPrecheckFailure(message.ErrorDetails, objRemoteCommandInfo))
                {
                    return;
                }
                //Update the progress complted for scan 
                if ((objRemoteCommandInfo.Cmd != RemoteScanCommand.CheckDriverCatalog && /*if it is not DriverCatalog case*/
                    objRemoteCommandInfo.src == RemoteActionTriggerdSource.TD) &&
                    (message.Progress >= 0 && message.Progress < 100 && _iotScanProgressHelper.IsProgressNeedToSend(message.Progress)))
                {
                    _iotResponseHandler.SendStatusMessage(RemoteScanCommand.ScanAndUpload, RemoteScanStatus.InProgress, message.Progress, objRemoteCommandInfo);
                }

                // scanresponse is not null-checked; a message without response data throws here
                // and is only logged.
                if (scanresponse.IsFinalResponse)
                {
                    Dictionary<string, object> details = new Dictionary<string, object>();
                    details[TD_KeyConst.TestResult] = TestResult.Pass;
                    if (!scanresponse.IsCancelled && scanresponse.ErrorInfo is null)
                    {
                        // When the processor has completed TD or catalog reporting itself, the
                        // generic upload and telemetry are skipped.
                        if (_iotProcessor.ProcessTDandDrvCatforDriverScan(objRemoteCommandInfo, message))
                        {
                            return;
                        }
                        var isFileUploaded = _iotFileUploadManager.TryUploadClickFeed(objRemoteCommandInfo, out fusDetails); 
                        Logger.Info($"File Upload Status:{isFileUploaded}.");
                        string scanFileToken = fusDetails?.FusId;

                        if (String.IsNullOrEmpty(scanFileToken))
                        {
                            _iotResponseHandler.SendErrorResponse(objRemoteCommandInfo, UploadFailedCode.Code);
                        }
                        else //no need to pass remoteCommandStatus if errorinfo is present
                        {
                            // Reported as InternalProgress before the telemetry, which carries the
                            // final scan data.
                            _iotResponseHandler.SendStatusMessage(RemoteScanCommand.ScanAndUpload, RemoteScanStatus.InternalProgress, message.Progress, objRemoteCommandInfo);
                            IotUtility.UpdateBiosPasswordInfo(details, _dependentPluginObject.CentralDataStore);
                            _iotResponseHandler.SendTelemetryMessage(objRemoteCommandInfo, scanFileToken, details);
                            _iotResponseHandler.SendStatusMessage(RemoteScanCommand.ScanAndUpload, RemoteScanStatus.Completed, 100, objRemoteCommandInfo);
                        }
                    }
                    else if (scanresponse.IsCancelled)
                    {
                        HandleScanCancellation(objRemoteCommandInfo);
                    }
                    else if (scanresponse.ErrorInfo is not null)
                    {
                        _iotUtility.ProcessErrorFromResponse(message, scanresponse, objRemoteCommandInfo, ScanErrorCode.Code, _ioTEventHandlers);
                    }
                   
                    // Runs for every final response, whichever branch above was taken, so the next
                    // scan starts with no handler and fresh progress segments. A response the
                    // processor handled returned above; it deregisters and resets them itself.
                    _ioTEventHandlers.DeregisterDriverScanProgressMessage();
                    _iotScanProgressHelper.InitializeMessageSegment();
                    
                }
            }
            catch (Exception exp)
            {
                Logger.Error("Error occurred while processing response for Driver scan: " + exp.Message);
            }
        }

        /// <summary>
        /// Handles BDB pre-check failures by detecting error codes and providing the necessary details.
        /// </summary>
        /// <param name="errorDetails">The error details to check against.</param>
        /// <param name="remoteCommandInfo">The command to report the BDB pre-check failure for.</param>
        /// <returns>True if the BDB pre-check failed and the error response was sent, otherwise false.</returns>
        private bool HandleBdbPrecheckFailure(ErrorDetails errorDetails, RemoteCommandInfo remoteCommandInfo)
        {
            bool isBdbPreCheckUpdated = false;
            // A missing or empty error number means no pre-check failure, so normal processing
            // goes on.
            if (errorDetails == null || String.IsNullOrEmpty(errorDetails?.ErrorNumber))
                return isBdbPreCheckUpdated;

            // Only error numbers that map to an IoT code count; an unmapped number falls through
            // to normal handling.
            string iotErrorCode = IotUtility.GetIotErrorCodeFromBdbPreCheck(errorDetails.ErrorNumber);

            if (String.IsNullOrEmpty(iotErrorCode))
            {
                return isBdbPreCheckUpdated;
            }

            isBdbPreCheckUpdated = true;
            // Catalog checks report through their own error channel.
            if (remoteCommandInfo.Cmd == RemoteScanCommand.CheckDriverCatalog)
            {
                _iotResponseHandler.SendErrorResponsefrDrvCat(remoteCommandInfo, iotErrorCode);
            }
            else
            {
                _iotResponseHandler.SendErrorResponse(remoteCommandInfo, iotErrorCode);
            }

            return isBdbPreCheckUpdated;
        }

        /// <summary>
        /// Cancellation is reported as an error with the cancel code, using the catalog channel for
        /// catalog checks.
        /// </summary>
        private void HandleScanCancellation(RemoteCommandInfo commandInfo)
        {
            if(commandInfo.Cmd == RemoteScanCommand.CheckDriverCatalog)
            {
                _iotResponseHandler.SendErrorResponsefrDrvCat(commandInfo, ScanCancelCode.Code);
            }
            else
            {
                _iotResponseHandler.SendErrorResponse(commandInfo, ScanCancelCode.Code);
            }       
        }

        #endregion
    }
}
