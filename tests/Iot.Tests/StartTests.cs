/*
 * Exercises the IoT plugin end to end through a shared fixture. Desired-property patches and
 * cloud-to-device messages go in through the fixture's device. The tests then check reported
 * properties, recorded host calls, the stored connection string and connection status. All plugin
 * test classes share one collection fixture, so each test reads call counts before acting and
 * asserts on the difference. Wait.Until polls for asynchronous effects, and fixed sleeps are used
 * only where a test must show that something did not happen.
 */
using System.Text.Json.Nodes;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Xunit;

namespace Iot.Tests
{
    /// <summary>The start: connection, the twin command round trip and the rules IotManager rests on.</summary>
    [Collection("plugin")]
    public class StartTests
    {
        private readonly PluginFixture _fixture;

        public StartTests(PluginFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds a new instance for every test while the fixture is shared, so the reset
            // happens once per test.
            fixture.Reset();
        }

        /// <summary>
        /// Counts every ProcessAddOnAsync call recorded so far. Tests take it before and after
        /// acting so that only their own calls are measured.
        /// </summary>
        private int AddOnCalls => _fixture.Host.NotificationManager.Calls.Count(c => c.Method == "ProcessAddOnAsync");

        [Fact]
        public void DesiredCustomAddOnRunsOnceAndIsReported()
        {
            int calls = AddOnCalls;
            // The twin version is 900 here, and it is reused below to show that a repeated version
            // is not run again.
            _fixture.Device.SetDesiredProperties("{\"$version\": 900, \"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"a\", \"b\"]}}");

            // An ackDt under customAddOn in the reported properties marks the command as handled.
            Assert.True(Wait.Until(() => JsonNode.Parse(_fixture.Device.ReportedProperties)["customAddOn"]?["ackDt"] != null));
            var call = _fixture.Host.NotificationManager.Calls.Last(c => c.Method == "ProcessAddOnAsync");
            // The desired Id array reaches the host as ProcessAddOnAsync's first argument.
            Assert.Equal(new[] { "a", "b" }, (IEnumerable<string>)call.Args[0]);

            // The same twin version again is not run.
            _fixture.Device.SetDesiredProperties("{\"$version\": 900, \"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"c\"]}}");
            // There is nothing to poll for when the command must not run, so a fixed wait gives it
            // the chance to run anyway.
            Thread.Sleep(1000);
            // Only the first patch added a call, even though the second carried a different Id.
            Assert.Equal(calls + 1, AddOnCalls);
        }

        [Fact]
        public void NodeNamedByClientNodeIsQueued()
        {
            _fixture.Device.SetDesiredProperties("{\"sysRestore\": {\"Source\": 1, \"Sequence\": 5}}");
            Assert.True(Wait.Until(() => JsonNode.Parse(_fixture.Device.ReportedProperties)["sysRestore"] != null));
        }

        [Fact]
        public void ExpiredCloudToDeviceMessageIsDropped()
        {
            long past = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
            // Cmd 0 is the same message that re-provisions in TwinCommandTests. Because it has
            // expired, the registration and the connection must stay as they were.
            _fixture.Device.SendCloudToDeviceMessage("{\"Cmd\": 0, \"ExpDateTime\": " + past + "}");
            Thread.Sleep(1000);
            Assert.Equal(_fixture.Host.Settings.ConnectionString, _fixture.Host.DataStore.Registration.ConnectionString);
            Assert.True(_fixture.Plugin.GetIotConnectionStatusAsync().Result);
        }

        [Fact]
        public void MalformedConnectionStringLeavesThePluginUnconnected()
        {
            // This value is kept so that the finally block can put back the working string even if
            // the assertion fails, which leaves later tests connected.
            string good = _fixture.Host.Settings.ConnectionString;
            try
            {
                _fixture.Host.DataStore.UpdateConnectionStringAsync("HostName=broken;DeviceId=SVCTAG1").Wait();
                Assert.True(Wait.Until(() => !_fixture.Plugin.GetIotConnectionStatusAsync().Result));
            }
            finally
            {
                _fixture.Host.DataStore.UpdateConnectionStringAsync(good).Wait();
            }
            // Reconnecting after the restore shows that connection-string updates are followed in
            // both directions.
            Assert.True(Wait.Until(() => _fixture.Plugin.GetIotConnectionStatusAsync().Result));
        }

        [Fact]
        public void StoreQueueTakesAndFinishesACommand()
        {
            // Resolves the plugin's own data store from its service container so the command queue
            // can be driven directly.
            var store = IotServiceContainer.ServiceProvider.GetService(typeof(IIotDataAccess)) as IIotDataAccess;
            store.SaveCommand("{}", 5, EIoTCommand.warrantyChange, 1);

            // Taking a command marks it in progress, and its MessageId is the command name.
            var command = store.ProcessCommand();
            Assert.Equal("warrantyChange", command.MessageId);
            Assert.NotNull(store.GetInProgressCommand());
            // While a command is in progress nothing else is handed out, so commands run one at a
            // time.
            Assert.Null(store.ProcessCommand());

            store.UpdateInProgressCommandStatus(Torritix.DordeTor.Client.DomainModel.RemoteScanStatus.Completed);
            // Completing the in-progress command clears it and frees the queue.
            Assert.Null(store.GetInProgressCommand());
        }
    }
}
