/*
 * Exercises RemoteAction twin commands against the shared plug-in and the host's recording
 * helpers. Send clears the device, writes one RemoteAction node with a fresh msgId and waits for
 * the reported status; SendWithNotification also waits for the consent notification. Tests then
 * drive the calls the host UI makes (page on click, terms choice, cancel, close, readiness, scan
 * and error calls) and check the reported status, the CommandResult telemetry and the host's call
 * logs. Several tests flip shared settings and put them back in finally blocks so later tests see
 * the defaults.
 */
using System.Text.Json.Nodes;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace Iot.Tests
{
    /// <summary>RemoteAction twin commands: upload, consent flow with the host UI's calls, PuppyToClient.</summary>
    [Collection("plugin")]
    public class RemoteActionTests
    {
        private readonly PluginFixture _fixture;
        /// <summary>
        /// Static so every Send across the class gets a distinct msgId; Interlocked keeps the
        /// increment atomic.
        /// </summary>
        private static int s_msg;

        public RemoteActionTests(PluginFixture fixture)
        {
            _fixture = fixture;
            fixture.Reset();
        }

        private IotPlugin Plugin => _fixture.Plugin;

        /// <summary>
        /// Null when the reported properties hold no RemoteAction node, which several tests assert.
        /// </summary>
        private int? Status => (int?)JsonNode.Parse(_fixture.Device.ReportedProperties)["RemoteAction"]?["Status"];

        /// <summary>
        /// The CommandResult of the latest telemetry message, or null while none has arrived.
        /// </summary>
        private JsonNode Result => _fixture.Device.Telemetry.Count == 0 ? null : JsonNode.Parse(_fixture.Device.Telemetry.Last())["CommandResult"];

        /// <summary>
        /// Counts every ProcessNotificationAsync call the host has recorded; tests compare it
        /// before and after.
        /// </summary>
        private int Notifications => _fixture.Host.NotificationManager.Calls.Count(c => c.Method == "ProcessNotificationAsync");

        /// <summary>Sends a RemoteAction node and waits until the plug-in reports the given status.</summary>
        private void Send(RemoteScanCommand cmd, RemoteActionTriggerdSource src, RemoteScanStatus until, string extra = "")
        {
            // Clearing first means the status polled below can only come from this command, not a
            // previous one.
            _fixture.Device.Clear();
            // extra is spliced in raw after Time, so callers pass it with a leading comma, such as
            // ", \"Prms\": [\"Full\"]".
            _fixture.Device.SetDesiredProperties("{\"RemoteAction\": {\"Cmd\": " + (int)cmd + ", \"src\": " + (int)src + ", \"msgId\": \"m" + Interlocked.Increment(ref s_msg)
                + "\", \"userId\": \"alex\", \"channel\": 3, \"Time\": " + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + extra + "}}");
            Assert.True(Wait.Until(() => Status == (int)until), "status " + until);
        }

        /// <summary>Sends a consent command and waits until its notification (and its expiry timer) is up.</summary>
        private void SendWithNotification(RemoteScanCommand cmd, RemoteActionTriggerdSource src, string extra = "")
        {
            int shown = Notifications;
            Send(cmd, src, RemoteScanStatus.Pending, extra);
            Assert.True(Wait.Until(() => Notifications == shown + 1));
            // The short pause lets the notification's expiry timer start before the test acts on
            // it.
            Thread.Sleep(200);
        }

        private void AssertFailedWith(IotCode code)
        {
            // Both must hold: the last CommandResult has the code and the reported status is
            // Failed.
            Assert.True(Wait.Until(() => (string)Result?["ErrorCode"] == code.Code && Status == (int)RemoteScanStatus.Failed), code.Name);
        }

        [Fact]
        public void UploadRequestIsReportedWithItsTokenAndNotRepeated()
        {
            var upload = _fixture.Host.FileUpload;
            int uploads = upload.Calls.Count;
            // A DirectToClient BulkCollection needs no consent and goes straight to Complete.
            Send(RemoteScanCommand.BulkCollection, RemoteActionTriggerdSource.DirectToClient, RemoteScanStatus.Complete);
            Assert.True(Wait.Until(() => Result != null));
            // Progress is reported as the string "100", not a number.
            Assert.Equal("100", (string)JsonNode.Parse(_fixture.Device.ReportedProperties)["RemoteAction"]["Progress"]);
            Assert.False(string.IsNullOrEmpty((string)Result["FileToken"]));

            // The twin is read again on a reconnect: the same version is not uploaded twice.
            _fixture.Host.DataStore.UpdateConnectionStringAsync(_fixture.Host.Settings.ConnectionString).Wait();
            // A fixed wait, since a second upload would be an absence to disprove.
            Thread.Sleep(2000);
            Assert.Equal(uploads + 1, upload.Calls.Count);
            // The finished upload lets the queue move on.
            Assert.True(_fixture.NextCommandRuns());
        }

        [Fact]
        public void UploadFailureReportsInvalidWithTheMappedCode()
        {
            // The next upload fails with this code string, which the plug-in maps to
            // UploadCollectionsFailure.
            _fixture.Host.FileUpload.FailNextUpload("42");
            Send(RemoteScanCommand.BulkCollection, RemoteActionTriggerdSource.DirectToClient, RemoteScanStatus.Invalid);
            Assert.True(Wait.Until(() => Result != null));
            Assert.Equal(IotCodeInformation.UploadCollectionsFailure.Code, (string)Result["ErrorCode"]);
            // On failure FileToken is present but empty.
            Assert.Equal("", (string)Result["FileToken"]);
        }

        [Fact]
        public void DirectToClientConsentAcceptedOpensTheScanPage()
        {
            SendWithNotification(RemoteScanCommand.driverCheck, RemoteActionTriggerdSource.DirectToClient);
            var call = _fixture.Host.NotificationManager.Calls.Last(c => c.Method == "ProcessNotificationAsync");
            // A DirectToClient command uses the RemoteActionFromDTC notification.
            Assert.Equal(ENotificationName.RemoteActionFromDTC, call.Args[0]);

            // Clicking the notification opens the terms page; accepting names the page for the
            // driverCheck scan.
            Assert.Equal("iottermsandcondition", Plugin.GetPageNameOnNotificationClickAsync().Result);
            Assert.Equal("DriverDownloadScan", Plugin.GetIotCmdNameOnTncSelectionAsync(true).Result);
            Assert.True(Wait.Until(() => Status == (int)RemoteScanStatus.AcceptedPendingUserInput));
        }

        [Fact]
        public void DeclineCancelOrCloseOnTheTermsPageReportNotApproved()
        {
            SendWithNotification(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.DirectToClient);
            Plugin.GetPageNameOnNotificationClickAsync().Wait();
            // Declining sends the user to WacHome and the action fails as not approved.
            Assert.Equal("WacHome", Plugin.GetIotCmdNameOnTncSelectionAsync(false).Result);
            AssertFailedWith(IotCodeInformation.NotApprovedCode);

            SendWithNotification(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.DirectToClient);
            // Cancelling from the notification gives the same code.
            Plugin.HandleCancelBtnClickAsync(ENotificationName.IotRemoteAction).Wait();
            AssertFailedWith(IotCodeInformation.NotApprovedCode);

            SendWithNotification(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.DirectToClient);
            Plugin.GetPageNameOnNotificationClickAsync().Wait();
            // Closing the UI after opening the terms page also counts as not approved.
            Plugin.HandleUICloseAsync().Wait();
            AssertFailedWith(IotCodeInformation.NotApprovedCode);
        }

        [Fact]
        public void PrerequisitesNotMetReportTheirCodeWithoutANotification()
        {
            int shown = Notifications;
            // A static flag on the launcher; as a non-admin, DownloadDriver fails with
            // NonAdminCode before any notification.
            ServiceWindowLauncher.IsAdmin = false;
            try
            {
                Send(RemoteScanCommand.DownloadDriver, RemoteActionTriggerdSource.DirectToClient, RemoteScanStatus.Failed);
                AssertFailedWith(IotCodeInformation.NonAdminCode);
            }
            finally
            {
                // Restored in finally because the flag is static and shared with other tests.
                ServiceWindowLauncher.IsAdmin = true;
            }

            var store = _fixture.Host.DataStore;
            // An Idle state owned by Iot with the UI marked busy makes the next command fail with
            // UIBusyCode.
            store.SaveCurrentAppStateAsync(new StateInfo { OperationType = EOperationType.Idle, CurrentOwner = EScanSource.Iot, IsUIBusy = true }).Wait();
            try
            {
                Send(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.DirectToClient, RemoteScanStatus.Failed);
                AssertFailedWith(IotCodeInformation.UIBusyCode);
            }
            finally
            {
                store.RemoveCurrentAppStateAsync(EOperationType.Idle, EScanSource.Iot).Wait();
            }
            // Neither prerequisite failure showed a notification.
            Assert.Equal(shown, Notifications);
        }

        [Fact]
        public void WindowsNotificationsOffStartTheUiFlow()
        {
            var ui = _fixture.Host.UIPlugin;
            int flows = ui.Calls.Count;
            // With Windows notifications off, consent goes through one call to the UI plug-in
            // instead.
            _fixture.Host.NotificationManager.WindowsNotificationsEnabled = false;
            try
            {
                Send(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.DirectToClient, RemoteScanStatus.Pending);
                Assert.True(Wait.Until(() => ui.Calls.Count == flows + 1));
            }
            finally
            {
                _fixture.Host.NotificationManager.WindowsNotificationsEnabled = true;
            }
        }

        [Fact]
        public void SprinklrDenyBlocksThatUserAndTheQueueMovesOn()
        {
            // The channel names come from the policy settings; key 3 matches the "channel": 3 that
            // Send writes.
            var channels = (Dictionary<int, string>)_fixture.Host.PolicyManager.FeatureSettings["SprinklrChannels"];
            channels[3] = "Chat";
            try
            {
                SendWithNotification(RemoteScanCommand.Hwscan, RemoteActionTriggerdSource.Sprinklr, ", \"dispName\": \"Alex\"");
            }
            finally
            {
                channels.Remove(3);
            }
            var call = _fixture.Host.NotificationManager.Calls.Last(c => c.Method == "ProcessNotificationAsync");
            Assert.Equal(ENotificationName.RemoteActionFromSprinklr, call.Args[0]);
            // The notification text joins the channel name, "Profile" and the dispName given in
            // extra.
            Assert.Equal("Chat Profile Alex", call.Args[1]);
            Assert.Equal("ctktermsandcondition", Plugin.GetPageNameOnNotificationClickAsync().Result);
            // Cancelling on this notification denies the action and fails it with the deny code.
            Plugin.HandleCancelBtnClickAsync(ENotificationName.CtkSprinklrAction).Wait();
            AssertFailedWith(IotCodeInformation.SprinklrActionDenied);

            int shown = Notifications;
            _fixture.Device.Clear();
            // The same user and source again, in the same patch as a customAddOn.
            _fixture.Device.SetDesiredProperties("{\"RemoteAction\": {\"Cmd\": " + (int)RemoteScanCommand.Hwscan + ", \"src\": " + (int)RemoteActionTriggerdSource.Sprinklr
                + ", \"msgId\": \"again\", \"userId\": \"alex\", \"channel\": 3}, \"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"after-deny\"]}}");
            // The customAddOn being reported shows the patch was processed and the queue moved on.
            Assert.True(Wait.Until(() => JsonNode.Parse(_fixture.Device.ReportedProperties)["customAddOn"] != null));
            Assert.Null(Status);
            // The denied user's new action got no status and no notification.
            Assert.Equal(shown, Notifications);
        }

        [Fact]
        public void FullHardwareScanSkipsTermsWhenRecentlyRunAndUiCloseCancelsIt()
        {
            var settings = _fixture.Host.DataStore.AppSettings;
            // A DtcCommandExecutionTime of now counts as recently run, so the terms page is
            // skipped for the full hardware scan.
            settings["DtcCommandExecutionTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            try
            {
                SendWithNotification(RemoteScanCommand.Hwscan, RemoteActionTriggerdSource.DirectToClient, ", \"Prms\": [\"Full\"]");
                Assert.Equal("Hwscan", Plugin.GetIotScanNameAsync().Result);
                Assert.Equal(new[] { "Full" }, Plugin.GetParmsDetailsAsync().Result);
                // The click goes straight to the FULLHWSCAN page.
                Assert.Equal("FULLHWSCAN", Plugin.GetPageNameOnNotificationClickAsync().Result);
            }
            finally
            {
                settings.Remove("DtcCommandExecutionTime");
            }
            // The readiness call stores the request id on the in-progress row.
            Plugin.IotScanReadinessAsync("req-7").Wait();
            var store = (IIotDataAccess)IotServiceContainer.ServiceProvider.GetService(typeof(IIotDataAccess));
            Assert.True(Wait.Until(() => store.GetInProgressCommand()?.RequestId == "req-7"));

            Plugin.HandleUICloseAsync().Wait();
            // Closing the UI during the scan reports ScanCancelCode.
            AssertFailedWith(IotCodeInformation.ScanCancelCode);
        }

        [Fact]
        public void HardwareRemediationCaseOutcomeReachesTheHubOnce()
        {
            SendWithNotification(RemoteScanCommand.hwRemediation, RemoteActionTriggerdSource.DirectToClient);
            Plugin.GetPageNameOnNotificationClickAsync().Wait();
            // Accepting the terms for hwRemediation names the hwremediation page.
            Assert.Equal("hwremediation", Plugin.GetIotCmdNameOnTncSelectionAsync(true).Result);
            Assert.True(Wait.Until(() => Status == (int)RemoteScanStatus.AcceptedPendingUserInput));

            // A successful case creation sends the case number with SuccessCode and completes the
            // action.
            Plugin.SendIotHWRemediationStatusAsync(IotCaseCreationStatus.CreationSucceeded, "CASE-9").Wait();
            Assert.True(Wait.Until(() => (string)Result?["CaseNumber"] == "CASE-9"));
            Assert.Equal(IotCodeInformation.SuccessCode.Code, (string)Result["ErrorCode"]);
            Assert.True(Wait.Until(() => Status == (int)RemoteScanStatus.Completed));
            // The completed action freed the queue.
            Assert.True(_fixture.NextCommandRuns());

            // With the action finished, a later case status sends nothing; Send cleared the
            // device, so one telemetry message means no second result.
            Plugin.SendIotHWRemediationStatusAsync(IotCaseCreationStatus.CreationFailed).Wait();
            Thread.Sleep(500);
            Assert.Single(_fixture.Device.Telemetry);
        }

        [Fact]
        public void HostErrorCallsReportTheirCodes()
        {
            // Each host call paired with the code it must report for a running PupRemoval.
            var calls = new (Action Call, IotCode Code)[]
            {
                (() => Plugin.CancelSoftwareScanAsync().Wait(), IotCodeInformation.ScanCancelCode),
                (() => Plugin.SendDriverErrorDetailstoDTCAsync().Wait(), IotCodeInformation.InvalidDriversCode),
                (() => Plugin.SendErrorMessageBackToIot(), IotCodeInformation.UnknownErrorCode),
                (() => Assert.Equal("Timeout", Plugin.HandleSacbDtcNotificationTimeOutAsync(ENotificationName.IotRemoteAction).Result), IotCodeInformation.TimeOutCode),
                (() => Plugin.SendErrorResponseforUnavailablePupAsync().Wait(), IotCodeInformation.InvalidPupRemoval),
            };
            // Notifications off so each command reaches Pending without the consent notification
            // path.
            _fixture.Host.NotificationManager.WindowsNotificationsEnabled = false;
            try
            {
                foreach (var (call, code) in calls)
                {
                    // A fresh PupRemoval for each call, naming one PUP in Prms.
                    Send(RemoteScanCommand.PupRemoval, RemoteActionTriggerdSource.DirectToClient, RemoteScanStatus.Pending, ", \"Prms\": [\"pupA\"]");
                    call();
                    AssertFailedWith(code);
                }
            }
            finally
            {
                _fixture.Host.NotificationManager.WindowsNotificationsEnabled = true;
            }
            // The unavailable PUPs go out as a list, with the upload's token.
            Assert.Equal("pupA", (string)Result["Details"]["UnAvailablePup"][0]);
            Assert.False(string.IsNullOrEmpty((string)Result["FileToken"]));
        }

        [Fact]
        public void CallsWithNoCommandInProgressAnswerAsTheirCodeSays()
        {
            _fixture.Host.NotificationManager.WindowsNotificationsEnabled = false;
            try
            {
                // Brings a command to Pending, only to delete it so the calls below meet an empty
                // slot.
                Send(RemoteScanCommand.DiskCleanup, RemoteActionTriggerdSource.DirectToClient, RemoteScanStatus.Pending);
            }
            finally
            {
                _fixture.Host.NotificationManager.WindowsNotificationsEnabled = true;
            }
            Plugin.DeleteAllCommandsAsync().Wait();
            var store = (IIotDataAccess)IotServiceContainer.ServiceProvider.GetService(typeof(IIotDataAccess));
            Assert.Null(store.GetInProgressCommand());
            _fixture.Device.Clear();
            // Baseline so any upload made by the calls below would show.
            int uploads = _fixture.Host.FileUpload.Calls.Count;

            // With nothing in progress each query returns its default: null page, WacHome, empty
            // name and parameters, and "Timeout".
            Assert.Null(Plugin.GetPageNameOnNotificationClickAsync().Result);
            Assert.Equal("WacHome", Plugin.GetIotCmdNameOnTncSelectionAsync(true).Result);
            Assert.Equal("", Plugin.GetIotScanNameAsync().Result);
            Assert.Empty(Plugin.GetParmsDetailsAsync().Result);
            Assert.Equal("Timeout", Plugin.HandleSacbDtcNotificationTimeOutAsync(ENotificationName.IotRemoteAction).Result);
            Plugin.HandleCancelBtnClickAsync(ENotificationName.IotRemoteAction).Wait();
            Plugin.IotScanReadinessAsync("none").Wait();
            Plugin.HandleUICloseAsync().Wait();
            Plugin.CancelSoftwareScanAsync().Wait();
            Plugin.SendDriverErrorDetailstoDTCAsync().Wait();
            Plugin.SendErrorResponseforUnavailablePupAsync().Wait();
            Plugin.SendErrorMessageBackToIot();
            Plugin.SendIotHWRemediationStatusAsync(IotCaseCreationStatus.CreationFailed).Wait();

            // A fixed wait, since the checks below prove that nothing was sent.
            Thread.Sleep(500);
            Assert.Equal("{}", _fixture.Device.ReportedProperties);
            Assert.Empty(_fixture.Device.Telemetry);
            // No call triggered an upload.
            Assert.Equal(uploads, _fixture.Host.FileUpload.Calls.Count);
        }

        [Fact]
        public void PuppyToClientStartsTheTdScanAndCancelRemovesTheCommand()
        {
            // A PuppyToClient Hwscan goes straight to Started with no consent.
            Send(RemoteScanCommand.Hwscan, RemoteActionTriggerdSource.PuppyToClient, RemoteScanStatus.Started);

            Plugin.DeleteAllCommandsAsync().Wait();
            _fixture.Device.Clear();
            // A second node from the same source, with msgId "end", after the store was emptied.
            _fixture.Device.SetDesiredProperties("{\"RemoteAction\": {\"Cmd\": 999, \"src\": " + (int)RemoteActionTriggerdSource.PuppyToClient + ", \"msgId\": \"end\"}}");
            // A fixed wait, since the checks below are for absence.
            Thread.Sleep(1000);
            var store = (IIotDataAccess)IotServiceContainer.ServiceProvider.GetService(typeof(IIotDataAccess));
            Assert.Null(store.GetInProgressCommand());
            Assert.Empty(store.GetAllIotCommands());
            // Nothing stays in progress or queued, and no RemoteAction status was reported for it.
            Assert.Null(Status);
        }
    }
}
