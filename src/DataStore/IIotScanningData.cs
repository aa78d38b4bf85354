using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.Iot.DataStore
{
    /// <summary>
    /// Shared state for one remote scan or fix flow. The values hold across calls, so the fix-pup
    /// stage and the request ids stay in place until they are flushed or overwritten.
    /// </summary>
    public interface IIotScanningData
    {
        #region Property

        /// <summary>
        /// Gets or sets current fix pup stage
        /// </summary>
        FixPupStage CurrentFixPupStage { get; set; }

        /// <summary>
        /// Set or sets scan response data
        /// </summary>
        SreResponseData VirusScanResponseData { get; set; }

        /// <summary>
        /// To flush pup fix cache data
        /// </summary>
        /// <returns></returns>
        bool FlushFixPupCachedData();

        /// <summary>
        /// Gets sets created case information
        /// </summary>
        IEnumerable<CaseDetails> CreatedCaseDetails { get; set; }

        /// <summary>
        /// Gets or sets created case information
        /// </summary>
        DrvCatStage DrvCatStageInfo { get; set; }

        /// <summary>
        /// Gets or sets if Scheduled driver download is in initiated state
        /// </summary>
        bool IsScheduledDriverInstallCommand { get; set; }

        /// <summary>
        /// To check whether system reboot is required
        /// </summary>
        bool IsRebootRequired { get; set; }

        /// <summary>
        /// To check whether system restore message response data
        /// </summary>
        MessageResponse MessageResponse { get; set; }

        /// <summary>
        /// Gets or sets vscan request id
        /// </summary>
        string ScanRequestId { get; set; }

        #endregion Property
    }
}
