using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.Iot.Internal
{
    /// <summary>
    /// Interface to access/modify iot scan data
    /// </summary>
    internal interface IIotScanningData
    {
        /// <summary>
        /// Holds current fix pup stage
        /// </summary>
        public FixPupStage CurrentFixPupStage { get; set; }
        /// <summary>
        /// Holds the Sre response from the virus scan that is used by the fix pup flow.
        /// </summary>
        public SreResponseData VirusScanResponseData { get; set; }
        /// <summary>
        /// Resets the cached fix pup state. It always returns true.
        /// </summary>
        public bool FlushFixPupCachedData();

        /// <summary>
        /// Holds Case details during creation using Sre response data
        /// </summary>
        IEnumerable<CaseDetails> CreatedCaseDetails { get; set; }

        /// <summary>
        /// Holds current drv cat stage information
        /// </summary>
        DrvCatStage DrvCatStageInfo { get; set; }

        /// <summary>
        /// Holds schedule driver install command
        /// </summary>
        bool IsScheduledDriverInstallCommand { get; set; }

        /// <summary>
        /// Holds reboot required flag.
        /// </summary>
        bool IsRebootRequired { get; set; }

        /// <summary>
        /// Holds message response received from Sre while sending case scan stage 
        /// </summary>
        MessageResponse MessageResponse { get; set; }

        /// <summary>
        /// Holds scan request id.
        /// </summary>
        string ScanRequestId { get; set; }
    }
}
