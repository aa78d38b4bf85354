/*
 * Reports the case-creation outcome for a hardware remediation remote command that is stored as in
 * progress. Invoke loads the stored command, rebuilds a RemoteCommandInfo from its JSON, and fills
 * in the parsed status and the version. It acts only when the command is HardwareRemediation and
 * its status is AcceptedPendingUserInput or Cancelled. The message's Command text names the
 * IotCaseCreationStatus, and its parameters carry the case number. Any exception, including a
 * failed cast or parse, is logged and not rethrown.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    public class HWRemediationApi : BaseHandler
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(HWRemediationApi));
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotResponseHandler _iotResponseHandler;
        public HWRemediationApi(IMessageRouterManager messageRouterManager, IIotDataAccess iotDataAccess, IIotResponseHandler iotResponseHandler) : base(messageRouterManager)
        {
            _iotDataAccess = iotDataAccess;
            _iotResponseHandler = iotResponseHandler;
        }

        /// <summary>
        /// Invoke method
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                InProgressCommand currentCommand = _iotDataAccess.GetInProgressCommand();              
                // Nothing is reported when no command is stored, or when its command JSON, status
                // or version is missing.
                if (currentCommand == null || currentCommand.Command == null || currentCommand.Status == null || currentCommand.DtVersion == null)
                {
                    return;
                }
              
                var commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(currentCommand.Command);
                // A status string that does not parse becomes Unknown, which the status check
                // below then rejects.
                commandInfo.Status = Enum.TryParse(currentCommand.Status, out RemoteScanStatus statusvalue) ? statusvalue : RemoteScanStatus.Unknown;
                commandInfo.DtVersion = currentCommand.DtVersion;               
                // Parameters must be a List of string/object pairs. With no CaseNumber key, Find
                // returns the default pair, whose Value is null, so caseNumber is null.
                string caseNumber = (string)((List<KeyValuePair<string, object>>)message.Parameters).Find(x => x.Key == "CaseNumber").Value;

                if (commandInfo.Cmd != RemoteScanCommand.HardwareRemediation)
                {
                    return;
                }
                // Only accepted (AcceptedPendingUserInput, the status the TnC acceptance leaves) or
                // cancelled remediation commands get a result; a cancelled command can still
                // receive the case outcome.
                if (commandInfo.Status != RemoteScanStatus.AcceptedPendingUserInput && commandInfo.Status != RemoteScanStatus.Cancelled)
                {
                    return;
                }

                // Parsing ignores case, so "creationfailed" matches CreationFailed. A name that
                // does not parse throws, and the catch only logs it.
                var resultState = (IotCaseCreationStatus)Enum.Parse(typeof(IotCaseCreationStatus), message.Command, true);
                Logger.Info($"Iot HWRemediation is completed with status: {resultState} and CaseNumber: {caseNumber} ");
                // A status with no case here sends nothing.
                switch (resultState)
                {
                    case IotCaseCreationStatus.CreationSucceeded:
                        // Telemetry carries the case number as its last argument and goes out
                        // before the 100% Completed status.
                        _iotResponseHandler.SendTelemetryMessage(commandInfo, null, null, caseNumber);
                        _iotResponseHandler.SendStatusMessage(RemoteScanCommand.HardwareRemediation, RemoteScanStatus.Completed, 100, commandInfo);
                        break;
                    case IotCaseCreationStatus.CreationFailed:
                        _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.CaseCreationFailedCode.Code);
                        break;
                    case IotCaseCreationStatus.CreationCancelled:
                        _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.CaseCreationCancelledCode.Code);
                        break;
                    case IotCaseCreationStatus.CaseNumberNotFound:
                        _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.ErrorInHwRemediationCancel.Code);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged.
                Logger.Error("Exception occurred while sending Iot HWRemediation status :" + ex.Message);
            }
        }
    }
}
