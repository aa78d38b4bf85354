/*
 * Answers a commercial DTC cancel by reading the stored in-progress command and sending its
 * deserialized RemoteCommandInfo back through the response handler with the not-approved error
 * code. A failure such as a missing in-progress command or unparsable JSON is caught and logged,
 * and the in-progress status is left unchanged.
 */
using System;
using System.Text.Json;

using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    public class CommercialDtcCancelApi : BaseHandler
    {
        #region Private Variables
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotResponseHandler _iotResponseHandler;
        #endregion Private Variables

        #region Constructor
        public CommercialDtcCancelApi(IIotDataAccess iotDataAccess, IMessageRouterManager messageRouterManager, IIotResponseHandler iotResponseHandler) : base(messageRouterManager)
        {
            _iotDataAccess = iotDataAccess;
            _iotResponseHandler = iotResponseHandler;
        }
        #endregion Constructor

        #region Override Functions
        public override void Invoke(BaseCommand message)
        {
            try
            {
                // The routed message is not read; everything comes from the stored command.
                var inprogressCommand = _iotDataAccess.GetInProgressCommand();
                var remoteCommandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inprogressCommand.Command);
                _iotResponseHandler.SendErrorResponse(remoteCommandInfo, IotCodeInformation.NotApprovedCode.Code);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while invoking commercial dtc cancel Api call. Details:" + ex.Message);
            }
        }
        #endregion Override Functions

        #region Private Const
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CommercialDtcCancelApi));
        #endregion Private Variables
    }
}
