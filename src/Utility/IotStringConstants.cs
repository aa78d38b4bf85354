namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Constants for IoT Hub
    /// </summary>
    public static class IotStringConstants
    {
        /// <summary>
        /// specifies the json constant string for remote action response.
        /// </summary>
        public const string SuccessCodeString = @"SuccessCode";
        /// <summary>
        /// Error code sent when the failure cannot be classified.
        /// </summary>
        public const string UnknownErrorCodeString = @"UnknownErrorCode";
        /// <summary>
        /// Error code for a command that is not valid.
        /// </summary>
        public const string InvalidCommandCodeString = @"InvalidCommandCode";
        /// <summary>
        /// Error code for when the action lacks administrator rights.
        /// </summary>
        public const string NonAdminCodeString = @"NonAdminCode";
        /// <summary>
        /// Error code for a scan failure.
        /// </summary>
        public const string ScanErrorCodeString = @"ScanErrorCode";
        /// <summary>
        /// Error code for a cancelled scan.
        /// </summary>
        public const string ScanCancelCodeString = @"ScanCancelCode";
        /// <summary>
        /// Error code for a network problem.
        /// </summary>
        public const string NetworkIssueCodeString = @"NetworkIssueCode";
        /// <summary>
        /// Error code for a timeout.
        /// </summary>
        public const string TimeOutCodeString = @"TimeOutCode";
        /// <summary>
        /// Error code for when approval was not given.
        /// </summary>
        public const string NotApprovedCodeString = @"NotApprovedCode";
        /// <summary>
        /// Error code for a failed upload.
        /// </summary>
        public const string UploadFailedCodeString = @"UploadFailedCode";
        /// <summary>
        /// Error code for when the UI is busy.
        /// </summary>
        public const string UIBusyCodeString = @"UIBusyCode";
        /// <summary>
        /// Error code for a failed case creation.
        /// </summary>
        public const string CaseCreationFailedCodeString = @"CaseCreationFailedCode";
        /// <summary>
        /// Key for scan error details.
        /// </summary>
        public const string ScanErrorDetailsForIotString = @"ScanErrorDetailsForIot";
        /// <summary>
        /// Key for the name of the cancelled scan.
        /// </summary>
        public const string CancelScanNameString = @"CancelScanName";

        // DriverScan
        public const string FileUploadTokenIDString = @"FileUploadTokenID";
        /// <summary>
        /// Telemetry key for the scan status. Changing a value changes the text of the key emitted
        /// wherever it is used.
        /// </summary>
        public const string ScanStatusString = @"ScanStatus";
        /// <summary>
        /// Key for the count or list of recommended drivers.
        /// </summary>
        public const string DriverRecommendedString = @"DriverRecommended";
        /// <summary>
        /// Key for critical drivers.
        /// </summary>
        public const string DriverCriticalString = @"DriverCritical";
        /// <summary>
        /// Key for optional drivers.
        /// </summary>
        public const string DriverOptionalString = @"DriverOptional";
        /// <summary>
        /// Key for the dt version of the command.
        /// </summary>
        public const string DtVersionString = @"DtVersion";
        /// <summary>
        /// Key for the default run status.
        /// </summary>
        public const string RunDefaultStatusString = @"RunDefaultStatus";
        /// <summary>
        /// Key for the error code.
        /// </summary>
        public const string ErrorCodeString = @"ErrorCode";
        /// <summary>
        /// Key for the file token.
        /// </summary>
        public const string FileTokenString = @"FileToken";

        //HwDiagnostics
        public const string HwFailureTypeString = @"HwFailureType";
        /// <summary>
        /// Key for the list of hardware error codes.
        /// </summary>
        public const string HardwareErrorCodeListString = @"HardwareErrorCodeList";
        /// <summary>
        /// Key for the list of hardware errors.
        /// </summary>
        public const string HwErrorListString = @"HwErrorList";
        /// <summary>
        /// Key for the test result.
        /// </summary>
        public const string TestResultString = @"TestResult";
        /// <summary>
        /// Value for a normal test result.
        /// </summary>
        public const string NormalString = @"Normal";

        /// <summary>
        /// Key for scan info.
        /// </summary>
        public const string IotScanInfoString = @"IotScanInfo";
        /// <summary>
        /// Key for the scan progress response type.
        /// </summary>
        public const string ScanProgressResponseTypeString = @"ScanProgressResponseType";

        //soft scan page names
        public const string IotExpandCleanFilesScanString = @"CleanFilesScan";
        /// <summary>
        /// Page name for the tune performance scan.
        /// </summary>
        public const string IotExpandTunePerformanceScanString = @"TunePerformanceScan";
        /// <summary>
        /// Page name for the optimize network scan.
        /// </summary>
        public const string IotExpandOptimizeNetworkScanString = @"OptimizeNetworkScan";
        /// <summary>
        /// Page name for the antivirus scan.
        /// </summary>
        public const string IotExpandAVScanString = @"AVScan";

        // Hard scan page names
        public const string IotExpandDriverDownloadScanString = @"DriverDownloadScan";
        /// <summary>
        /// Page name for the hardware scan.
        /// </summary>
        public const string IotExpandHardwareScanString = @"HardwareScan";
        /// <summary>
        /// Page name for the full hardware scan.
        /// </summary>
        public const string IotExpandFULLHWSCANString = @"FULLHWSCAN";
        /// <summary>
        /// Page name for driver details.
        /// </summary>
        public const string IotExpanddriverdetailsString = @"driverdetails";
        /// <summary>
        /// Page name used for the fix-pup flow.
        /// </summary>
        public const string IotExpandFixPupdetailsString = @"RemoveMalware";
        /// <summary>
        /// Page name for the terms and conditions page.
        /// </summary>
        public const string iottermsandcondition = @"iottermsandcondition";
        /// <summary>
        /// Page name for a second terms and conditions page.
        /// </summary>
        public const string ctktermsandcondition = @"ctktermsandcondition";
        /// <summary>
        /// Page name for hardware issue details.
        /// </summary>
        public const string HwissuedetailsString = @"hwissuedetails";

        //Gui parameter
        public const string DefaultString = @"Default";
        /// <summary>
        /// UI parameter value for a full scan.
        /// </summary>
        public const string FullString = @"Full";
        /// <summary>
        /// Key for whether the terms were accepted.
        /// </summary>
        public const string IsTermsAndConditionAcceptedString = @"IsTermsAndConditionAccepted";
        /// <summary>
        /// Key for an accepted flag.
        /// </summary>
        public const string IsAcceptedString = @"IsAccepted";
        /// <summary>
        /// Key for status.
        /// </summary>
        public const string StatusString = @"Status";
        /// <summary>
        /// Key for the current value.
        /// </summary>
        public const string CurrValueString = @"CurrValue";
        /// <summary>
        /// Key for the case creation status.
        /// </summary>
        public const string CaseCreationStatusString = @"CaseCreationStatus";
        /// <summary>
        /// Key for all recommendations.
        /// </summary>
        public const string AllRecommendationsString = @"AllRecommendations";
        /// <summary>
        /// Key for a single recommendation.
        /// </summary>
        public const string RecommendationString = @"Recommendation";
        /// <summary>
        /// Key for whether a scan error occurred.
        /// </summary>
        public const string ScanErrorOccurredString = @"ScanErrorOccurred";
        /// <summary>
        /// Key for the page.
        /// </summary>
        public const string PageString = @"Page";
        /// <summary>
        /// Key for params.
        /// </summary>
        public const string ParamsString = @"Params";
        /// <summary>
        /// Key for data.
        /// </summary>
        public const string DataString = @"Data";

        /// <summary>
        /// Key for the driver install status.
        /// </summary>
        public const string DownloadAutoInstallDriversStatusString = @"DriverInstallStatus";

        /// <summary>
        /// Status value for installing. The download flow statuses are all in upper case.
        /// </summary>
        public const string InstallingString = @"INSTALLING";
        /// <summary>
        /// Status value for downloading.
        /// </summary>
        public const string DownloadingString = @"DOWNLOADING";
        /// <summary>
        /// Status value for downloaded.
        /// </summary>
        public const string DownloadedString = @"DOWNLOADED";
        /// <summary>
        /// Status value for validating.
        /// </summary>
        public const string ValidatingString = @"VALIDATING";

        /// <summary>
        /// Key for the case number.
        /// </summary>
        public const string CaseNumberString = @"CaseNumber";
        /// <summary>
        /// Key for file progress.
        /// </summary>
        public const string FileProgressString = @"FileProgress";
        /// <summary>
        /// Key for when approval was ignored.
        /// </summary>
        public const string ApprovalIgnoredString = @"ApprovalIgnored";
        /// <summary>
        /// Key for the installation error code.
        /// </summary>
        public const string InstallationErrorCodeString = @"InstallationErrorCode";
        /// <summary>
        /// Code for a cancelled case creation.
        /// </summary>
        public const string CaseCreationCancelledCodeString = @"CaseCreationCancelledCode";
        /// <summary>
        /// Page name for hardware remediation.
        /// </summary>
        public const string IotExpandhwremediationString = @"hwremediation";
        /// <summary>
        /// Key for the status of a cancelled driver installation.
        /// </summary>
        public const string CancelDriversInstallationStatusString = @"CancelDriversInstallationStatus";
        /// <summary>
        /// Key for invalid drivers.
        /// </summary>
        public const string InvalidDriversString = @"InvalidDrivers";
        /// <summary>
        /// Code for an unknown warranty.
        /// </summary>
        public const string UnknowWarrantyString = @"UnknownWarranty";
        /// <summary>
        /// Status value for done.
        /// </summary>
        public const string DoneString = @"DONE";
        /// <summary>
        /// Key for drivers that are not applicable.
        /// </summary>
        public const string NotApplicableDriversString = @"NotApplicableDrivers";
        /// <summary>
        /// Key for applicable drivers.
        /// </summary>
        public const string ApplicableDrvs = @"ApplicableDrvs";
        /// <summary>
        /// Key for case info.
        /// </summary>
        public const string CreatedCaseInfo = @"CaseInfo";
        /// <summary>
        /// Key for the restore point.
        /// </summary>
        public const string RestorePoint = @"RestorePoint";
        /// <summary>
        /// Code for a notification not shown because no user is present.
        /// </summary>
        public const string NotificationNotShownAsUserNotPresentCodeString = @"NotificationNotShownSystemNotPresentCode";
        /// <summary>
        /// Code for a notification not shown during a full-screen Direct3D app.
        /// </summary>
        public const string NotificationNotShownSystemRunningDirect3dFullScreenCodeString = @"NotificationNotShownSystemRunningDirect3dFullScreenCode";
        /// <summary>
        /// Code for a notification not shown in presentation mode.
        /// </summary>
        public const string NotificationNotShownSystemInPresentationModeCodeString = @"NotificationNotShownSystemInPresentationModeCode";
        /// <summary>
        /// Code for a notification not shown in quiet mode.
        /// </summary>
        public const string NotificationNotShownSystemInQuietModeCodeString = @"NotificationNotShownSystemInQuietModeCode";
        /// <summary>
        /// Code for a notification not shown while the system is idle.
        /// </summary>
        public const string NotificationNotShownSystemIdleCodeString = @"NotificationNotShownSystemIdleCodeString";
        /// <summary>
        /// Code for when the service has stopped.
        /// </summary>
        public const string ServiceStopString = "ServiceStopped";
        //For Wac Home Page
        public const string WacHomeString = @"WacHome";

        // Fix PUP Remove pup.
        public const string RemovePupWontWorkWhenSessionMismatch = @"SessionMismatchwithSecurityScan";
        /// <summary>
        /// Code for a pup that is not available.
        /// </summary>
        public const string UnAvailablePup = @"UnAvailablePup";
        /// <summary>
        /// Key for groups of removed pups.
        /// </summary>
        public const string RemovedPupGroups = @"Group";
        //Boost performance
        public const string IotExpandBoostPerformanceString = @"BoostPerformanceScan";
        /// <summary>
        /// Code for a feature that is not enabled.
        /// </summary>
        public const string FeatureNotEnabledString = @"FeatureNotEnabled";
        /// <summary>
        /// Code for when the asset is deregistered.
        /// </summary>
        public const string AssetDeRegisteredString = @"AssetDeRegistered";
        /// <summary>
        /// Code for an auto upgrade in progress.
        /// </summary>
        public const string AutoUpgradeIsInPgrogressString = @"AutoUpgradeIsInProgress";
        /// <summary>
        /// Code for a system restart that is required.
        /// </summary>
        public const string SystemRestartRequiredString = @"SystemRestartRequired";

        /// <summary>
        /// Key for the count of viruses detected.
        /// </summary>
        public const string VirusDetectedCount = @"VirusDetectedCount";
        /// <summary>
        /// Key for the count of viruses deleted.
        /// </summary>
        public const string VirusDeletedCount = @"VirusDeletedCount";
        /// <summary>
        /// Key for the count of spyware detected.
        /// </summary>
        public const string SpywareDetectedCount = @"SpywareDetectedCount";
        /// <summary>
        /// Key for spyware names.
        /// </summary>
        public const string SpywareNames = @"SpywareNames";
        /// <summary>
        /// Key for the count of files scanned.
        /// </summary>
        public const string FilesScanned = @"FilesScanned";

        /// <summary>
        /// Key for total unknowns.
        /// </summary>
        public const string TotalUnknowns = @"TotalUnknowns";
        /// <summary>
        /// Key for items uploaded.
        /// </summary>
        public const string UploadedtoSGS = @"UploadedtoSGS";

        /// <summary>
        /// Key for spywares.
        /// </summary>
        public const string SpyWares = @"SpyWares";
        /// <summary>
        /// Key for deleted spyware.
        /// </summary>
        public const string SpyWareDeleted = @"SpyWareDeleted";

        /// <summary>
        /// Specifies catalog download failure error string
        /// </summary>
        public const string CatalogDownloadFailure = @"CatalogDownloadFailure";

        /// <summary>
        /// Specifies invalid custom catalog signature
        /// </summary>
        public const string InvalidCustomCatalogSignature = @"InvalidCustomCatalogSignature";

        /// <summary>
        /// Specified CRM is connected or not
        /// </summary>
        public const string CrmConnectionSuccess = @"CRMConnectionSuccess";

        /// <summary>
        /// Specifies invalid service tag
        /// </summary>
        public const string InvalidServiceTag = "InvalidServiceTag";

        /// <summary>
        /// Specifies System in CustomCatalog Mode
        /// </summary>
        public const string SystemInCustomCatalogMode = "SystemInCustomCatalogMode";

        /// <summary>
        /// Specifies action denied on Sprinklr
        /// </summary>
        public const string SprinklrActionDenied = "SprinklrActionDenied";

        /// <summary>
        /// Drive catalog saved success code string
        /// </summary>
        public const string DrvCatSavedSuccessCode = @"DrvCatSavedSuccessCode";

        /// <summary>
        /// Sprinklr reminder notification not clicked from the client machine
        /// </summary>
        public const string ReminderNotificationNotClicked = @"ReminderNotificationNotClicked";

        /// <summary>
        /// Sprinklr notification not clicked from the client machine
        /// </summary>
        public const string NotificationNotClicked = @"NotificationNotClicked";

        /// <summary>
        /// Sprinklr terms and conditions not accepted on the client machine
        /// </summary>
        public const string TNCNotAccepted = @"TNCNotAccepted";

        /// <summary>
        /// Sprinklr scan response not received from sre
        /// </summary>
        public const string ScanResponseNotRcvd = @"ScanResponseNotRcvd";

        /// <summary>
        /// Sprinklr service fails to show power required notification on client machine
        /// </summary>
        public const string PowerRequiredNotificationFailed = @"PowerRequiredNotificationFailed";

        /// <summary>
        /// Sprinklr service fails to show remote action notification on client machine
        /// </summary>
        public const string ProcessNotificationFailed = @"ProcessNotificationFailed";

        /// <summary>
        /// Error encountered while pushing the notification
        /// </summary>
        public const string ErrorInPushNotification = @"ErrorInPushNotification";
        /// <summary>
        /// Error encountered while processing the remote action
        /// </summary>
        public const string ErrorInProcessingRemoteAction = @"ErrorInProcessingRemoteAction";
        /// <summary>
        /// Error encountered when Canceling Hardware Remediation
        /// </summary>
        public const string ErrorInHwRemediationCancel = @"ErrorInHwRemediationCancel";
        /// <summary>
        /// Error encountered when showing the page name for remote action notification
        /// </summary>
        public const string ErrorInPageNameRemoteActionNotification = @"ErrorInPageNameRemoteActionNotification";
        /// <summary>
        /// Error encountered when getting the iot command name on terms and condition selection
        /// </summary>
        public const string ErrorInGetIotCmdNameOnTncSelection = @"ErrorInGetIotCmdNameOnTncSelection";
        /// <summary>
        /// Error encountered while getting the iot scan readiness
        /// </summary>
        public const string ErrorInIOTscanReadiness = "ErrorInIOTscanReadiness";
        /// <summary>
        /// Error encountered while getting the iot hardware remediation status
        /// </summary>
        public const string ErrorInIOTHWRemediationStatus = "ErrorInIOTHWRemediationStatus";
        /// <summary>
        /// Error encountered while getting canceling software scan
        /// </summary>
        public const string ErrorInCancelingSoftwareScan = "ErrorInCancelingSoftwareScan";
        /// <summary>
        /// Error encountered while Handling response to unavailablePup async in IoT
        /// </summary>
        public const string ErrorResponseUnavailablePupAsync = "ErrorResponseUnavailablePupAsync";
        /// <summary>
        /// Error encountered while running passive run now button click async in IoT
        /// </summary>
        public const string ErrorinRunPassiveRunNowButtonClickAsync = "ErrorinRunPassiveRunNowButtonClickAsync";
        /// <summary>
        /// Error encountered while call to Satd API  failed 
        /// </summary>
        public const string SatdApiCallFailed = "SatdApiCallFailed";

        /// <summary>
        /// Specifies that critical alert exist in the system 
        /// </summary>
        public const string CriticalAlertExistString = "CriticalAlertExist";

        /// <summary>
        /// Specifies that AC power not connected in the system
        /// </summary>
        public const string PowerAdapterNotConnected = "PowerAdapterNotConnected";

        /// <summary>
        /// Specifies BIOS Password not found error from CRM
        /// </summary>
        public const string CrmBIOSPasswordNotFound = @"BIOSPasswordNotFound";
        
        /// <summary>
        /// Specifies internal error from CRM
        /// </summary>
        public const string CrmInternalError = @"CRMInternalError";

        /// <summary>
        /// Specifies not configured error from CRM
        /// </summary>
        public const string CrmNotConfigured = @"CRMNotConfigured";

        /// <summary>
        /// Specifies not reachable error from CRM
        /// </summary>
        public const string CrmNotReachable = @"CRMNotReachable";
        
        /// <summary>
        /// Specifies bios password decryption failure error from CRM
        /// </summary>
        public const string CrmBIOSPasswordDecryptionFailure = @"BIOSPasswordDecryptionFailure";
        
        /// <summary>
        /// Specifies incorrect bios password failure error from CRM
        /// </summary>
        public const string CrmIncorrectBIOSPassword = @"IncorrectBIOSPassword";

        /// <summary>
        /// Specifies System In Rdp mode
        /// </summary>
        public const string SystemInRdpMode = "SystemInRdpMode";

        /// <summary>
        /// Specifies System notification disabled.
        /// </summary>
        public const string SystemNotificationsDisabled = "SystemNotificationsDisabled";

        /// <summary>
        /// Specifies SiteConfig call failed
        /// </summary>
        public const string SiteConfigCallFailed = "SiteConfigCallFailed";

        /// <summary>
        /// Specifies SiteConfig call is successful
        /// </summary>
        public const string SiteConfigCallSuccess = "SiteConfigCallSuccess";
        /// <summary>
        /// Driver catalog code for when no driver is available.
        /// </summary>
        public const string DriverNotAvailable = "DriverNotAvailable";
        /// <summary>
        /// Driver catalog code for when no system id is found.
        /// </summary>
        public const string NoSystemId = "NoSystemId";
        /// <summary>
        /// Driver catalog code for when the available catalog does not support the system.
        /// </summary>
        public const string SystemNotSupportedByAvailableCatalog = "SystemNotSupportedByAvailableCatalog";
        /// <summary>
        /// Driver catalog code for a failed inventory collection.
        /// </summary>
        public const string InventoryCollectionFailed = "InventoryCollectionFailed";


        /// <summary>
        /// Specifies that Bdb state is unavailable.
        /// </summary>
        public const string BdbStateUnAvailable = "BdbStateUnAvailable";

        /// <summary>
        /// Specifies that Bdb state is arrived into starting stage.
        /// </summary>
        public const string BdbStateStarting = "BdbStateStarting";
        
        /// <summary>
        /// Specifies that Bdb state is in OperationInProgress.
        /// </summary>
        public const string OperationInProgress = "OperationInProgress";

        /// <summary>
        /// Specifies that prereqs are done before Bdb service will goto starting state.
        /// </summary>
        public const string BdbStateOOBEInProgress = "BdbStateOOBEInProgress";

        /// <summary>
        /// Specifies that Quiet Period is in Progress
        /// </summary>
        public const string BdbStateQuietPeriodPostOOBE = "QuietPeriodPostOOBE";

        /// <summary>
        /// Specifies that Bdb state is waiting for reboot.
        /// </summary>
        public const string BdbStateRebootPending = "BdbStateRebootPending";

        /// <summary>
        /// Specifies that Bdb state is required for reboot.
        /// </summary>
        public const string BdbStateRebootRequired = "BdbStateRebootRequired";
        
        /// <summary>
        /// Specifies that Bdb state is self updating.
        /// </summary>
        public const string BdbStateSelfUpdate = "BdbStateSelfUpdate";
        
        /// <summary>
        /// Specifies that Bdb state is self update restart pending.
        /// </summary>
        public const string BdbStateSelfUpdateRestartPending = "BdbStateSelfUpdateRestartPending";
        
        /// <summary>
        /// Specifies that Bdb state is self update in stopping.
        /// </summary>
        public const string BdbStateSelfUpdateStopping = "BdbStateSelfUpdateStopping";
        
        /// <summary>
        /// Specifies that Bdb state is self update stopped.
        /// </summary>
        public const string BdbStateSelfUpdateStopped = "BdbStateSelfUpdateStopped";
        
        /// <summary>
        /// Specifies that Bdb state is self update restarting.
        /// </summary>
        public const string BdbStateSelfUpdateRestarting = "BdbStateSelfUpdateRestarting";
        
        /// <summary>
        /// Specifies that Bdb state is in apply pending updates.
        /// </summary>
        public const string BdbStateApplyPendingUpdates = "BdbStateApplyPendingUpdates";

        /// <summary>
        /// Specifies that Bdb state is apply stopping.
        /// </summary>
        public const string BdbStateStopping = "BdbStateStopping";

        /// <summary>
        /// Specifies that Bdb state is shutting down.
        /// </summary>
        public const string BdbStateShuttingDown = "BdbStateShuttingDown";

        /// <summary>
        /// Specifies that Bdb state is stopped.
        /// </summary>
        public const string BdbStateStopped = "BdbStateStopped";

        /// <summary>
        /// Specifies that Bdb state is shutdown.
        /// </summary>
        public const string BdbStateShutdown = "BdbStateShutdown";

        /// <summary>
        /// Specifies that Bdb prechek failed 
        /// </summary>
        public const string BdbPrecheckFailed = "BdbPrecheckFailed";
        
        /// <summary>
        /// Specifies that Bdb Commponent failed to load. 
        /// </summary>
        public const string BdbStatePluginLoadFailed = "BdbStatePluginLoadFailed";
    }
}
