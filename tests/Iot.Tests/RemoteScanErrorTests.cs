/*
 * Tests the error paths of remote scans. Start writes a RemoteAction command into the device's
 * desired properties and waits for one new call to the named scanner method. It returns the
 * RequestDetails from that call, so the test can raise progress and final responses carrying the
 * same request through the scanner. ResultCode then reads the ErrorCode of the last CommandResult
 * in telemetry. The class is partial: Store, Reported, Result and SendTdCommand come from
 * RemoteScanTests.cs, and _fixture.Reset separates the cases within a test.
 */
using System.Text.Json.Nodes;
using Torritix.DordeTor.Client;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DiagsHelper;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.HardwareDiags;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Xunit;

namespace Iot.Tests
{
    /// <summary>Remote scans: progress throttling, error codes, upload failure, cancel and the failed hardware scan.</summary>
    public partial class RemoteScanTests
    {
        /// <summary>Sends a TD command and waits for the scanner call; answers the request the plug-in gave.</summary>
        private RequestDetails Start(StandInBase scanner, string method, RemoteScanCommand cmd)
        {
            // Counted before the command is sent, so the wait below detects exactly one new call;
            // with two earlier ScanAsync calls it waits for the third.
            int calls = scanner.Calls.Count(c => c.Method == method);
            long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Doubled braces in the interpolated string become literal JSON braces, and Prms is
            // always ["Full"] here, unlike SendTdCommand, which takes it as a parameter.
            _fixture.Device.SetDesiredProperties($"{{\"RemoteAction\": {{\"Cmd\": {(int)cmd}, \"src\": {(int)RemoteActionTriggerdSource.PuppyToClient}, \"Time\": {time}, \"Prms\": [\"Full\"]}}}}");
            Assert.True(Wait.Until(() => scanner.Calls.Count(c => c.Method == method) == calls + 1));
            // The first argument is either a RequestDetails or a RunTestRequest carrying one;
            // anything else makes Start return null.
            object arg = scanner.Calls.Last(c => c.Method == method).Args[0];
            return arg as RequestDetails ?? (arg as RunTestRequest)?.RequestDetails;
        }

        /// <summary>
        /// The request the plug-in issued is put back into RequestDetails, so every raised response
        /// names the scan it belongs to.
        /// </summary>
        private static MessageResponse Response(RequestDetails request, int progress, object data, ErrorDetails error = null)
            => new() { Progress = progress, ResponseData = data, ErrorDetails = error, RequestDetails = new() { request } };

        /// <summary>
        /// Gives null instead of failing when no CommandResult arrives within the 20000 timeout, so
        /// the Assert.Equal that follows reports the missing code.
        /// </summary>
        private string ResultCode() => Wait.Until(() => Result != null, 20000) ? (string)Result["ErrorCode"] : null;

        [Fact]
        public void DriverProgressIsSentOncePerSegmentAndACancelledScanSendsTheCancelCode()
        {
            var drivers = _fixture.Host.DriverManager;
            // Raised to 30000 for this test; Dispose sets it back to 200.
            drivers.ProgressDelayMs = 30000;
            var request = Start(drivers, "ScanAsync", RemoteScanCommand.driverCheck);
            drivers.RaiseProgress(Response(request, 15, new DriverUpdateProgressResponse()));
            Assert.True(Wait.Until(() => (string)Reported["Progress"] == "15"));
            drivers.RaiseProgress(Response(request, 18, new DriverUpdateProgressResponse()));
            // Progress 18 falls in the same segment as 15, so it must not be reported within 1500;
            // 25 starts the next segment and is reported.
            Assert.False(Wait.Until(() => (string)Reported["Progress"] == "18", 1500));
            drivers.RaiseProgress(Response(request, 25, new DriverUpdateProgressResponse()));
            Assert.True(Wait.Until(() => (string)Reported["Progress"] == "25"));

            // A final response marked IsCancelled ends the scan with the cancel code, not the
            // success code.
            drivers.RaiseProgress(Response(request, 100, new DriverUpdateProgressResponse { IsFinalResponse = true, IsCancelled = true }));
            Assert.Equal(IotCodeInformation.ScanCancelCode.Code, ResultCode());
        }

        [Fact]
        public void DriverFinalErrorsSendTheirCode()
        {
            var drivers = _fixture.Host.DriverManager;
            drivers.ProgressDelayMs = 30000;
            var request = Start(drivers, "ScanAsync", RemoteScanCommand.driverCheck);
            // ErrorNumber holds the enum member's name as a string, and that name maps to
            // BdbStateOOBEInProgress.
            var error = new ErrorDetails { ErrorNumber = nameof(EDriverUpdateErrorCode.OutofBoxEnvironmentInProgress) };
            drivers.RaiseProgress(Response(request, 100, new DriverUpdateProgressResponse { IsFinalResponse = true }, error));
            Assert.Equal(IotCodeInformation.BdbStateOOBEInProgress.Code, ResultCode());

            // Reset clears the earlier telemetry, so ResultCode reads the second scan's result.
            _fixture.Reset();
            request = Start(drivers, "ScanAsync", RemoteScanCommand.driverCheck);
            // The error comes through ErrorInfo on the final response, not through ErrorDetails,
            // and an error number of "1" falls back to the generic ScanErrorCode.
            drivers.RaiseProgress(Response(request, 100, new DriverUpdateProgressResponse { IsFinalResponse = true, ErrorInfo = new() { ErrorNumber = "1" } }));
            Assert.Equal(IotCodeInformation.ScanErrorCode.Code, ResultCode());
        }

        [Fact]
        public void FailedUploadSendsUploadFailed()
        {
            // An upload that answers its error and one that throws both leave no token.
            foreach (bool thrown in new[] { false, true })
            {
                _fixture.Reset();
                // With thrown false the upload reports error "5"; with thrown true it throws. Both
                // must end in UploadFailedCode.
                _fixture.Host.FileUpload.FailNextUpload("5", thrown);
                Start(_fixture.Host.DriverManager, "ScanAsync", RemoteScanCommand.driverCheck);
                Assert.Equal(IotCodeInformation.UploadFailedCode.Code, ResultCode());
            }

            // driverDetails only works for a driver known to the store; the finally block clears
            // it so later tests start with no drivers.
            Store.ScanDrivers.Add(new() { DriverId = "D1", RecordID = "R1" });
            try
            {
                _fixture.Reset();
                _fixture.Host.FileUpload.FailNextUpload("5", thrown: true);
                SendTdCommand(RemoteScanCommand.driverDetails, "[\"D1\"]");
                Assert.Equal(IotCodeInformation.UploadFailedCode.Code, ResultCode());
            }
            finally
            {
                Store.ScanDrivers.Clear();
            }
        }

        [Fact]
        public void CancelSoftwareScanSendsTheCancelCode()
        {
            // The scanner's final arrives while the cancel is being reported: it must be dropped.
            _fixture.Host.SreDiagnostics.ProgressDelayMs = 1000;
            // With a 1000 ProgressDelayMs, the scan is still running when the cancel is sent.
            Start(_fixture.Host.SreDiagnostics, "RunCleanFileScanAsync", RemoteScanCommand.DiskCleanup);
            _fixture.Plugin.CancelSoftwareScanAsync().Wait();
            Assert.Equal(IotCodeInformation.ScanCancelCode.Code, ResultCode());
            // Only the cancel result may appear in telemetry; a second message would be the
            // scanner's dropped final.
            Assert.False(Wait.Until(() => _fixture.Device.Telemetry.Count > 1, 3000));
            // Cancelling leaves the reported status Failed, not Completed.
            Assert.Equal((int)RemoteScanStatus.Failed, (int)Reported["Status"]);
        }

        [Fact]
        public void FailedHardwareScanWithoutRecommendationAlertsSendsTheResult()
        {
            var hardware = _fixture.Host.HardwareDiagnostics;
            // The helper is shared through the service container, so its flag is put back in the
            // finally block.
            var helper = (DiagsHelper)IotServiceContainer.ServiceProvider.GetService(typeof(IDiagsHelper));
            hardware.ProgressDelayMs = 30000;
            helper.IsRecommendationAvailable = true;
            try
            {
                // An empty batch and a null batch must both count as having no recommendation
                // alerts.
                foreach (var batch in new[] { new List<AlertDetails>(), null })
                {
                    _fixture.Reset();
                    _fixture.Host.DataStore.LastRecommendationBatch = batch;
                    var request = Start(hardware, "RunTestAsync", RemoteScanCommand.Hwscan);
                    // A Scripts ResultKey of "Failed" yields TestResult.Failed while ErrorCode
                    // stays SuccessCode, with no Recommendation in the details.
                    hardware.RaiseProgress(Response(request, 100, new DiagsRunningInformation { Scripts = new() { ResultKey = "Failed" } }));
                    Assert.Equal(IotCodeInformation.SuccessCode.Code, ResultCode());
                    Assert.Equal((int)TestResult.Failed, (int)Result["Details"]["TestResult"]);
                    Assert.Null(Result["Details"]["Recommendation"]);
                }
            }
            finally
            {
                helper.IsRecommendationAvailable = false;
                // Restored to an empty list rather than null.
                _fixture.Host.DataStore.LastRecommendationBatch = new();
            }
        }
    }
}
