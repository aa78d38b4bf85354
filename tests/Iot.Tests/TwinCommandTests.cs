/*
 * Checks the simple twin commands one at a time. Each starts from a desired-property patch and is
 * judged by reported properties and by calls recorded on the host services. The commands are
 * custom add-ons, feature elevation with its retry job, data erase, remediation, warranty and
 * asset changes, site configuration, and re-provisioning by cloud-to-device message. Several tests
 * lean on the queue's order: a later command in a patch is used as the sign that earlier ones have
 * had their turn. That lets the tests show both that repeats are skipped and that the queue still
 * moves on.
 */
using System.Text.Json.Nodes;
using Torritix.DordeTor.Client.DomainModel.Sanitization;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.DordeTor.Client.Utilities.StateLogger;
using Torritix.Stubs.Azure;
using Xunit;

namespace Iot.Tests
{
    /// <summary>The twin's simple commands, re-provisioning and site configuration, each from the hub.</summary>
    [Collection("plugin")]
    public class TwinCommandTests
    {
        private readonly PluginFixture _fixture;

        public TwinCommandTests(PluginFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
        }

        /// <summary>
        /// Returns the named node of the reported properties, or null when it is absent.
        /// </summary>
        private JsonNode Reported(string node) => JsonNode.Parse(_fixture.Device.ReportedProperties)[node];

        /// <summary>
        /// Counts how many times the named method has been recorded on the given host service.
        /// </summary>
        private static int Count(Torritix.DordeTor.Client.AgentContracts.StandInBase standIn, string method) => standIn.Calls.Count(c => c.Method == method);

        [Fact]
        public void CustomAddOnInsideTheWindowIsSkipped()
        {
            _fixture.Device.SetDesiredProperties("{\"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"w1\"]}}");
            Assert.True(Wait.Until(() => Reported("customAddOn") != null));
            int calls = Count(_fixture.Host.NotificationManager, "ProcessAddOnAsync");

            // Waiting for warrantyChange's call shows that the patch has been handled, and by then
            // the repeated add-on has added no call.
            _fixture.Device.SetDesiredProperties("{\"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"w1\"]}, \"warrantyChange\": {\"aposDt\": 31, \"Dt\": 1}}");
            Assert.True(Wait.Until(() => Count(_fixture.Host.Warranty, "GetWarrantyAsync") > 0));
            Assert.Equal(calls, Count(_fixture.Host.NotificationManager, "ProcessAddOnAsync"));
        }

        [Fact]
        public void FeatureElevationNotDownloadedIsRetriedByItsJob()
        {
            var policy = _fixture.Host.PolicyManager;
            int calls = Count(policy, "UpdateConfigurationFilesAsync");
            // Setting ConfigurationFilesUpdated to false makes the update fail, so a retry job is
            // set up.
            policy.ConfigurationFilesUpdated = false;
            try
            {
                // A new Guid in the key keeps this request different from any earlier one on the
                // shared fixture.
                _fixture.Device.SetDesiredProperties("{\"featureElevation\": {\"Files\": [[\"DordeTorConfiguration.cab\", \"key-" + Guid.NewGuid() + "\"]]}}");
                Assert.True(Wait.Until(() => Reported("featureElevation")?["ackDt"] != null));
                Assert.True(Wait.Until(() => Count(policy, "UpdateConfigurationFilesAsync") == calls + 1));
                // The retry is not immediate: half a second later there is still only one call.
                Thread.Sleep(500);
                Assert.Equal(calls + 1, Count(policy, "UpdateConfigurationFilesAsync"));
            }
            finally
            {
                // Restored even on failure so that the retry succeeds and later tests see the
                // files as updated.
                policy.ConfigurationFilesUpdated = true;
            }
            // Firing the job by hand runs the retry, which makes the second call.
            _fixture.Host.Scheduler.Fire("FeatureElevationJob");
            Assert.True(Wait.Until(() => Count(policy, "UpdateConfigurationFilesAsync") == calls + 2));
        }

        [Fact]
        public void DataEraseIsAcknowledgedThenSanitized()
        {
            // The desired node is named DataErase and is reported back as dataErase.
            _fixture.Device.SetDesiredProperties("{\"DataErase\": {\"src\": 3, \"time\": 1700000123}}");
            Assert.True(Wait.Until(() => Reported("dataErase")?["ackDt"] != null));
            Assert.Equal(3, (long)Reported("dataErase")["src"]);
            // The desired time becomes the CommandTime of the sanitization parameters.
            Assert.True(Wait.Until(() => _fixture.Host.DataSanitization.Calls.Any(c => ((SanitizationParameters)c.Args[0]).CommandTime == 1700000123)));
        }

        [Fact]
        public void RemediationCallsTheHostWithSourceAndMessage()
        {
            _fixture.Device.SetDesiredProperties("{\"remediation\": {\"src\": 1, \"time\": 1700000000, \"msgId\": \"m-42\"}}");
            Assert.True(Wait.Until(() => Reported("remediation") != null));
            // The msgId reaches the host as ProcessRemediationAsync's second argument.
            Assert.Contains(_fixture.Host.RemediationManager.Calls, c => c.Method == "ProcessRemediationAsync" && (string)c.Args[1] == "m-42");
        }

        [Fact]
        public void WarrantyAndAssetChangesRunInOrderAndRepeatsAreSkipped()
        {
            int warranty = Count(_fixture.Host.Warranty, "GetWarrantyAsync");
            int asset = Count(_fixture.Host.RegistrationManager, "GetAssetDeviceDetailsAsync");
            // Two commands of one patch: the second runs only after the first has finished.
            _fixture.Device.SetDesiredProperties("{\"warrantyChange\": {\"aposDt\": 77, \"Dt\": 1}, \"assetChange\": {\"regDt\": 88, \"Dt\": 1}}");
            Assert.True(Wait.Until(() => Count(_fixture.Host.Warranty, "GetWarrantyAsync") == warranty + 1
                && Count(_fixture.Host.RegistrationManager, "GetAssetDeviceDetailsAsync") == asset + 1));

            // aposDt 77 and regDt 88 are unchanged, so both changes are repeats and only Dt
            // differs. The customAddOn that follows shows the queue has already passed them.
            _fixture.Device.SetDesiredProperties("{\"warrantyChange\": {\"aposDt\": 77, \"Dt\": 2}, \"assetChange\": {\"regDt\": 88, \"Dt\": 2}, \"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"after\"]}}");
            Assert.True(Wait.Until(() => Reported("customAddOn") != null));
            Assert.Equal(warranty + 1, Count(_fixture.Host.Warranty, "GetWarrantyAsync"));
            Assert.Equal(asset + 1, Count(_fixture.Host.RegistrationManager, "GetAssetDeviceDetailsAsync"));
        }

        [Fact]
        public void SiteConfigRunsOnlyForANewerTime()
        {
            var manager = _fixture.Host.SiteConfigurationManager;
            var stateLogger = (SystemStateLoggerBase)IotServiceContainer.ServiceProvider.GetService(typeof(ISystemStateLogger));
            int calls = Count(manager, "SyncSiteConfigurationAsync");
            int states = stateLogger.Entries.Count;
            _fixture.Device.SetDesiredProperties("{\"SiteConfig\": {\"time\": 2000, \"DtVersion\": 11}}");
            // A sync also writes a system-state log entry.
            Assert.True(Wait.Until(() => Count(manager, "SyncSiteConfigurationAsync") == calls + 1 && stateLogger.Entries.Count > states));

            // Neither an equal time of 2000 with a new DtVersion nor the older time 1000 is newer
            // than 2000, so neither syncs.
            _fixture.Device.SetDesiredProperties("{\"SiteConfig\": {\"time\": 2000, \"DtVersion\": 12}}");
            _fixture.Device.SetDesiredProperties("{\"SiteConfig\": {\"time\": 1000, \"DtVersion\": 13}}");
            Thread.Sleep(1000);
            Assert.Equal(calls + 1, Count(manager, "SyncSiteConfigurationAsync"));
        }

        [Fact]
        public void ReProvisioningClearsTheConnectionStringAndStops()
        {
            string good = _fixture.Host.Settings.ConnectionString;
            // The expiry is in the future, so the Cmd 0 message is acted on.
            long future = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds();
            try
            {
                _fixture.Device.SendCloudToDeviceMessage("{\"Cmd\": 0, \"ExpDateTime\": " + future + "}");
                // Re-provisioning empties the stored connection string and drops the connection.
                Assert.True(Wait.Until(() => _fixture.Host.DataStore.Registration.ConnectionString == string.Empty));
                Assert.True(Wait.Until(() => !_fixture.Plugin.GetIotConnectionStatusAsync().Result));
            }
            finally
            {
                _fixture.Host.DataStore.UpdateConnectionStringAsync(good).Wait();
            }
            Assert.True(Wait.Until(() => _fixture.Plugin.GetIotConnectionStatusAsync().Result));
            // The queue moves on after re-provisioning.
            _fixture.Device.SetDesiredProperties("{\"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"next\"]}}");
            Assert.True(Wait.Until(() => Reported("customAddOn") != null));
        }
    }
}
