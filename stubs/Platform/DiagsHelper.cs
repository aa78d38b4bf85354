// Stand-in for the host's hardware diagnostics helper library: records each call, stores nothing, never runs a diagnostic.
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.HardwareDiags;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.DiagsHelper
{
    public class DiagnosticScanInformation
    {
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
        public EDiagnosticFlowType DiagnosticFlowType { get; set; }
    }

    public class EnumerationData
    {
        public object systemInformation { get; set; }
        public List<string> DiagCategories { get; set; }
    }

    public class TerminateSessionRequest
    {
        public string Reason { get; set; }
        public RequestDetails Request { get; set; }
        public int TimeOutInSecs { get; set; }
    }

    public static class HardwareDiagsUtility
    {
        public static EnumerationData CachedEnumerationData { get; set; }
    }

    public interface IDiagnosticDataTransformer
    {
    }

    public class DiagnosticDataTransformer : IDiagnosticDataTransformer
    {
    }

    public interface IDiagsHelper
    {
        List<string> GetFinalEnumerationResult(object systemInformation);
        EHwDiagScanResults GetHWDiagResultKeyCategory(string resultKey);
        List<string> GetFailureErrorCodes(DiagsRunningInformation diagsRunningInformation);
        void ProcessErrorFromResponse(MessageResponse response, bool isRemote, DiagnosticScanInformation scanInformation);
        void SaveHardwareTestResult(DiagsRunningInformation diagsRunningInformation, ICentralDataStore centralDataStore, DiagnosticScanInformation scanInformation);
        void CheckforHardwareFailure(DiagsRunningInformation diagsRunningInformation, ICentralDataStore centralDataStore,
            IAlertManagement alertManagement, INotificationManager notificationManager, DiagnosticScanInformation scanInformation);
    }

    public class DiagsHelper : IDiagsHelper
    {
        /// <summary>Raised when a recommendation lookup ends; true when one is available.</summary>
        public static event EventHandler<bool> OnGetRecommendation;

        /// <summary>Names of the calls made, in order.</summary>
        public List<string> Calls { get; } = new();

        /// <summary>Answer CheckforHardwareFailure raises through OnGetRecommendation.</summary>
        public bool IsRecommendationAvailable { get; set; }

        public List<string> GetFinalEnumerationResult(object systemInformation)
        {
            Record(nameof(GetFinalEnumerationResult));
            return new List<string>();
        }

        /// <summary>The category named by the result key, else Inconclusive.</summary>
        public EHwDiagScanResults GetHWDiagResultKeyCategory(string resultKey)
        {
            Record(nameof(GetHWDiagResultKeyCategory));
            return Enum.TryParse(resultKey, true, out EHwDiagScanResults result) ? result : EHwDiagScanResults.Inconclusive;
        }

        public List<string> GetFailureErrorCodes(DiagsRunningInformation diagsRunningInformation)
        {
            Record(nameof(GetFailureErrorCodes));
            return new List<string>();
        }

        public void ProcessErrorFromResponse(MessageResponse response, bool isRemote, DiagnosticScanInformation scanInformation)
            => Record(nameof(ProcessErrorFromResponse));

        public void SaveHardwareTestResult(DiagsRunningInformation diagsRunningInformation, ICentralDataStore centralDataStore, DiagnosticScanInformation scanInformation)
            => Record(nameof(SaveHardwareTestResult));

        public void CheckforHardwareFailure(DiagsRunningInformation diagsRunningInformation, ICentralDataStore centralDataStore,
            IAlertManagement alertManagement, INotificationManager notificationManager, DiagnosticScanInformation scanInformation)
        {
            Record(nameof(CheckforHardwareFailure));
            OnGetRecommendation?.Invoke(this, IsRecommendationAvailable);
        }

        private void Record(string call)
        {
            lock (Calls)
            {
                Calls.Add(call);
            }
        }
    }
}
