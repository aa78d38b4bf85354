/*
 * Fetches the remote action messages for a commercial DTC trigger from a remote endpoint and turns
 * them into RemoteCommandInfo entries. The public method builds a GraphQL-style query from the
 * trigger's message ids and gathers install details, a gateway API key, and device and client
 * headers. It decrypts the endpoint URL from configuration and posts the query with the caller's
 * access token. The JSON response is deserialized and passed to a filter that drops messages whose
 * timeout has passed. Each failure logs and returns early with whichever tuple parts were already
 * set, and exceptions are caught rather than passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.RestFramework;
using Torritix.DordeTor.Client.WebServiceInfrastructure;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    public class CommercialDtcApiHelper : ICommercialDtcApiHelper
    {
        #region Private Variables
        private readonly IEncryptionDecryption _encryptorDecryptor;
        private readonly IRestClient _restClient;
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IEApiKeyProvider _keyProvider;
        /// <summary>
        /// The prefix and suffix wrap the message ids, serialized as a JSON array, inside the msgId
        /// filter. The query asks for each message's cmd, its retry, sendProgress and timeout
        /// config, its messageId and its params.
        /// </summary>
        private readonly string _dtcApiQueryPrefix = "{getRemoteActionMessages(filters: {msgId:";       
        private readonly string _dtcApiQuerySuffix = "}) {cmd config{retry sendProgress timeout}messageId params}}";
        #endregion Private Variables

        #region Constructor
        public CommercialDtcApiHelper(IEncryptionDecryption encryptorDecryptor, IRestClient restClient,
            IDependentPluginObject dependentPluginObject, IEApiKeyProvider keyProvider)
        {
            _encryptorDecryptor = encryptorDecryptor;
            _restClient = restClient;
            _dependentPluginObject = dependentPluginObject;
            _keyProvider = keyProvider;
        }
        #endregion Constructor

        #region Public Methods
        public (DtcRemoteActions, CommercialDtcResponseData) CallSatdApiAndUpdateCommandDetails(CommercialDtcCommandInfo commercialDtcCommand, string accessToken)
        {
            DtcRemoteActions dtcRemoteAction = null;
            CommercialDtcResponseData commercialDtcResponseData = null;

            try
            {
                var requestQuery = _dtcApiQueryPrefix + GetMessageIdsFromCommercialDtcCommand(commercialDtcCommand) + _dtcApiQuerySuffix;

                DtcGraphQlQuery dtcApiQuery = new DtcGraphQlQuery
                {
                    query = requestQuery                   
                };

                // Install details feed both the API key lookup and the ClientVersion header;
                // without them both tuple parts come back null.
                var installDetail = _dependentPluginObject.CentralDataStore.GetInstallDetailsAsync().GetAsyncResult<InstallDetails>();

                if (installDetail == null)
                {
                    Logger.Error("Error occured while getting the install details");
                    return (dtcRemoteAction, commercialDtcResponseData);
                }

                // The key is chosen by the install's build; an empty key ends the call with both
                // parts null.
                var satdGateWayApiKey = _keyProvider.GetSatdGatewayApiKey(installDetail?.Build);              

                if (string.IsNullOrEmpty(satdGateWayApiKey))
                {
                    Logger.Error("Error occured while getting the L7 token");
                    return (dtcRemoteAction, commercialDtcResponseData);
                }

                // Standard headers carry the caller's bearer token, the JSON content type and the
                // gateway key.
                var requestHeaders = new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + accessToken },
                    { "Content-Type", "application/json" },
                    { "apikey", satdGateWayApiKey }
                };

                var requestBody = JsonSerializer.Serialize(dtcApiQuery);

                // ServiceTag is read through a null-conditional, so missing device details give a
                // null DeviceID header value instead of an exception.
                var serviceTag = _dependentPluginObject.CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ServiceTag;

                var subClientType = _dependentPluginObject.CentralDataStore.GetSubClientTypeAsync().GetAsyncResult<EProjectType>();

                Dictionary<string, string> customHeaders = new Dictionary<string, string>()
                {
                    { "ClientVersion", installDetail?.Version },
                    { "SubClientType", subClientType.ToString() },
                    { "DeviceID", serviceTag }
                };

                // The endpoint URL is stored encrypted in configuration under CommercialDtcApi and
                // decrypted with the access provider key; an empty result stops before any request
                // is sent.
                var satdApiUrl = _encryptorDecryptor.DecryptString(IotServiceContainer.Configuration["CommercialDtcApi"], _keyProvider.GetAccessProviderKey(), null);

                if (string.IsNullOrEmpty(satdApiUrl))
                {
                    Logger.Error("Error occured while getting the SATD API URL");
                    return (dtcRemoteAction, commercialDtcResponseData);
                }

                // Any error text counts as failure, even when a body was returned.
                string response = _restClient.PerformAction(EHttpRestVerb.Post, satdApiUrl, requestHeaders, requestBody, customHeaders, out string responseError);

                if (string.IsNullOrEmpty(response) || !string.IsNullOrEmpty(responseError))
                {
                    Logger.Error($"Error occured in Satd Api call. Details:" + responseError);
                    return (dtcRemoteAction, commercialDtcResponseData);
                }

                commercialDtcResponseData = JsonSerializer.Deserialize<CommercialDtcResponseData>(response);

                // A response with no data object is returned with null actions, and the caller
                // treats that like a failed call.
                if (commercialDtcResponseData == null || commercialDtcResponseData.data == null)
                {
                    Logger.Error($"Error occured in Satd Api call. Details:" + responseError);
                    return (dtcRemoteAction, commercialDtcResponseData);
                }

                dtcRemoteAction = GetDtcRemoteActionsFromResonseData(commercialDtcResponseData, commercialDtcCommand);
            }
            catch (Exception ex)
            {
                // An exception after deserialization still returns the parsed response alongside
                // null actions.
                Logger.Error("Error occured while calling the SATD API. Details:" + ex.Message);
            }
            return (dtcRemoteAction, commercialDtcResponseData);
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// An empty id list yields an empty string, leaving nothing after msgId: in the query;
        /// otherwise the list is serialized as a JSON array.
        /// </summary>
        private static string GetMessageIdsFromCommercialDtcCommand(CommercialDtcCommandInfo commercialDtcCommand)
        {
            if (commercialDtcCommand?.msgId?.Count == 0)
            {
                return string.Empty;
            }

            return JsonSerializer.Serialize(commercialDtcCommand.msgId);
        }

        /// <summary>
        /// Returns null only when the response lists no messages. Otherwise it returns an object
        /// whose command list is empty when every message is skipped.
        /// </summary>
        private static DtcRemoteActions GetDtcRemoteActionsFromResonseData(CommercialDtcResponseData responseData, CommercialDtcCommandInfo commercialDtcCommand)
        {
            if (responseData == null || responseData.data == null || responseData.data.getRemoteActionMessages == null || responseData.data.getRemoteActionMessages.Count <= 0)
            {
                Logger.Info("No commands available in Dtc Api call");
                return null;
            }

            DtcRemoteActions dtcRemoteAction = new DtcRemoteActions
            {
                commands = new List<RemoteCommandInfo>()
            };

            foreach (var commandInfo in responseData.data.getRemoteActionMessages)
            {
                // Age is measured from the trigger's time, not from anything in the message.
                var commandTime = commercialDtcCommand.time.ConvertToSystemDateTimeFromUnixTimeStamp();

                // A message with no config is skipped. So is one whose trigger is older than its
                // timeout in seconds: with a timeout of 60, a trigger stamped 90 seconds ago gives
                // 90 > 60 and is dropped, while one stamped 45 seconds ago is kept.
                if (commandInfo.config == null || DateTime.Now.Subtract(commandTime).TotalSeconds > commandInfo.config.timeout)
                {
                    Logger.Info($"Timeout for command {commandInfo.cmd}");
                    continue;
                }

                // Each kept message takes its cmd and params from the response and its source,
                // time and version from the trigger, with CommercialDtc recorded as the origin.
                var satdApiResponseCommand = new RemoteCommandInfo
                {
                    Cmd = commandInfo.cmd,
                    Prms = commandInfo.Params,
                    src = commercialDtcCommand.src,
                    OriginSrc = RemoteActionTriggerdSource.CommercialDtc,
                    Time = commercialDtcCommand.time,
                    DtVersion = commercialDtcCommand.dtVersion
                };

                dtcRemoteAction.commands.Add(satdApiResponseCommand);
            }

            return dtcRemoteAction;
        }        
        #endregion Private Methods

        #region Private Const
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CommercialDtcApiHelper));
        #endregion Private Variables
    }
}
