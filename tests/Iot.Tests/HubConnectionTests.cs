/*
 * Exercises the plug-in's hub connection against the in-memory hub: a changed connection string,
 * the ServiceTag and WarrantyInfo events, the hourly status job and the network job, and the
 * replay of reports and telemetry held back while the link was down. Drop imitates an SDK
 * disconnect with a chosen reason while the plug-in still holds its client, and Connected asks the
 * plug-in rather than the device. Raise sends a named event through the host agent with empty
 * arguments.
 */
using System.Text.Json.Nodes;
using Microsoft.Azure.Devices.Client;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.Stubs.Azure;
using Xunit;

namespace Iot.Tests
{
    /// <summary>The hub connection: the host's events that reconnect or stop it, and what was queued while it was down.</summary>
    [Collection("plugin")]
    public class HubConnectionTests
    {
        private const string Hourly = "CheckIotServiceStatusEveryHour";
        private const string NetworkJob = "IotOnNetworkConnectedChangeJob";
        private readonly PluginFixture _fixture;

        public HubConnectionTests(PluginFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
        }

        /// <summary>
        /// Blocks on the plug-in's own status so every Wait.Until poll reflects what the plug-in
        /// believes.
        /// </summary>
        private bool Connected => _fixture.Plugin.GetIotConnectionStatusAsync().Result;

        private void Raise(string name) => _fixture.Host.Agent.RaiseEvent(name, _fixture.Host, new EventManagerArgs(null));

        /// <summary>Drops the hub link as the SDK reports it; the plug-in keeps its client.</summary>
        private void Drop(ConnectionStatusChangeReason reason = ConnectionStatusChangeReason.Connection_Ok)
        {
            _fixture.Device.DropConnection(ConnectionStatus.Disconnected, reason);
            // Waits until the plug-in has noticed the drop, so later steps start from a known
            // disconnected state.
            Assert.True(Wait.Until(() => !Connected));
        }

        [Fact]
        public void ConnectionStringChangeReconnectsWithTheNewString()
        {
            var store = _fixture.Host.DataStore;
            string good = store.Registration.ConnectionString;
            // A second device with the same service tag on another hub, to see which hub the
            // plug-in ends up on.
            HubDevice other = IotHub.Get("other-hub.local").GetDevice("SVCTAG1");
            try
            {
                // Storing a connection string with the other host name is enough to move the
                // plug-in: the old device disconnects and the new one connects.
                store.UpdateConnectionStringAsync(good.Replace("example-hub.local", "other-hub.local")).Wait();
                Assert.True(Wait.Until(() => other.IsConnected && !_fixture.Device.IsConnected && Connected));
            }
            finally
            {
                // Restored in finally so later tests on the shared fixture talk to the fixture's
                // device again.
                store.UpdateConnectionStringAsync(good).Wait();
            }
            Assert.True(Wait.Until(() => _fixture.Device.IsConnected && !other.IsConnected));
        }

        [Fact]
        public void ServiceTagAndWarrantyEventsStopAndReconnect()
        {
            Drop();
            // A ServiceTag event reconnects a dropped link.
            Raise("ServiceTag");
            Assert.True(Wait.Until(() => Connected));

            // An invalid warranty stops the connection; a valid one reconnects only without a client.
            Raise("WarrantyInfo");
            // The fixture's warranty is invalid by default, so this event tears the connection
            // down on both sides.
            Assert.True(Wait.Until(() => !_fixture.Device.IsConnected && !Connected));
            var warranty = _fixture.Host.Warranty;
            warranty.SetValidForTest(true);
            try
            {
                Raise("WarrantyInfo");
                Assert.True(Wait.Until(() => Connected));
                // After Drop the client is still held, so the next valid-warranty event must not
                // reconnect.
                Drop();
                Raise("WarrantyInfo");
                // Waits until the warranty check has been made for this event, then pauses so a
                // wrong reconnect would have time to show.
                Assert.True(Wait.Until(() => warranty.Calls.Count(c => c.Method == "IsWarrantyStatusValidAsync") >= 3));
                Thread.Sleep(300);
                Assert.False(Connected);
            }
            finally
            {
                // Back to invalid, the state other tests expect.
                warranty.SetValidForTest(false);
            }
            // The hourly status job reconnects and keeps itself scheduled.
            Assert.True(_fixture.Host.Scheduler.Fire(Hourly));
            Assert.True(Wait.Until(() => Connected));
            Assert.True(_fixture.Host.Scheduler.Jobs.ContainsKey(Hourly));
        }

        [Fact]
        public void RetryExpiredWithTheNetworkUpReconnectsOnTheNetworkJob()
        {
            Drop();
            // A drop with the plain reason schedules no network job.
            Assert.False(_fixture.Host.Scheduler.Jobs.ContainsKey(NetworkJob));
            _fixture.Host.Scheduler.Fire(Hourly);
            Assert.True(Wait.Until(() => Connected));

            // Retry_Expired is the reason that makes the plug-in schedule the network job.
            Drop(ConnectionStatusChangeReason.Retry_Expired);
            Assert.True(Wait.Until(() => _fixture.Host.Scheduler.Jobs.ContainsKey(NetworkJob)));
            Assert.True(_fixture.Host.Scheduler.Fire(NetworkJob));
            Assert.True(Wait.Until(() => Connected && _fixture.Device.IsConnected));
            // The network job removes itself once it has reconnected.
            Assert.False(_fixture.Host.Scheduler.Jobs.ContainsKey(NetworkJob));
        }

        [Fact]
        public void ReportsAndTelemetryQueuedWhileDisconnectedAreSentInOrderOnReconnect()
        {
            Drop();
            // Sent while down, the final restore status is held and goes out as the sysRestore
            // reported property after reconnect.
            _fixture.Plugin.SendFinalSystemRestoreStatusAsync().Wait();
            // The sends run on pool threads; the 500 ms gap fixes which one is queued first, so
            // the replay order can be checked.
            var first = Task.Run(() => _fixture.Plugin.SendSystemRestoreD2CAsync(new CommandResult { DtVersion = "1", TimeStamp = 1700000000 }));
            Thread.Sleep(500);
            var second = Task.Run(() => _fixture.Plugin.SendSystemRestoreD2CAsync(new CommandResult { DtVersion = "2", TimeStamp = 1700000000 }));
            Task.WaitAll(first, second);
            Thread.Sleep(300);
            // Nothing may reach the hub while the link is down.
            Assert.Empty(_fixture.Device.Telemetry);
            Assert.Equal("{}", _fixture.Device.ReportedProperties);

            // The hourly job reconnects and the held items go out.
            _fixture.Host.Scheduler.Fire(Hourly);
            // Only these: a command left running by an earlier test may still report.
            string[] sent() => _fixture.Device.Telemetry.Select(t => (string)JsonNode.Parse(t)["CommandResult"]?["DtVersion"]).Where(v => v is "1" or "2" or "3").ToArray();
            Assert.True(Wait.Until(() => sent().Length == 2));
            // Telemetry replays in queue order.
            Assert.Equal(new[] { "1", "2" }, sent());
            Assert.NotNull(JsonNode.Parse(_fixture.Device.ReportedProperties)["sysRestore"]);

            // A send that fails on the link is not lost.
            _fixture.Device.FailNextSend();
            _fixture.Plugin.SendSystemRestoreD2CAsync(new CommandResult { DtVersion = "3", TimeStamp = 1700000000 }).Wait();
            // The failed send is sent again rather than dropped.
            Assert.True(Wait.Until(() => sent().Contains("3")));
        }
    }
}
