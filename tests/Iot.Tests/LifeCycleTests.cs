/*
 * Stops and starts the shared plug-in in process and checks what a start does: the store schema
 * upgrade on a first service start, the wait for saved site configuration, dropping a reboot
 * notice that is no longer due, and how the first connection resolves commands left in the store.
 * Sql and HasColumn open the same SQLite file the plug-in uses, by the relative name PluginFixture
 * deletes at start. Restart is a full stop and start that waits for Initialized and a live
 * connection. Each test leaves the host's settings as it found them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Azure.Devices.Client;
using Microsoft.Data.Sqlite;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace Iot.Tests
{
    /// <summary>The plug-in's stop and start, and what the first connection after a start resolves.</summary>
    [Collection("plugin")]
    public class LifeCycleTests
    {
        private readonly PluginFixture _fixture;

        public LifeCycleTests(PluginFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
        }

        /// <summary>
        /// Resolved on each read from the static container, so after a restart it yields what the
        /// container then holds.
        /// </summary>
        private static IIotDataAccess Store => (IIotDataAccess)IotServiceContainer.ServiceProvider.GetService(typeof(IIotDataAccess));

        private bool Connected => _fixture.Plugin.GetIotConnectionStatusAsync().Result;

        private void Restart()
        {
            _fixture.Plugin.OnStopPlugin();
            Assert.Equal(EPluginExecutionState.Inactive, _fixture.Plugin.PluginState);
            _fixture.Plugin.OnStartPlugin();
            // Start runs on, so the test polls until the plug-in is both Initialized and
            // connected.
            Assert.True(Wait.Until(() => _fixture.Plugin.PluginState == EPluginExecutionState.Initialized && Connected));
        }

        private static void Sql(string query)
        {
            using var con = new SqliteConnection("Data Source=IoTDataAccessDb.db");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = query;
            cmd.ExecuteNonQuery();
        }

        private static bool HasColumn(string table, string column)
        {
            using var con = new SqliteConnection("Data Source=IoTDataAccessDb.db");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = '{column}'";
            return (long)cmd.ExecuteScalar() == 1;
        }

        /// <summary>
        /// Builds a RemoteAction command body with a fixed time for SaveCommand.
        /// </summary>
        private static string RemoteAction(RemoteScanCommand cmd, RemoteActionTriggerdSource src) =>
            JsonSerializer.Serialize(new RemoteCommandInfo { Cmd = cmd, src = src, Time = 1700000000 });

        [Fact]
        public void StartWaitsForSiteConfigurationUpgradesAnOlderStoreAndDropsAStaleRebootNotice()
        {
            var host = _fixture.Host;
            MessageResponse notified = null;
            _fixture.Plugin.ResponseEvent += (s, m) => notified = m;
            // Columns the upgrade adds to existing tables.
            var added = new[] { ("IotCommandState", "IsNotificationShown"), ("InProgressCommand", "IsNotificationShown"), ("InProgressCommand", "IsCommandExecutionStarted"),
                ("InProgressCommand", "Origin"), ("IotCommand", "IsNotificationShown"), ("IotCommand", "Origin") };
            // Tables the upgrade creates, each checked through one of its columns.
            var created = new[] { ("IotDeltaCommand", "RecievedCommand"), ("IotSettings", "Key"), ("DeviceToCloudMessage", "Message"), ("ReceivedIotCommand", "Time") };
            foreach (var (table, column) in added)
                Sql($"ALTER TABLE {table} DROP COLUMN {column}");
            foreach (var (table, _) in created)
                Sql($"DROP TABLE {table}");
            // With the feature on but no saved site configuration, start must hold the hub
            // connection back.
            host.PolicyManager.FeatureStates["IotHubConnectivity"] = true;
            host.SiteConfigurationManager.SavedConfigurationAvailable = false;
            host.DataStore.AppSettings["IsSystemRestartRequired"] = "true";
            // A driver operation just now keeps the pending reboot counted as still due.
            host.DataStore.LastDriverOperationTime = DateTime.Now;
            // FirstServiceStart "false" marks this start as not the first, so no upgrade runs.
            RegistryUtility.Values["FirstServiceStart"] = "false";
            // Counts deletions of the SystemReboot notification made through the host's
            // notification manager.
            int deletes() => host.NotificationManager.Calls.Count(c => c.Method == "DeleteNotificationAsync" && (ENotificationName)c.Args[0] == ENotificationName.SystemReboot);
            int before = deletes();
            try
            {
                // Not the first service start, and the reboot is still due: store and notice stay.
                _fixture.Device.DropConnection(ConnectionStatus.Disconnected, ConnectionStatusChangeReason.Connection_Ok);
                _fixture.Plugin.OnStopPlugin();
                Assert.Equal("Inactive", _fixture.Plugin.GetAgentPluginInfo().PluginState);
                _fixture.Plugin.OnStartPlugin();
                Assert.True(Wait.Until(() => _fixture.Plugin.PluginState == EPluginExecutionState.Initialized));
                // Origin still missing shows no upgrade ran on a non-first start.
                Assert.False(HasColumn("IotCommand", "Origin"));
                Assert.Equal(before, deletes());

                _fixture.Plugin.OnStopPlugin();
                // Without the value the next start counts as first; with MinValue any boot is
                // later, so the reboot is done and its notice stale.
                RegistryUtility.Values.Remove("FirstServiceStart");
                host.DataStore.LastDriverOperationTime = DateTime.MinValue;
                _fixture.Plugin.OnStartPlugin();
                // Checked without waiting, so the upgrade is done before OnStartPlugin returns.
                Assert.All(added.Concat(created), c => Assert.True(HasColumn(c.Item1, c.Item2), c.ToString()));
                Assert.True(Wait.Until(() => _fixture.Plugin.PluginState == EPluginExecutionState.Initialized && deletes() == before + 1));
                Thread.Sleep(300);
                // Still no saved configuration, so no connection is made.
                Assert.False(Connected);

                // The configuration-saved event releases the held connection.
                host.Agent.RaiseEvent("IOT_ConfigurationSaved", host, new EventManagerArgs(null));
                Assert.True(Wait.Until(() => Connected));
                var router = (IMessageRouterManager)IotServiceContainer.ServiceProvider.GetService(typeof(IMessageRouterManager));
                router.SendMessageToInternalClient(new MessageResponse { Progress = 7 });
                // A message sent to the internal client through the router reaches the handler
                // attached to ResponseEvent at the start of this test.
                Assert.Equal(7, notified?.Progress);
            }
            finally
            {
                RegistryUtility.Values.Remove("FirstServiceStart");
                // Runs the store's table update so later tests have the full schema even if this
                // test stopped before the upgraded start.
                Store.SqlQueryToUpdateTable();
                host.PolicyManager.FeatureStates.Remove("IotHubConnectivity");
                host.SiteConfigurationManager.SavedConfigurationAvailable = true;
                host.DataStore.AppSettings.Remove("IsSystemRestartRequired");
            }
        }

        [Fact]
        public void FirstConnectionReportsTheStoppedCommandDropsRunLaterRowsAndRunsPendingOnes()
        {
            var store = Store;
            // Row 7000, priority 1, is taken up and then stopped before the restart.
            store.SaveCommand(RemoteAction(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.IOT), 7000, EIoTCommand.RemoteAction, 1);
            store.ProcessCommand();
            store.StopInProgressCommand();
            // Row 7001, priority 0, is taken up and is the in-progress command when the plug-in
            // stops.
            store.SaveCommand(RemoteAction(RemoteScanCommand.Hwscan, RemoteActionTriggerdSource.IOT), 7001, EIoTCommand.RemoteAction, 0);
            store.ProcessCommand();
            // Row 7002 is still waiting at the restart.
            store.SaveCommand("{\"ExpiryDt\": 1893456000, \"Id\": [\"p\"]}", 7002, EIoTCommand.customAddOn, 1);

            Restart();

            // Exactly one result: the interrupted 7001 Hwscan, reported with ServiceStopCode; the
            // stopped 7000 sends nothing.
            Assert.True(Wait.Until(() => _fixture.Device.Telemetry.Count == 1));
            var result = JsonDocument.Parse(_fixture.Device.Telemetry[0]).RootElement.GetProperty("CommandResult");
            Assert.Equal((int)RemoteScanCommand.Hwscan, result.GetProperty("Cmd").GetInt32());
            Assert.Equal(IotCodeInformation.ServiceStopCode.Code, result.GetProperty("ErrorCode").GetString());
            // The waiting customAddOn then runs.
            Assert.True(Wait.Until(() => _fixture.Device.ReportedProperties.Contains("customAddOn")));
            Assert.Empty(store.GetAllIotCommands());
            // Version 7000 still counts as already seen after its row is gone.
            Assert.False(store.IsDtVersionDifferent(7000));
        }

        [Fact]
        public void FirstConnectionResumesUnstartedAndScheduledCommandsWithoutAnError()
        {
            var store = Store;
            var settings = _fixture.Host.DataStore.SiteConfigSettings;
            // From the Other source and never started before the restart.
            store.SaveCommand(RemoteAction(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.Other), 7100, EIoTCommand.RemoteAction, 1);
            store.ProcessCommand();
            Restart();
            // Not started and from Other: initiated again (here it has timed out), no service-stop error.
            Assert.True(Wait.Until(() => _fixture.Device.ReportedProperties.Contains("RemoteAction")));
            var reported = JsonNode.Parse(_fixture.Device.ReportedProperties)["RemoteAction"];
            Assert.Equal((int)RemoteScanCommand.DiskCleanup, (int)reported["Cmd"]);
            // Whatever status it ends in, the resumed action is not reported as Failed.
            Assert.NotEqual((int)RemoteScanStatus.Failed, (int)reported["Status"]);

            // A scheduled driver install is queued again and taken up anew.
            _fixture.Reset();
            // A schedule window in the site configuration keeps the install scheduled rather than
            // run at once.
            settings["ScheduleStartTime"] = "01:00";
            settings["ScheduleEndTime"] = "02:00";
            try
            {
                store.SaveCommand(RemoteAction(RemoteScanCommand.driverDetails, RemoteActionTriggerdSource.IOT), 7101, EIoTCommand.RemoteAction, 1);
                store.ProcessCommand();
                // Marks the in-progress row InstallScheduled, the state the restart must take up
                // again.
                store.UpdateInProgressCommandStatus(RemoteScanStatus.InstallScheduled);
                Restart();
                // The same 7101 row is in progress again with a status other than
                // InstallScheduled.
                Assert.True(Wait.Until(() => store.GetInProgressCommand() is { DtVersion: 7101 } row && row.Status != "InstallScheduled"));
            }
            finally
            {
                settings.Remove("ScheduleStartTime");
                settings.Remove("ScheduleEndTime");
            }
            // No Failed status went out for the resumed install.
            Assert.DoesNotContain("\"Status\":" + (int)RemoteScanStatus.Failed, _fixture.Device.ReportedProperties);

            // An interrupted system restore is dropped with its notices.
            _fixture.Reset();
            // A system restore command left in progress at the restart.
            store.SaveCommand("{\"Source\": 1, \"Sequence\": 5}", 7102, EIoTCommand.SystemRestore, 1);
            store.ProcessCommand();
            int deletes() => _fixture.Host.NotificationManager.Calls.Count(c => c.Method == "DeleteNotificationAsync" && (ENotificationName)c.Args[0] == ENotificationName.AcDisconnectForSystemRestore);
            int before = deletes();
            Restart();
            // The row is cleared and the AC-disconnect notice for system restore is deleted once.
            Assert.True(Wait.Until(() => store.GetInProgressCommand() == null && deletes() == before + 1));
        }
    }
}
