/*
 * Tests remote scans from start to finish. Each test writes a RemoteAction into the twin's desired
 * properties through SendTdCommand, counts the host methods the plug-in calls, and checks the last
 * CommandResult in telemetry and the RemoteAction in the reported properties. All tests share one
 * PluginFixture through the "plugin" collection. The constructor resets it and enables
 * TdRemoteConfigEnabled, and Dispose undoes the preference and the progress delays. Any test that
 * adds drivers, alerts, settings or jobs to the shared store removes them in a finally block,
 * because later tests see the same store.
 */
using System.Text.Json.Nodes;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Xunit;

namespace Iot.Tests
{
    /// <summary>Remote scans (PassiveTdScan) from the twin: initiate, execute, the scanners' final results and run-later.</summary>
    [Collection("plugin")]
    public partial class RemoteScanTests : IDisposable
    {
        /// <summary>
        /// Shared by every class in the "plugin" collection, so all state set here has to be
        /// undone.
        /// </summary>
        private readonly PluginFixture _fixture;

        public RemoteScanTests(PluginFixture fixture)
        {
            _fixture = fixture;
            // Reset runs before each test, so telemetry and reported state start empty.
            fixture.Reset();
            // With "True" the scan runs directly; InitiateStartsThenNotifiesWhenNotSuppressed sets
            // "False" and gets a notification and no result instead.
            fixture.Host.DataStore.Preferences["TdRemoteConfigEnabled"] = "True";
        }

        public void Dispose()
        {
            _fixture.Host.DataStore.Preferences.Remove("TdRemoteConfigEnabled");
            // A chained assignment that sets all three delays back to 200 after tests that raised
            // them.
            _fixture.Host.DriverManager.ProgressDelayMs = _fixture.Host.HardwareDiagnostics.ProgressDelayMs = _fixture.Host.SreDiagnostics.ProgressDelayMs = 200;
        }

        private CentralDataStore Store => _fixture.Host.DataStore;

        /// <summary>
        /// Parsed again on every access, so it always reflects the latest report; it is null until
        /// a RemoteAction has been reported, which is why some waits use Reported?.
        /// </summary>
        private JsonNode Reported => JsonNode.Parse(_fixture.Device.ReportedProperties)["RemoteAction"];

        /// <summary>
        /// Takes the CommandResult of the last telemetry message, or null when there is none.
        /// </summary>
        private JsonNode Result => _fixture.Device.Telemetry.Select(t => JsonNode.Parse(t)["CommandResult"]).LastOrDefault();

        private static int Count(StandInBase standIn, string method) => standIn.Calls.Count(c => c.Method == method);

        /// <summary>A TD command (src PuppyToClient) for the given remote scan command, made now unless told otherwise.</summary>
        private void SendTdCommand(RemoteScanCommand cmd, string prms = "[]", long? time = null)
        {
            // Defaults to now in Unix seconds; PrerequisitesFailInTheirOrderWithTheirCode passes
            // an older time to make the command expire.
            time ??= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // prms goes in unquoted, so it must already be JSON array text, such as "[\"D1\"]".
            _fixture.Device.SetDesiredProperties($"{{\"RemoteAction\": {{\"Cmd\": {(int)cmd}, \"src\": {(int)RemoteActionTriggerdSource.PuppyToClient}, \"Time\": {time}, \"Prms\": {prms}}}}}");
        }

        private bool WaitForResult() => Wait.Until(() => Result != null, 20000);

        [Fact]
        public void InitiateStartsThenNotifiesWhenNotSuppressed()
        {
            // With "False" the plug-in shows a notification and reports Started, but runs no scan,
            // so no telemetry appears.
            Store.Preferences["TdRemoteConfigEnabled"] = "False";
            int shown = Count(_fixture.Host.NotificationManager, "ProcessNotificationAsync");
            SendTdCommand(RemoteScanCommand.driverCheck);
            Assert.True(Wait.Until(() => Count(_fixture.Host.NotificationManager, "ProcessNotificationAsync") == shown + 1));
            Assert.Equal((int)RemoteScanStatus.Started, (int)Reported["Status"]);
            Assert.Empty(_fixture.Device.Telemetry);
        }

        [Fact]
        public void PrerequisitesFailInTheirOrderWithTheirCode()
        {
            // A critical alert and de-registration are both set up front, so each step below
            // removes one condition and exposes the next code in order.
            Store.Alerts.Add(new AlertDetails { AlertStatus = EAlertStatus.Active, Commodity = "memory" });
            Store.SiteConfigSettings["IsDeRegistered"] = "true";
            int runs = Count(_fixture.Host.HardwareDiagnostics, "RunTestAsync");
            try
            {
                // Expired comes before de-registered, de-registered before the critical alert.
                SendTdCommand(RemoteScanCommand.Hwscan, time: DateTimeOffset.UtcNow.AddDays(-31).ToUnixTimeSeconds());
                Assert.True(WaitForResult());
                Assert.Equal(IotCodeInformation.TimeOutCode.Code, (string)Result["ErrorCode"]);

                _fixture.Reset();
                SendTdCommand(RemoteScanCommand.Hwscan);
                Assert.True(WaitForResult());
                Assert.Equal(IotCodeInformation.AssetDeRegisteredCode.Code, (string)Result["ErrorCode"]);

                _fixture.Reset();
                Store.SiteConfigSettings["IsDeRegistered"] = "false";
                SendTdCommand(RemoteScanCommand.Hwscan);
                Assert.True(WaitForResult());
                Assert.Equal(IotCodeInformation.CriticalAlertExistCode.Code, (string)Result["ErrorCode"]);
                // None of the three failures called the hardware test.
                Assert.Equal(runs, Count(_fixture.Host.HardwareDiagnostics, "RunTestAsync"));
            }
            finally
            {
                Store.Alerts.Clear();
                Store.SiteConfigSettings.Remove("IsDeRegistered");
            }
        }

        [Fact]
        public void DriverScanUploadsClickFeedAndSendsTheResult()
        {
            int scans = Count(_fixture.Host.DriverManager, "ScanAsync");
            SendTdCommand(RemoteScanCommand.driverCheck);
            Assert.True(WaitForResult());
            Assert.Equal(scans + 1, Count(_fixture.Host.DriverManager, "ScanAsync"));
            Assert.Equal(IotCodeInformation.SuccessCode.Code, (string)Result["ErrorCode"]);
            Assert.False(string.IsNullOrEmpty((string)Result["FileToken"]));
            Assert.Equal((int)TestResult.Pass, (int)Result["Details"]["TestResult"]);
            Assert.True(_fixture.NextCommandRuns());
        }

        [Fact]
        public void DriverInstallReportsSuccessAndAMissingDriverIsNotAvailable()
        {
            Store.ScanDrivers.Add(new() { DriverId = "D1", RecordID = "R1" });
            try
            {
                int installs = Count(_fixture.Host.DriverManager, "DownloadInstallAsync");
                SendTdCommand(RemoteScanCommand.driverDetails, "[\"D1\"]");
                Assert.True(WaitForResult());
                Assert.Equal(installs + 1, Count(_fixture.Host.DriverManager, "DownloadInstallAsync"));
                Assert.Equal(IotCodeInformation.SuccessCode.Code, (string)Result["ErrorCode"]);
                Assert.Equal((int)RemoteScanStatus.Success, (int)Reported["Status"]);
                Assert.True(_fixture.NextCommandRuns());

                _fixture.Reset();
                // D9 is not in ScanDrivers, so the result is DriverNotAvailable and the install
                // count stays unchanged.
                SendTdCommand(RemoteScanCommand.driverDetails, "[\"D9\"]");
                Assert.True(WaitForResult());
                Assert.Equal(IotCodeInformation.DriverNotAvailable.Code, (string)Result["ErrorCode"]);
                Assert.Equal(installs + 1, Count(_fixture.Host.DriverManager, "DownloadInstallAsync"));
            }
            finally
            {
                Store.ScanDrivers.Clear();
            }
        }

        [Fact]
        public void DriverInstallOutsideTheWindowIsDownloadedThenInstalledByTheIdleJob()
        {
            Store.ScanDrivers.Add(new() { DriverId = "D1", RecordID = "R1" });
            Store.AppStates.Clear();
            var now = DateTime.Now.TimeOfDay;
            // The window starts two hours from now, so the command arrives outside it. The hh
            // format drops the day part, so at 23:30 the window becomes 01:30 to 02:30.
            Store.SiteConfigSettings["DriverHasteStartTime"] = now.Add(TimeSpan.FromHours(2)).ToString(@"hh\:mm");
            Store.SiteConfigSettings["DriverHasteEndTime"] = now.Add(TimeSpan.FromHours(3)).ToString(@"hh\:mm");
            try
            {
                int downloads = Count(_fixture.Host.DriverManager, "DownloadFilesAsync");
                int installs = Count(_fixture.Host.DriverManager, "DownloadInstallAsync");
                SendTdCommand(RemoteScanCommand.driverDetails, "[\"D1\"]");
                // Outside the window the drivers are only downloaded, and the status stops at
                // FileDownloaded.
                Assert.True(Wait.Until(() => (int?)Reported?["Status"] == (int)RemoteScanStatus.FileDownloaded));
                Assert.True(_fixture.Host.Scheduler.Jobs.ContainsKey("ScheduleDownloadedDriverInstallEvent"));
                Assert.Equal(downloads + 1, Count(_fixture.Host.DriverManager, "DownloadFilesAsync"));

                // Idle inside the window (no window set): the downloaded drivers are installed.
                Store.SiteConfigSettings.Remove("DriverHasteStartTime");
                Store.SiteConfigSettings.Remove("DriverHasteEndTime");
                // Fire runs the scheduled install job at once; with the window removed, the
                // install proceeds.
                _fixture.Host.Scheduler.Fire("ScheduleDownloadedDriverInstallEvent");
                Assert.True(WaitForResult());
                Assert.Equal(installs + 1, Count(_fixture.Host.DriverManager, "DownloadInstallAsync"));
                Assert.Equal(IotCodeInformation.SuccessCode.Code, (string)Result["ErrorCode"]);
                Assert.True(_fixture.NextCommandRuns());
            }
            finally
            {
                Store.ScanDrivers.Clear();
                Store.SiteConfigSettings.Remove("DriverHasteStartTime");
                Store.SiteConfigSettings.Remove("DriverHasteEndTime");
                // The job is unregistered so it cannot fire in a later test.
                _fixture.Host.Scheduler.UnRegisterAsync("ScheduleDownloadedDriverInstallEvent").Wait();
            }
        }

        [Fact]
        public void DrvCatScansItsCatalogThenInstalls()
        {
            Store.ScanDrivers.Add(new() { DriverId = "D1", RecordID = "R1" });
            // The spread copies the current ScanDrivers into a new list for the DTC source.
            Store.LastScanDrivers[EScanSource.DTC] = [.. Store.ScanDrivers];
            try
            {
                int installs = Count(_fixture.Host.DriverManager, "DownloadInstallAsync");
                // The parameter is passed through unchanged as the catalog entry.
                SendTdCommand(RemoteScanCommand.DrvCat, "[\"CAT1|3|1\"]");
                Assert.True(WaitForResult());
                Assert.Equal(installs + 1, Count(_fixture.Host.DriverManager, "DownloadInstallAsync"));
                Assert.Equal(IotCodeInformation.SuccessCode.Code, (string)Result["ErrorCode"]);
                // DrvCat reports its status under its own drvCat node, not under RemoteAction.
                Assert.Equal((int)RemoteScanStatus.Success, (int)JsonNode.Parse(_fixture.Device.ReportedProperties)["drvCat"]["Status"]);
                Assert.True(_fixture.NextCommandRuns());
            }
            finally
            {
                Store.ScanDrivers.Clear();
                Store.LastScanDrivers.Clear();
                Store.CustomCatalog = null;
            }
        }

        [Fact]
        public void HardwareScanSendsTheResultThenCompletes()
        {
            SendTdCommand(RemoteScanCommand.Hwscan, "[\"Full\"]");
            Assert.True(WaitForResult());
            Assert.Equal((int)TestResult.Pass, (int)Result["Details"]["TestResult"]);
            Assert.False(string.IsNullOrEmpty((string)Result["FileToken"]));
            Assert.True(Wait.Until(() => (int?)Reported["Status"] == (int)RemoteScanStatus.Completed));
            // The command is sent as Hwscan, but the reported Cmd is HardwareScan.
            Assert.Equal((int)RemoteScanCommand.HardwareScan, (int)Reported["Cmd"]);
        }

        [Fact]
        public void SoftwareScanSendsTheResultThenCompletes()
        {
            int scans = Count(_fixture.Host.SreDiagnostics, "RunCleanFileScanAsync");
            SendTdCommand(RemoteScanCommand.DiskCleanup);
            Assert.True(WaitForResult());
            Assert.Equal(scans + 1, Count(_fixture.Host.SreDiagnostics, "RunCleanFileScanAsync"));
            Assert.Equal(IotCodeInformation.SuccessCode.Code, (string)Result["ErrorCode"]);
            Assert.True(Wait.Until(() => (int?)Reported["Status"] == (int)RemoteScanStatus.Completed));
        }

        [Fact]
        public void RunLaterDefersAndItsJobInitiatesAgain()
        {
            Store.Preferences["TdRemoteConfigEnabled"] = "False";
            var notifications = _fixture.Host.NotificationManager;
            int shown = Count(notifications, "ProcessNotificationAsync");
            SendTdCommand(RemoteScanCommand.driverCheck);
            Assert.True(Wait.Until(() => Count(notifications, "ProcessNotificationAsync") == shown + 1));

            // Clicking the cancel button on this notification defers the scan: it registers a
            // run-later job instead of running it.
            _fixture.Plugin.HandleCancelBtnClickAsync(ENotificationName.AcPowerRequiredAvailable).Wait();
            Assert.True(Wait.Until(() => _fixture.Host.Scheduler.Jobs.ContainsKey("IotPassiveScanRunLaterNotificationJob")));
            _fixture.Host.Scheduler.Fire("IotPassiveScanRunLaterNotificationJob");
            // Firing the job initiates again, so a second notification appears and still no result
            // is sent.
            Assert.True(Wait.Until(() => Count(notifications, "ProcessNotificationAsync") == shown + 2));
            Assert.Empty(_fixture.Device.Telemetry);
        }
    }
}
