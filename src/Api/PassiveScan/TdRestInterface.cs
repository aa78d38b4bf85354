/*
 * Sends a PUT to the SATD reboot-notification endpoint for this device and reports success as a
 * boolean. SendSystemRestartedNotification decrypts the base URL from configuration, checks its
 * domain and requires a device service tag. It then builds authorization headers through
 * GetRebootApiHeaders and appends the service tag to the URL. Client version, subclient type and
 * device id go along as a second set of header pairs. Each failed step logs and returns false,
 * exceptions included, and a non-empty response string also counts as an error.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.RestFramework;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.WebServiceInfrastructure;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    public class TdRestInterface : ITdRestInterface
    {

        /// <summary>
        /// ASP Setting Key Value for REBOOT MESSAGE URL
        /// </summary>
        private const string SatdRebootNotificationUrlKey = "SATDSystemRebootNotifyUrl";

        /// <summary>
        /// To access the plugin level dependent objects
        /// </summary>
        private readonly IDependentPluginObject _dependentPluginObject;
        private readonly IRestClient _restClient;
        private readonly IEApiKeyProvider _keyProvider;
        private readonly IEncryptionDecryption _encryptorDecryptor;
        private readonly ICertificateUtility _certificateUtility;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(TdRestInterface));

        #region CONSTRUCTOR

        public TdRestInterface(IDependentPluginObject dependentPluginObject, IRestClient restClient, IEApiKeyProvider keyProvider,
            IEncryptionDecryption encryptorDecryptor, ICertificateUtility certificateUtility)
        {
            _dependentPluginObject = dependentPluginObject;
            _restClient = restClient;
            _keyProvider = keyProvider;
            _encryptorDecryptor = encryptorDecryptor;
            _certificateUtility = certificateUtility;
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Notifies SATD if the system is restarted after driver install.
        /// </summary>
        public bool SendSystemRestartedNotification()
        {
            try
            {
                // Create endpoint
                _logger.Info("Attempting to send reboot notification to SATD.");

                // The configured URL is decrypted with the access provider key before any check; a
                // missing or undecryptable value shows up as an empty result below.
                string sAtdUrl = _encryptorDecryptor.DecryptString(IotServiceContainer.Configuration[SatdRebootNotificationUrlKey], _keyProvider.GetAccessProviderKey());

                if (string.IsNullOrEmpty(sAtdUrl))
                {
                    _logger.Error($"Failed to retrieve endpoint from key : {SatdRebootNotificationUrlKey}.");
                    return false;
                }
                else if (!_certificateUtility.ValidateDomain(sAtdUrl))
                {
                    _logger.Error($"Invalid URL Domain.");
                    return false;
                }

                var deviceInfo = _dependentPluginObject.CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult(false);
                // The null-conditional makes a missing device record fail the same check as an
                // empty service tag.
                if (string.IsNullOrEmpty(deviceInfo?.ServiceTag))
                {
                    _logger.Error($"Invalid Service Tag.");
                    return false;
                }
                // Create header
                var rebootApiHeader = GetRebootApiHeaders();
                // GetRebootApiHeaders returns an empty dictionary when the API key or token is
                // missing, so a count of zero signals that failure.
                if (rebootApiHeader.Count == 0)
                {
                    _logger.Error($"Failed to create request headers.");
                    return false;
                }
                string deviceId = deviceInfo.ServiceTag;
                // The service tag becomes the last path segment: a base ending in /reboot with tag
                // ABC123 gives /reboot/ABC123.
                string fullSATDURL = sAtdUrl + @"/" + deviceId;

                var clientVersion = _dependentPluginObject.CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The subclient type is sent as the ToString text of whatever the store returns.
                var subclientTypeString = _dependentPluginObject.CentralDataStore.GetSubClientTypeAsync().GetAsyncResult(false).ToString();
                // These pairs travel separately from the authorization headers; DeviceID repeats
                // the tag already placed in the URL.
                var headerValuePair = new Dictionary<string, string>
                {
                    {"ClientVersion", clientVersion.Version },
                    { "SubClientType", subclientTypeString },
                    { "DeviceID", deviceId }
                };

                //Notify SATD of the system restart
                _logger.Info($">>RebootNotification | REST.");
                // An empty placeholder object is sent as the body, and any response text comes
                // back through the out parameter.
                _restClient.PerformActionAndGetResponseString(EHttpRestVerb.Put, fullSATDURL, rebootApiHeader, new object(), headerValuePair, out string response);
                _logger.Info($"<<RebootNotification | REST.");

                // Success is signalled by an empty response, so any returned text is logged as the
                // error.
                if (!string.IsNullOrEmpty(response))
                {
                    _logger.Error($"Some error occurred while sending reboot-notification. Error : {response}.");
                    return false;
                }
                _logger.Info("Reboot-Required notification has been successfully sent to SATD.");
                return true;

            }
            catch (Exception ex)
            {
                _logger.Error($"Error while sending reboot message to SATD: {ex.Message}.");
            }
            // This line is reached only after an exception.
            return false;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// The install build selects the SATD gateway API key. Both the key and the access token
        /// must be non-empty, or an empty dictionary is returned instead of partial headers.
        /// </summary>
        private Dictionary<string, string> GetRebootApiHeaders()
        {
            var installDetail = _dependentPluginObject.CentralDataStore.GetInstallDetailsAsync().GetAsyncResult(false);
            var apiKey = _keyProvider.GetSatdGatewayApiKey(installDetail.Build);
            if (string.IsNullOrEmpty(apiKey))
            {
                _logger.Error("Failed to fetch the SATD Gateway API key.");
                return new Dictionary<string, string>();
            }
            string jwt = _dependentPluginObject.MyAccount.GetAccessTokenAsync().GetAsyncResult(false);
            if (string.IsNullOrEmpty(jwt))
            {
                _logger.Error("Failed to get JWT.");
                return new Dictionary<string, string>();
            }
            // The token goes under the Bearer scheme in Authorization, and the key goes as is
            // under apikey.
            return new Dictionary<string, string>
            {
                {"Authorization", "Bearer " + jwt },
                { "apikey", apiKey }
            };
        }

        #endregion
    }
}
