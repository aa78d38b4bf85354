/*
 * Keeps scan and fix state that several threads read and write. Each property's getter and setter
 * touch the backing field only inside a lock on one shared object. Because that object is static,
 * every IotScanningData instance contends on the same lock even though each keeps its own fields.
 * FlushFixPupCachedData is the only member that changes two fields together, clearing the fix-pup
 * stage and the virus scan response in a single locked block. The lock covers only reading or
 * replacing a reference; objects handed out by a getter are used afterward without it.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.Iot
{
    /// <summary>
    /// Iot plugin scanning data class
    /// </summary>
    public class IotScanningData : IIotScanningData
    {
        #region Member variables

        /// <summary>
        /// Static, so locking on it serializes access across all instances, not just within one.
        /// </summary>
        private static object _iotDataSyncObj = new object();
        private FixPupStage _currentFixPupStage;
        private SreResponseData _virusScanResponseData;
        private IEnumerable<CaseDetails> _caseDetails;
        private DrvCatStage _drvCatStageInfo;
        private bool _isScheduledDriverInstallCommand;
        private bool _isRebootRequired;
        private MessageResponse _messageResponse;
        private String _hardwareScanRequestId;

        #endregion

        #region Properties

        /// <summary>
        /// Setting a stage here does not clear the virus scan response; only FlushFixPupCachedData
        /// resets both.
        /// </summary>
        public FixPupStage CurrentFixPupStage
        {
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _currentFixPupStage;
                }
            }
            set
            {
                lock (_iotDataSyncObj)
                {
                    _currentFixPupStage = value;
                }
            }
        }

        /// <summary>
        /// Holds null after FlushFixPupCachedData until a new response is set.
        /// </summary>
        public SreResponseData VirusScanResponseData
        {
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _virusScanResponseData;
                }
            }
            set
            {
                lock (_iotDataSyncObj)
                {
                    _virusScanResponseData = value;
                }
            }
        }

        /// <summary>
        /// Sets the stage back to None and clears the virus scan response, both under the shared
        /// lock. It always reports true.
        /// </summary>
        public bool FlushFixPupCachedData()
        {
            // Both fields change under one lock, so a reader taking the same lock never sees the
            // stage reset while the old response is still present.
            lock (_iotDataSyncObj)
            {
                _currentFixPupStage = FixPupStage.None;
                _virusScanResponseData = null;
            }
            return true;
        }

        /// <summary>
        /// Holds Case details during creation using Sre response data
        /// </summary>
        public IEnumerable<CaseDetails> CreatedCaseDetails 
        {
            // Returns the stored sequence itself, and enumeration happens outside the lock, so a
            // setter swapping the reference does not affect an enumeration already in progress.
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _caseDetails;
                }
            }
            set
            {
                lock (_iotDataSyncObj)
                {
                    _caseDetails = value;
                }
            }
        }

        /// <summary>
        /// Holds current drv cat stage information
        /// </summary>
        public DrvCatStage DrvCatStageInfo
        {
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _drvCatStageInfo;
                }
            }
            set
            {
                lock (_iotDataSyncObj)
                {
                    _drvCatStageInfo = value;
                }
            }
        }

        /// <summary>
        /// Holds schedule driver install command
        /// </summary>
        public bool IsScheduledDriverInstallCommand 
        {
            // Each get or set is locked on its own, but a read followed by a separate set is not
            // atomic as a whole.
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _isScheduledDriverInstallCommand;
                }
            }
            set
            {
                lock (_iotDataSyncObj)
                {
                    _isScheduledDriverInstallCommand = value;
                }
            }
        }

        /// <summary>
        /// Holds reboot required flag.
        /// </summary>
        public bool IsRebootRequired
        {
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _isRebootRequired;
                }
            }
            set
            {
                lock (_iotDataSyncObj)
                {
                    _isRebootRequired = value;
                }
            }
        }

        /// <summary>
        /// Holds message response received from Sre while sending case scan stage 
        /// </summary>
        public MessageResponse MessageResponse
        {
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _messageResponse;
                }
            }
            // Replaces the reference as a whole; the contents of the MessageResponse are not
            // protected by this lock.
            set
            {
                lock (_iotDataSyncObj)
                {
                    _messageResponse = value;
                }
            }
        }

        /// <summary>
        /// Holds scan request id.
        /// </summary>
        public string ScanRequestId
        {
            // Exposes _hardwareScanRequestId; nothing in this class resets it, so it keeps its
            // last value until set again.
            get
            {
                lock (_iotDataSyncObj)
                {
                    return _hardwareScanRequestId;
                }
            }
            set
            {
                lock (_iotDataSyncObj)
                {
                    _hardwareScanRequestId = value;
                }
            }
        }

        #endregion
    }
}
