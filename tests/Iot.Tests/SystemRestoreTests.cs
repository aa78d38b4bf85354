/*
 * Drives the system-restore command from a sysRestore desired-property node through its whole
 * life. That covers initiation and the consent notice, prerequisite and notification-state errors,
 * the retry job, each notification's buttons, running the restore, deferrals, restart choices,
 * agent events and host calls. Progress is read from the Status and src fields of the reported
 * sysRestore node. One scheduler job id carries both retries and run-later deferrals. Dispose
 * resets every setting, notification answer, restore point and that job, so later tests on the
 * shared fixture start from a known state.
 */
using System.Text.Json.Nodes;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Xunit;
using static Torritix.DordeTor.Client.DomainModel.Iot.ENotificationName;

namespace Iot.Tests
{
    /// <summary>System restore from the twin's sysRestore node: initiate, buttons, execute, defer/cancel/restart, events.</summary>
    [Collection("plugin")]
    public class SystemRestoreTests : IDisposable
    {
        /// <summary>
        /// This is the id under which retries and deferrals are scheduled, so tests fire and look
        /// up the job by it.
        /// </summary>
        private const string JobId = "876986CF-9CF9-4630-9ABB-EF42F8BA5725";
        private readonly PluginFixture _fixture;

        public SystemRestoreTests(PluginFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
        }

        /// <summary>
        /// Undoes whatever a test may have changed on the shared fixture, even when the test failed
        /// part-way.
        /// </summary>
        public void Dispose()
        {
            var notices = _fixture.Host.NotificationManager;
            // A default UserState and ShownToUser set to true let a notice count as shown, which
            // every other test assumes.
            notices.UserState = default;
            notices.ShownToUser = true;
            notices.NotificationState = 0;
            _fixture.Host.DataStore.SiteConfigSettings.Remove("IsDeRegistered");
            _fixture.Host.DataStore.Preferences.Remove("TdRemoteConfigEnabled");
            _fixture.Host.DataStore.AppSettings.Remove("Onetimeinvokeoobe");
            SystemRestore.RestorePoints.Clear();
            SystemRestore.RestoreResult = 0;
            // Waiting here ensures the job is gone before the next test's Reset.
            _fixture.Host.Scheduler.UnRegisterAsync(JobId).Wait();
        }

        /// <summary>
        /// Returns null until a sysRestore node has been reported.
        /// </summary>
        private JsonNode Reported => JsonNode.Parse(_fixture.Device.ReportedProperties)["sysRestore"];

        /// <summary>
        /// Polls until Status equals the given status or code converted to a long. src is checked
        /// only when it is zero or more, so the default -1 skips it. For example,
        /// Reports(SystemRestoreStatus.InProgress, 2) needs Status to equal that member's number
        /// and src to be 2.
        /// </summary>
        private bool Reports(object status, long src = -1) => Wait.Until(() =>
            Reported != null && (long)Reported["Status"] == Convert.ToInt64(status) && (src < 0 || (long)Reported["src"] == src));

        /// <summary>
        /// IotCode holds its code as a string, while the reported Status is numeric.
        /// </summary>
        private static long Code(IotCode code) => long.Parse(code.Code);

        /// <summary>
        /// Lists the shown notification names in call order, so Last() is the most recent.
        /// </summary>
        private ENotificationName[] Shown => _fixture.Host.NotificationManager.Calls
            .Where(c => c.Method == "ProcessNotificationAsync").Select(c => (ENotificationName)c.Args[0]).ToArray();

        /// <summary>
        /// The tests treat a rising count of notification-state queries as another initiate
        /// attempt.
        /// </summary>
        private int StateChecks => _fixture.Host.NotificationManager.Calls.Count(c => c.Method == "GetNotificationStateAsync");

        /// <summary>
        /// Source 2 shows up as src 2 in the reports. The sequence also names the restore point, as
        /// the consent test shows with 31.
        /// </summary>
        private void Start(int sequence = 7) => _fixture.Device.SetDesiredProperties("{\"sysRestore\": {\"Source\": 2, \"Sequence\": " + sequence + "}}");

        private void StartShown(int sequence = 7)
        {
            int shown = Shown.Length;
            Start(sequence);
            Assert.True(Wait.Until(() => Shown.Length > shown), "no notification");
        }

        private string Primary(ENotificationName name) => _fixture.Plugin.HandleSystemRestorePrimaryButtonClickAsync(name).Result;

        private string Secondary(ENotificationName name) => _fixture.Plugin.HandleSystemRestoreSecondaryButtonClickAsync(name).Result;

        /// <summary>Fires the retry/run-later job (when given) and waits for the next initiate to schedule it again.</summary>
        private void AwaitRetry(bool fire)
        {
            int checks = StateChecks;
            if (fire)
                Assert.True(_fixture.Host.Scheduler.Fire(JobId));
            // Both conditions must hold: another attempt happened and the job is scheduled again.
            Assert.True(Wait.Until(() => StateChecks > checks && _fixture.Host.Scheduler.Jobs.ContainsKey(JobId)), "not retried");
        }

        [Fact]
        public void InitiateReportsInProgressAndShowsTheConsentNotification()
        {
            StartShown();
            Assert.Equal(SystemRestoreInitiateToast, Shown.Last());
            Assert.True(Reports(SystemRestoreStatus.InProgress, 2));
        }

        [Fact]
        public void PrerequisiteOrSuppressionErrorIsReportedAndEndsTheCommand()
        {
            // A deregistered asset fails the prerequisites before any notice is shown.
            _fixture.Host.DataStore.SiteConfigSettings["IsDeRegistered"] = "true";
            Start();
            Assert.True(Reports(Code(IotCodeInformation.AssetDeRegisteredCode), 2));

            // Registered again but notifications suppressed; the queue moved on to this command.
            _fixture.Host.DataStore.SiteConfigSettings.Remove("IsDeRegistered");
            _fixture.Host.DataStore.Preferences["TdRemoteConfigEnabled"] = "True";
            // The same sequence 7 is processed again because the first command was ended by its
            // error.
            Start();
            Assert.True(Reports(Code(IotCodeInformation.FeatureNotEnabledCode)));
        }

        [Fact]
        public void NotShownOrPresentationIsRetriedByItsJobThenTheDeferAllowedNoticeEndsWithItsStateCode()
        {
            var notices = _fixture.Host.NotificationManager;
            // Presentation mode blocks the notice, so the initiate itself schedules the retry and
            // nothing needs firing yet.
            notices.UserState = UserNotificationState.Presentation;
            Start();
            AwaitRetry(false);
            // During retries the status stays InProgress.
            Assert.True(Reports(SystemRestoreStatus.InProgress));

            notices.UserState = default;
            // The notice is not shown and the state is Idle, so each fired retry initiates and
            // schedules the job again.
            notices.ShownToUser = false;
            notices.NotificationState = (int)WindowsNotificationState.Idle;
            AwaitRetry(true);
            AwaitRetry(true);
            // After two fired retries the consent notice is still the one attempted.
            Assert.Equal(SystemRestoreInitiateToast, Shown.Last());

            // The retries are used up: the defer-allowed notice, not shown, ends with the state's code.
            notices.NotificationState = (int)WindowsNotificationState.QuietHourMode;
            // With the retries used up, this firing tries the defer-allowed notice. Quiet-hour
            // mode keeps it unshown, which ends the command with the quiet-mode code.
            Assert.True(_fixture.Host.Scheduler.Fire(JobId));
            Assert.True(Reports(Code(IotCodeInformation.NotificationNotShownSystemInQuietModeCode)));
            Assert.Equal(SystemRestoreInitiateDeferAllow, Shown.Last());
        }

        [Fact]
        public void NotShownWithNotificationsDisabledIsReportedAtOnce()
        {
            _fixture.Host.NotificationManager.ShownToUser = false;
            _fixture.Host.NotificationManager.NotificationState = (int)WindowsNotificationState.NotificationsDisable;
            Start();
            // Disabled notifications are not retried: the code is reported at once and no job is
            // left.
            Assert.True(Reports(Code(IotCodeInformation.SystemNotificationsDisabled)));
            Assert.False(_fixture.Host.Scheduler.Jobs.ContainsKey(JobId));
        }

        [Fact]
        public void ButtonsAnswerNullWithoutACommandAndDisallowOrDeclineActOnTheRestore()
        {
            // With no command in progress, neither button on any of these notices does anything.
            foreach (var name in new[] { SystemRestoreFirstConsentAfterTwoHours, SystemRestoreInformation, AcDisconnectForSystemRestore })
            {
                Assert.Null(Primary(name));
                Assert.Null(Secondary(name));
            }
            // A fixed wait lets any stray report arrive before the null check.
            Thread.Sleep(300);
            Assert.Null(Reported);

            StartShown();
            // The primary button on the consent notice declines and brings up the declined-defer
            // notice.
            Assert.Null(Primary(SystemRestoreConsentAfterTwoHours));
            Assert.Equal(SystemRestoreUserDeclinedDefer, Shown.Last());
            // The primary button on the information notice closes the decline. NotApprovedCode is
            // then reported with the hub as src.
            Assert.Null(Primary(SystemRestoreInformation));
            Assert.True(Reports(Code(IotCodeInformation.NotApprovedCode), IotTelemetryMessageSource.IOT_HUB));

            // The declined restore has ended: a consent click does nothing, a new restore runs.
            int calls = SystemRestore.Calls.Count;
            // Consent after the command has ended makes no restore calls.
            Assert.Null(Secondary(SystemRestoreConsentAfterTwoHours));
            Assert.Equal(calls, SystemRestore.Calls.Count);
            // A new initiate with the same sequence shows a notice again.
            StartShown();
        }

        [Fact]
        public void ConsentRunsTheRestoreAndShowsTheRebootNotice()
        {
            // Restore point 31 exists, and sequence 31 below names it.
            SystemRestore.RestorePoints.Add(31);
            StartShown(31);
            // The secondary button on the first-consent notice gives consent.
            Assert.Null(Secondary(SystemRestoreFirstConsentAfterTwoHours));
            Assert.Contains("IsValidRestorePoint Torritix Client Management Service 31", SystemRestore.Calls);
            Assert.Contains("RestoreSystem 31", SystemRestore.Calls);
            // The restored point is recorded in the data store, and the reboot notice follows.
            Assert.Contains(31L, _fixture.Host.DataStore.RestorePointUpdates);
            Assert.Equal(SystemRestoreStartedAndRebootRequired, Shown.Last());
            Assert.True(Reports(SystemRestoreStatus.SystemRestoreNotificationShownToUser, IotTelemetryMessageSource.IOT_HUB));
        }

        [Fact]
        public void InvalidRestorePointOrFailedRestoreIsReportedAndEnds()
        {
            // Point 32 was never added, so validation fails and no restore runs.
            StartShown(32);
            Secondary(SystemRestoreConsentAfterTwoHours);
            Assert.True(Reports(SystemRestoreStatus.TargetRestorePointNotAvailable));
            Assert.DoesNotContain("RestoreSystem 32", SystemRestore.Calls);

            SystemRestore.RestorePoints.Add(33);
            // With a valid point, a restore result of -1 ends with
            // NotPerformedAsValidRestorePointNotFound, and the point is not recorded.
            SystemRestore.RestoreResult = -1;
            StartShown(33);
            Secondary(SystemRestoreConsentAfterTwoHours);
            Assert.True(Reports(SystemRestoreStatus.NotPerformedAsValidRestorePointNotFound));
            Assert.DoesNotContain(33L, _fixture.Host.DataStore.RestorePointUpdates);
        }

        [Fact]
        public void DeferRunsLaterByItsJobUntilItsCountThenCancels()
        {
            var store = (IIotDataAccess)IotServiceContainer.ServiceProvider.GetService(typeof(IIotDataAccess));
            StartShown();
            // Each pass defers once through the information notice's secondary button, and firing
            // the job brings a notice back. RunLaterAllowCount passes use up every deferral.
            for (int deferral = 0; deferral < ConfigurePollingInterval.RunLaterAllowCount; deferral++)
            {
                Assert.Null(Secondary(SystemRestoreInformation));
                // The state row written with the shown notice goes, so the version counts as not taken.
                Assert.Null(store.GetIotCommandState(IotReportingSources.SYSTEM_RESTORE, EIoTCommand.SystemRestore));
                int shown = Shown.Length;
                Assert.True(_fixture.Host.Scheduler.Fire(JobId));
                Assert.True(Wait.Until(() => Shown.Length > shown));
            }
            Assert.Equal(SystemRestoreInitiateDeferAllow, Shown.Last());

            // One deferral past the count cancels: NotApprovedCode is reported and no job remains.
            Assert.Null(Secondary(SystemRestoreInformation));
            Assert.True(Reports(Code(IotCodeInformation.NotApprovedCode)));
            Assert.False(_fixture.Host.Scheduler.Jobs.ContainsKey(JobId));
        }

        [Fact]
        public void RestartLaterThenNowReportRebootScheduled()
        {
            int restarts = ProcessUtility.RestartRequests.Count;
            StartShown();
            // The secondary button on the AC-disconnect notice is restart-later. It reports the
            // reboot as scheduled and sets Onetimeinvokeoobe, but makes no restart request.
            Assert.Null(Secondary(AcDisconnectForSystemRestore));
            Assert.True(Reports(SystemRestoreStatus.SystemRebootScheduled, IotTelemetryMessageSource.IOT_HUB));
            Assert.Equal("true", _fixture.Host.DataStore.AppSettings["Onetimeinvokeoobe"]);
            Assert.Equal(restarts, ProcessUtility.RestartRequests.Count);

            // The command stays until the reboot, so the notice's restart-now still acts.
            Assert.Null(Primary(AcDisconnectForSystemRestore));
            // Restart-now makes exactly one request, and that request carries the argument "3".
            Assert.Equal(restarts + 1, ProcessUtility.RestartRequests.Count);
            Assert.Equal("3", ProcessUtility.RestartRequests.Last());
        }

        [Fact]
        public void AgentEventsAndHostCallsReportTheRestore()
        {
            StartShown();
            int shown = Shown.Length;
            // The agent's initiate event shows another notice for the running command.
            _fixture.Host.Agent.RaiseEvent("SystemRestoreInitiateEvent", this, new EventManagerArgs(null));
            Assert.True(Wait.Until(() => Shown.Length > shown));

            // Agent events and host calls report with src Other.
            long other = (long)RemoteActionTriggerdSource.Other;
            // Clearing the device first makes the next Reports wait for a fresh report.
            _fixture.Device.Clear();
            _fixture.Host.Agent.RaiseEvent("BadRestorePointSequenceNumberEvent", this, new EventManagerArgs(null));
            Assert.True(Reports(ERestorePoint.StatusBadSeqNumber, other));

            _fixture.Device.Clear();
            _fixture.Plugin.SendFinalSystemRestoreStatusAsync().Wait();
            // The final status is whatever GetLastRestoreStatusAsync on the driver manager
            // returned.
            Assert.True(Reports(_fixture.Host.DriverManager.LastRestoreStatus, other));
            Assert.Contains(_fixture.Host.DriverManager.Calls, c => c.Method == "GetLastRestoreStatusAsync");

            // The device-to-cloud result goes out as telemetry, which is found by its msgId.
            _fixture.Plugin.SendSystemRestoreD2CAsync(new CommandResult { Cmd = RemoteScanCommand.SystemRestore, msgId = "sr-d2c" }).Wait();
            Assert.True(Wait.Until(() => _fixture.Device.Telemetry.Any(t => t.Contains("sr-d2c"))));
        }
    }
}
