/*
 * Drives the commercial remote-action path end to end on the shared plug-in. A RemoteActionV2
 * desired-property patch lists message ids, the plug-in asks the remote-action server for those
 * messages, runs the ones still live and reports a CommandResult in telemetry. Because every test
 * class shares one fixture, the constructor empties the store, the device and the server's
 * messages and recorded queries before each test. Results re-reads telemetry on every access so
 * Wait.Until sees new reports. Further tests cover the end-session cancel, the error codes for
 * unusable messages, source filtering and the scheduled restart notice.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.RestFramework;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace Iot.Tests
{
    /// <summary>Commercial remote actions (RemoteActionV2) over the remote-action service, their cancel, and the restart notice.</summary>
    [Collection("plugin")]
    public class CommercialDtcTests
    {
        private readonly PluginFixture _fixture;

        public CommercialDtcTests(PluginFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
            // Clearing the server here lets Server.Queries.Single() and
            // Assert.Single(Server.Queries) count only this test's lookups.
            fixture.Host.RemoteActionServer.Clear();
        }

        private RemoteActionServer Server => _fixture.Host.RemoteActionServer;

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Recomputed on each read: every telemetry string is parsed and only those carrying a
        /// CommandResult node are kept, so other telemetry is ignored.
        /// </summary>
        private List<JsonNode> Results => _fixture.Device.Telemetry.Select(t => JsonNode.Parse(t)["CommandResult"]).Where(r => r != null).ToList();

        /// <summary>
        /// The message body the server hands back; config.timeout is weighed against the patch's
        /// time, so with time Now - 10 a timeout of 5 has run out while 600 has not, as the first
        /// test relies on.
        /// </summary>
        private static string Message(string id, int cmd, int timeout) =>
            "{\"cmd\": " + cmd + ", \"config\": {\"retry\": 1, \"sendProgress\": true, \"timeout\": " + timeout + "}, \"messageId\": \"" + id + "\", \"params\": [\"" + id + "\"]}";

        /// <summary>
        /// msgId is serialized as a JSON array of all given ids, so one patch carries several
        /// messages and the server is asked for them in one query.
        /// </summary>
        private void Send(long time, int src, params string[] ids) =>
            _fixture.Device.SetDesiredProperties("{\"RemoteActionV2\": [{\"msgId\": " + JsonSerializer.Serialize(ids) + ", \"src\": " + src + ", \"time\": " + time + "}]}");

        [Fact]
        public void RemoteActionV2FetchesItsMessagesAndRunsTheLiveOnes()
        {
            // "old" (DiskCleanup) has timed out; kept, it would hold the queue before "live" (BulkCollection) ran.
            Server.AddMessage("old", Message("old", (int)RemoteScanCommand.DiskCleanup, 5));
            Server.AddMessage("live", Message("live", (int)RemoteScanCommand.BulkCollection, 600));
            Send(Now - 10, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "old", "live");

            Assert.True(Wait.Until(() => Results.Any(), 15000));
            // Both ids go out in a single query, in patch order, even though only one of them
            // runs.
            Assert.Equal(new[] { "old", "live" }, Server.Queries.Single());
            // Single() also proves the timed-out "old" message produced no CommandResult of its
            // own.
            Assert.Equal((int)RemoteScanCommand.BulkCollection, (int)Results.Single()["Cmd"]);
            Assert.Equal((int)RemoteActionTriggerdSource.COMMERCIAL_DTC, (int)Results.Single()["src"]);
        }

        [Fact]
        public void CancelOnDrvCatEndSessionReportsTheRunningActionNotApproved()
        {
            var store = (IIotDataAccess)IotServiceContainer.ServiceProvider.GetService(typeof(IIotDataAccess));
            Server.AddMessage("m", Message("m", (int)RemoteScanCommand.DiskCleanup, 600));
            Send(Now, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "m");
            // Cancelling is only meaningful once the action is the in-progress row, so the test
            // waits for that before clicking.
            Assert.True(Wait.Until(() => store.GetInProgressCommand()?.CommandType == EIoTCommand.RemoteAction));

            _fixture.Plugin.HandleCancelBtnClickAsync(ENotificationName.DrvCatEndSessionInitiated).Wait();
            Assert.True(Wait.Until(() => Results.Any()));
            Assert.Equal(IotCodeInformation.NotApprovedCode.Code, (string)Results.Single()["ErrorCode"]);
            Assert.Equal((int)RemoteScanCommand.DiskCleanup, (int)Results.Single()["Cmd"]);
        }

        [Fact]
        public void InvalidStaleTokenlessAndUnansweredCommandsReportTheirCodes()
        {
            var account = _fixture.Host.MyAccount;
            string token = account.AccessToken;
            Server.AddMessage("m", Message("m", (int)RemoteScanCommand.DiskCleanup, 600));
            // A time of 0 is reported as InvalidCommandCode, the first code in the list checked
            // below.
            Send(0, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "m");
            Assert.True(Wait.Until(() => Results.Count == 1, 15000));
            // 240 seconds old gives TimeOutCode.
            Send(Now - 240, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "m");
            Assert.True(Wait.Until(() => Results.Count == 2, 15000));
            // With no access token the lookup is not attempted and SatdApiCallFailed is reported
            // instead.
            account.AccessToken = null;
            try
            {
                Send(Now - 1, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "m");
                Assert.True(Wait.Until(() => Results.Count == 3, 15000));
            }
            finally
            {
                // Restored in finally because the account belongs to the shared fixture and later
                // tests need a token.
                account.AccessToken = token;
            }
            // An id the server does not hold reaches the service but still fails with
            // SatdApiCallFailed.
            Send(Now - 2, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "unknown");
            Assert.True(Wait.Until(() => Results.Count == 4, 15000));

            Assert.Equal(new[] { IotCodeInformation.InvalidCommandCode.Code, IotCodeInformation.TimeOutCode.Code, IotCodeInformation.SatdApiCallFailed.Code, IotCodeInformation.SatdApiCallFailed.Code }, Results.Select(r => (string)r["ErrorCode"]));
            // None of the four resolved a message, so each result carries the CommercialDtc
            // command rather than a message's own Cmd.
            Assert.All(Results, r => Assert.Equal((int)RemoteScanCommand.CommercialDtc, (int)r["Cmd"]));
            // Only the last one reached the service.
            Assert.Equal(new[] { "unknown" }, Server.Queries.Single());
        }

        [Fact]
        public void ForeignSourceIsNotQueuedAndATimeIsTakenOnce()
        {
            long time = Now;
            // A DirectToClient source in this node is not queued: it causes no query and no
            // result.
            Send(time - 1, (int)RemoteActionTriggerdSource.DirectToClient, "x");
            Send(time, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "x");
            // This one is queried; "x" is unknown to the server, so its result is
            // SatdApiCallFailed.
            Assert.True(Wait.Until(() => Results.Count == 1, 15000));
            // The same time again is ignored, since each time is taken once.
            Send(time, (int)RemoteActionTriggerdSource.COMMERCIAL_DTC, "x");
            // Absence cannot be polled for, so a fixed pause gives a wrongly accepted duplicate
            // time to show up as a second query or result.
            Thread.Sleep(1500);

            Assert.Single(Server.Queries);
            Assert.Equal(IotCodeInformation.SatdApiCallFailed.Code, (string)Results.Single()["ErrorCode"]);
        }

        [Fact]
        public void RestartNoticeIsSentOnceTheMachineHasBootedSinceAndRestartIsAskedOfTheHost()
        {
            const string job = "5E0D6296-E2F4-4982-8654-B5B065A6EA58";
            var data = _fixture.Host.DataStore;
            // The job is registered by the plug-in under this fixed key, so the test only waits
            // for it to appear.
            Assert.True(Wait.Until(() => _fixture.Host.Scheduler.Jobs.ContainsKey(job)));
            Assert.Equal(30, _fixture.Host.Scheduler.Jobs[job].TimeIntervalInMinutes);

            // Required, but the last driver operation is after the last boot: still pending.
            data.SaveAppSettingValueAsync(EAppSetting.IsSystemRestartRequired, "true").Wait();
            data.LastDriverOperationTime = DateTime.Now.AddHours(1);
            // The assertions right after Fire depend on the job's work being done by the time Fire
            // returns.
            _fixture.Host.Scheduler.Fire(job);
            Assert.Empty(Server.RebootNotices);

            // MinValue puts the last driver operation before any boot, so the restart counts as
            // done and the notice becomes due.
            data.LastDriverOperationTime = DateTime.MinValue;
            Assert.True(_fixture.Host.Scheduler.Fire(job));
            var notice = Server.RebootNotices.Single();
            Assert.Equal(_fixture.Host.Settings.ServiceTag, notice.ServiceTag);
            // The notice carries the host settings' token as a Bearer Authorization header.
            Assert.Equal("Bearer " + _fixture.Host.Settings.AccessToken, notice.Headers["Authorization"]);
            // Once the notice is sent the job unschedules itself and the restart-required flag is
            // cleared.
            Assert.False(_fixture.Host.Scheduler.Jobs.ContainsKey(job));
            Assert.False(data.GetSystemRebootInfoAsync().Result.Item1);

            // ServiceWindowLauncher.Calls is static and outlives tests, so only calls after this
            // count are examined.
            int calls = ServiceWindowLauncher.Calls.Count;
            _fixture.Plugin.RunPassiveScanOnRunNowButtonClickAsync(ENotificationName.SystemReboot).Wait();
            // Run-now on the SystemReboot notification asks the host to launch a command ending in
            // "ShutDown -r".
            Assert.EndsWith("ShutDown -r", ServiceWindowLauncher.Calls.Skip(calls).Single());
        }
    }
}
