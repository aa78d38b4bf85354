/*
 * Defines a catalogue of result codes. Each code is an IotCode object that pairs a short Name, a
 * four-digit Code kept as a string and a readable Description, and it is held in a static property
 * of IotCodeInformation. Each entry is built once by its property initializer before first use and
 * is then shared by every reader. The properties have public setters and IotCode's members are
 * settable too, so a change made through any reference is seen by all later readers of that entry.
 * Codes fall into these groups: 0000, 1000 to 1044, 1101 to 1126, 2001 to 2019 and 5001.
 */
using System;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Declaration order does not follow Code order. For example, 1126 and 1025 sit among other
    /// values. To find the highest Code in a group, scan the values rather than trusting the last
    /// entry. No two entries share a Code, but one Name appears twice.
    /// </summary>
    public static class IotCodeInformation
    {
        /// <summary>
        /// The only entry in the 5000 group. It shares its Name "UploadFailedCode" with
        /// UploadFailedCode (1008), so Name alone cannot tell the two apart and a lookup should
        /// match on Code.
        /// </summary>
        public static IotCode UploadCollectionsFailure { get; set; } = new IotCode()
        {
            Name = "UploadFailedCode",
            Code = "5001",
            Description = "Upload collections failed"
        };

        /// <summary>
        /// Kept as the string "0000" so its four digits survive; parsing it as an integer would
        /// give 0 and lose the width every other Code has. Entries 1116, 1119 and 1121 also
        /// describe successful outcomes but carry their own codes, so 0000 is not the only code a
        /// success can have.
        /// </summary>
        public static IotCode SuccessCode { get; set; } = new IotCode()
        {
            Name = "SuccessCode",
            Code = "0000",
            Description = "Success"
        };

        /// <summary>
        /// Opens the 1000 group. That group runs to 1044 with gaps: no entry here uses 1024, 1026
        /// or 1027.
        /// </summary>
        public static IotCode UnknownErrorCode { get; set; } = new IotCode()
        {
            Name = "UnknownErrorCode",
            Code = "1000",
            Description = "Unknown error occurred"
        };

        /// <summary>
        /// Name equals the property name here, as for most entries up to 1013. Many later entries
        /// use a Name that differs from the property name.
        /// </summary>
        public static IotCode InvalidCommandCode { get; set; } = new IotCode()
        {
            Name = "InvalidCommandCode",
            Code = "1001",
            Description = "Invalid command received."
        };

        /// <summary>
        /// Holds only fixed text about a non-admin login; the entry carries no user data.
        /// </summary>
        public static IotCode NonAdminCode { get; set; } = new IotCode()
        {
            Name = "NonAdminCode",
            Code = "1002",
            Description = "Non admin user logged in."
        };

        /// <summary>
        /// A failed scan. A scan the customer cancelled has its own code, 1004, rather than this
        /// code with other text.
        /// </summary>
        public static IotCode ScanErrorCode { get; set; } = new IotCode()
        {
            Name = "ScanErrorCode",
            Code = "1003",
            Description = "Scan error occurred"
        };

        /// <summary>
        /// A cancel by the customer during a scan. Compare 1013, which reports a user cancel of
        /// case creation.
        /// </summary>
        public static IotCode ScanCancelCode { get; set; } = new IotCode()
        {
            Name = "ScanCancelCode",
            Code = "1004",
            Description = "Scanned canceled by customer"
        };

        /// <summary>
        /// Fixed text only; the entry holds no detail of the network fault.
        /// </summary>
        public static IotCode NetworkIssueCode { get; set; } = new IotCode()
        {
            Name = "NetworkIssueCode",
            Code = "1005",
            Description = "Network connection issued detected."
        };

        /// <summary>
        /// A generic time-out with no duration attached. Entries 1020 and 1032 name a time span,
        /// but only inside their Description text.
        /// </summary>
        public static IotCode TimeOutCode { get; set; } = new IotCode()
        {
            Name = "TimeOutCode",
            Code = "1006",
            Description = "Time Out"
        };

        /// <summary>
        /// A customer refusal. SprinklrActionDenied (1028) also reports a customer refusal but
        /// under its own code.
        /// </summary>
        public static IotCode NotApprovedCode { get; set; } = new IotCode()
        {
            Name = "NotApprovedCode",
            Code = "1007",
            Description = "Not approved by customer"
        };
        /// <summary>
        /// Its Name "UploadFailedCode" is shared with UploadCollectionsFailure (5001); only the
        /// Code separates this failed upload after a completed scan from that one.
        /// </summary>
        public static IotCode UploadFailedCode { get; set; } = new IotCode()
        {
            Name = "UploadFailedCode",
            Code = "1008",
            Description = "Scan completed upload failed"
        };
        /// <summary>
        /// Name equals the property name and Code continues the 1000 run at 1009.
        /// </summary>
        public static IotCode UIBusyCode { get; set; } = new IotCode()
        {
            Name = "UIBusyCode",
            Code = "1009",
            Description = "UI is Busy"
        };

        /// <summary>
        /// Case-creation failure; its user-cancel counterpart is 1013.
        /// </summary>
        public static IotCode CaseCreationFailedCode { get; set; } = new IotCode()
        {
            Name = "CaseCreationFailedCode",
            Code = "1010",
            Description = "Case creation failed."
        };

        /// <summary>
        /// Name is "ApprovalIgnored", not the property name. Any lookup by Name must use that text.
        /// </summary>
        public static IotCode ApprovalIgnoreCode { get; set; } = new IotCode()
        {
            Name = "ApprovalIgnored",
            Code = "1011",
            Description = "Approval ignored."
        };
        /// <summary>
        /// Name equals the property name; the Description carries no detail of which installation
        /// failed.
        /// </summary>
        public static IotCode InstallationErrorCode { get; set; } = new IotCode()
        {
            Name = "InstallationErrorCode",
            Code = "1012",
            Description = "Installation error occurred."
        };

        /// <summary>
        /// Counterpart of 1010 for a case creation the user cancelled rather than one that failed.
        /// </summary>
        public static IotCode CaseCreationCancelledCode { get; set; } = new IotCode()
        {
            Name = "CaseCreationCancelledCode",
            Code = "1013",
            Description = "Case creation cancelled by user."
        };

        /// <summary>
        /// Name is "InvalidDrivers", shorter than the property name. The Description speaks of
        /// driver ids that do not apply.
        /// </summary>
        public static IotCode InvalidDriversCode { get; set; } = new IotCode()
        {
            Name = "InvalidDrivers",
            Code = "1014",
            Description = "Not applicable driver ids."
        }; 

        /// <summary>
        /// Name is "UnknownWarranty", which differs from the property name. The Description says
        /// the notification was dropped.
        /// </summary>
        public static IotCode NotificationDropDueToUnknownWarrantyCode { get; set; } = new IotCode()
        {
            Name = "UnknownWarranty",
            Code = "1015",
            Description = "Notification dropped due to Unknown warranty."
        };
        /// <summary>
        /// Starts the run 1016 to 1020 of reasons a notification was not shown. The Name says
        /// SystemNotPresent while the property says UserNotPresent. The Description names a screen
        /// saver or a locked machine.
        /// </summary>
        public static IotCode NotificationNotShownAsUserNotPresentCode { get; set; } = new IotCode()
        {
            Name = "NotificationNotShownSystemNotPresentCode",
            Code = "1016",
            Description = "A screen saver is displayed or the machine is locked."
        };
        /// <summary>
        /// Second in the not-shown run. Here the Name matches the property exactly.
        /// </summary>
        public static IotCode NotificationNotShownSystemRunningDirect3dFullScreenCode { get; set; } = new IotCode()
        {
            Name = "NotificationNotShownSystemRunningDirect3dFullScreenCode",
            Code = "1017",
            Description = "A full-screen (exclusive mode) Direct3D application is running."
        };

        /// <summary>
        /// Third in the not-shown run. The Description names the Windows presentation settings that
        /// block pop-ups.
        /// </summary>
        public static IotCode NotificationNotShownSystemInPresentationModeCode { get; set; } = new IotCode()
        {
            Name = "NotificationNotShownSystemInPresentationModeCode",
            Code = "1018",
            Description = "The user has activated Windows presentation settings to block notifications and pop-up messages."
        };
        /// <summary>
        /// Fourth in the not-shown run. The Description ties the quiet time to an operating system
        /// upgrade or a fresh install.
        /// </summary>
        public static IotCode NotificationNotShownSystemInQuietModeCode { get; set; } = new IotCode()
        {
            Name = "NotificationNotShownSystemInQuietModeCode",
            Code = "1019",
            Description = "Quiet time occurs for each user after an operating system upgrade or clean/fresh installation"
        };

        /// <summary>
        /// Last in the not-shown run. Its Name ends in "String", unlike the property. The 3-minute
        /// idle span appears only in the Description; the entry holds no duration value.
        /// </summary>
        public static IotCode NotificationNotShownSystemIdleCode { get; set; } = new IotCode()
        {
            Name = "NotificationNotShownSystemIdleCodeString",
            Code = "1020",
            Description = "System is idle for 3 mins or more"
        };

        /// <summary>
        /// Name is "ServiceStopped" rather than the property name.
        /// </summary>
        public static IotCode ServiceStopCode { get; set; } = new IotCode()
        {
            Name = "ServiceStopped",
            Code = "1021",
            Description = "DordeTor agent service is stopped"
        };

        /// <summary>
        /// The two literals in Description are joined by + at compile time into one constant
        /// string. The second literal starts with a space, so "Please" and "trigger" stay apart.
        /// </summary>
        public static IotCode SessionMismatchCode { get; set; } = new IotCode()
        {
            Name = "SessionMismatchwithSecurityScan",
            Code = "1022",
            Description = "Remove Pup Won't work because Security scan not ran in this session. Please" +
                    " trigger Security scan and without closing UI in DordeTor and then Trigger Remove Pup. "
        };

        /// <summary>
        /// Its Code 1126 does not match its place. It is declared between 1022 and 1023, yet it
        /// belongs to the 1100 group, where it is the highest value.
        /// </summary>
        public static IotCode SatdApiCallFailed { get; set; } = new IotCode()
        {
            Name = "SatdApiCallFailed",
            Code = "1126",
            Description = "Satd Api call failed to get the command details."
        };

        /// <summary>
        /// Name is "UnAvailablePup". The Description is built from two literals joined at compile
        /// time.
        /// </summary>
        public static IotCode InvalidPupRemoval { get; set; } = new IotCode()
        {
            Name = "UnAvailablePup",
            Code = "1023",
            Description = "The Pup is not available." +
            "Please trigger SecurityScan and verify."
        };

        /// <summary>
        /// Opens the 1100 group, which runs from 1101 to 1126 with no gaps once 1126 is counted.
        /// </summary>
        public static IotCode SystemRestartRequiredCode { get; set; } = new IotCode()
        {
            Name = "SystemRestartRequired",
            Code = "1101",
            Description = "System restart required"
        };

        /// <summary>
        /// Name is "AutoUpgradeIsInProgress" rather than the property name.
        /// </summary>
        public static IotCode AutoUpgradeInProgressCode { get; set; } = new IotCode()
        {
            Name = "AutoUpgradeIsInProgress",
            Code = "1102",
            Description = "Auto upgrade is in progress"
        };

        /// <summary>
        /// Name is "AssetDeRegistered" rather than the property name.
        /// </summary>
        public static IotCode AssetDeRegisteredCode { get; set; } = new IotCode()
        {
            Name = "AssetDeRegistered",
            Code = "1103",
            Description = "Asset de-registration happend"
        };

        /// <summary>
        /// Name is "CriticalAlertExist" rather than the property name.
        /// </summary>
        public static IotCode CriticalAlertExistCode { get; set; } = new IotCode()
        {
            Name = "CriticalAlertExist",
            Code = "1104",
            Description = "Critical alert is exist."
        };

        /// <summary>
        /// Name is "FeatureNotEnabled". The Description limits the wording to the remote action
        /// feature.
        /// </summary>
        public static IotCode FeatureNotEnabledCode { get; set; } = new IotCode()
        {
            Name = "FeatureNotEnabled",
            Code = "1105",
            Description = "Remote action feature not enabled"
        };

        /// <summary>
        /// Name equals the property name. The Description reports only that the power adapter is
        /// missing.
        /// </summary>
        public static IotCode PowerAdapterNotConnected { get; set; } = new IotCode()
        {
            Name = "PowerAdapterNotConnected",
            Code = "1106",
            Description = "Power adapter not connected"
        };

        /// <summary>
        /// Starts the Crm run, 1107 to 1112 plus 1116. The BIOS entries in this run drop the Crm
        /// prefix from their Name and write BIOS in capitals.
        /// </summary>
        public static IotCode CrmBiosPasswordNotFound { get; set; } = new IotCode()
        {
            Name = "BIOSPasswordNotFound",
            Code = "1107",
            Description = "Crm Bios password not found"
        };

        /// <summary>
        /// Name writes CRM in capitals, so a case-sensitive Name match against "CrmInternalError"
        /// would miss it.
        /// </summary>
        public static IotCode CrmInternalError { get; set; } = new IotCode()
        {
            Name = "CRMInternalError",
            Code = "1108",
            Description = "Crm internal Error"
        };

        /// <summary>
        /// Name is "CRMNotConfigured", again with CRM in capitals.
        /// </summary>
        public static IotCode CrmNotConfigured { get; set; } = new IotCode()
        {
            Name = "CRMNotConfigured",
            Code = "1109",
            Description = "Crm not configured"
        };

        /// <summary>
        /// Name is "CRMNotReachable", again with CRM in capitals.
        /// </summary>
        public static IotCode CrmNotReachable { get; set; } = new IotCode()
        {
            Name = "CRMNotReachable",
            Code = "1110",
            Description = "Crm not reachable"
        };

        /// <summary>
        /// Name is "BIOSPasswordDecryptionFailure", without the Crm prefix the property has.
        /// </summary>
        public static IotCode CrmBiosPasswordDecryptionFailure { get; set; } = new IotCode()
        {
            Name = "BIOSPasswordDecryptionFailure",
            Code = "1111",
            Description = "Crm Bios password decryption failure"
        };

        /// <summary>
        /// Name is "IncorrectBIOSPassword", without the Crm prefix the property has.
        /// </summary>
        public static IotCode CrmIncorrectBIOSPassword { get; set; } = new IotCode()
        {
            Name = "IncorrectBIOSPassword",
            Code = "1112",
            Description = "Crm Incorrect BIOS Password"
        };

        /// <summary>
        /// Name equals the property name; the Description reports the download failure only.
        /// </summary>
        public static IotCode CatalogDownloadFailure { get; set; } = new IotCode()
        {
            Name = "CatalogDownloadFailure",
            Code = "1113",
            Description = "Catalog Download Failed"
        };

        /// <summary>
        /// Name equals the property name; the Description states the system is in RDP mode.
        /// </summary>
        public static IotCode SystemInRdpMode { get; set; } = new IotCode()
        {
            Name = "SystemInRdpMode",
            Code = "1114",
            Description = "System in RDP mode"
        };

        /// <summary>
        /// Concerns the custom catalog signature. SystemInCustomCatalogMode (1025) and
        /// DrvCatSavedSuccessCode (1119) also concern the custom catalog.
        /// </summary>
        public static IotCode InvalidCustomCatalogSignature { get; set; } = new IotCode()
        {
            Name = "InvalidCustomCatalogSignature",
            Code = "1115",
            Description = "Invalid custom catalog signature."
        };
        /// <summary>
        /// A success outcome inside the Crm run. It carries 1116 rather than 0000.
        /// </summary>
        public static IotCode CrmConnectionSuccess { get; set; } = new IotCode()
        {
            Name = "CRMConnectionSuccess",
            Code = "1116",
            Description = "CRM Connection Success."
        };

        /// <summary>
        /// Name equals the property name and Code is 1117. The next entry breaks the sequence.
        /// </summary>
        public static IotCode InvalidServiceTag { get; set; } = new IotCode()
        {
            Name = "InvalidServiceTag",
            Code = "1117",
            Description = "Invalid Service Tag"
        };

        /// <summary>
        /// Code 1025 belongs to the 1000 group. It is declared between 1117 and 1118, so
        /// declaration order does not give code order.
        /// </summary>
        public static IotCode SystemInCustomCatalogMode { get; set; } = new IotCode()
        {
            Name = "SystemInCustomCatalogMode",
            Code = "1025",
            Description = "System in CustomCatalog mode"
        };

        /// <summary>
        /// Resumes the 1100 sequence at 1118 after the out-of-place 1025.
        /// </summary>
        public static IotCode SystemNotificationsDisabled { get; set; } = new IotCode()
        {
            Name = "SystemNotificationsDisabled",
            Code = "1118",
            Description = "System notification disabled"
        };

        /// <summary>
        /// A success-type outcome with its own code, 1119. Per the Description, the custom catalog
        /// was saved but not executed.
        /// </summary>
        public static IotCode DrvCatSavedSuccessCode { get; set; } = new IotCode()
        {
            Name = "DrvCatSavedSuccessCode",
            Code = "1119",
            Description = "Custom Catalog saved without execution"
        };

        /// <summary>
        /// Failure half of the site configuration pair; the success half is 1121.
        /// </summary>
        public static IotCode SiteConfigCallFailed { get; set; } = new IotCode()
        {
            Name = "SiteConfigCallFailed",
            Code = "1120",
            Description = "Site configuration api call failed."
        };

        /// <summary>
        /// Success half of the site configuration pair. It carries 1121 rather than 0000.
        /// </summary>
        public static IotCode SiteConfigCallSuccess { get; set; } = new IotCode()
        {
            Name = "SiteConfigCallSuccess",
            Code = "1121",
            Description = "Site configuration api call success."
        };

        /// <summary>
        /// The Name speaks of a missing driver, while the Description says no updates are
        /// available.
        /// </summary>
        public static IotCode DriverNotAvailable { get; set; } = new IotCode()
        {
            Name = "DriverNotAvailable",
            Code = "1122",
            Description = "No updates available."
        };

        /// <summary>
        /// Name equals the property name; the Description is a bare phrase.
        /// </summary>
        public static IotCode NoSystemId { get; set; } = new IotCode()
        {
            Name = "NoSystemId",
            Code = "1123",
            Description = "No SystemId."
        };

        /// <summary>
        /// Name equals the property name, and Code continues the run at 1124.
        /// </summary>
        public static IotCode SystemNotSupportedByAvailableCatalog { get; set; } = new IotCode()
        {
            Name = "SystemNotSupportedByAvailableCatalog",
            Code = "1124",
            Description = "System Not Supported By Available Catalog."
        };

        /// <summary>
        /// Code 1125 is the last in declaration order for the 1100 group. It is not the highest,
        /// because 1126 is declared earlier.
        /// </summary>
        public static IotCode InventoryCollectionFailed { get; set; } = new IotCode()
        {
            Name = "InventoryCollectionFailed",
            Code = "1125",
            Description = "Inventory Collection Failed."
        };

        /// <summary>
        /// Sprinklr
        /// </summary>
        public static IotCode SprinklrActionDenied { get; set; } = new IotCode()
        {
            Name = "SprinklrActionDenied",
            Code = "1028",
            Description = "Request denied by customer"
        };

        /// <summary>
        /// Follows SprinklrActionDenied (1028) and is second in the run 1028 to 1031. That run
        /// returns to the 1000 group after the 1100 entries.
        /// </summary>
        public static IotCode ReminderNotificationNotClicked { get; set; } = new IotCode()
        {
            Name = "ReminderNotificationNotClicked",
            Code = "1029",
            Description = "Sprinklr Reminder notification not clicked"
        };

        /// <summary>
        /// Unlike 1029, the Description refers to an Iot RemoteAction notification rather than a
        /// Sprinklr reminder.
        /// </summary>
        public static IotCode NotificationNotClicked { get; set; } = new IotCode()
        {
            Name = "NotificationNotClicked",
            Code = "1030",
            Description = "Iot RemoteAction  notification not clicked"
        };

        /// <summary>
        /// Name equals the property name. The Description places the unaccepted terms in the SA UI.
        /// </summary>
        public static IotCode TNCNotAccepted { get; set; } = new IotCode()
        {
            Name = "TNCNotAccepted",
            Code = "1031",
            Description = "Terms and conditions not accepted in SA UI"
        };
        /// <summary>
        /// The 20-minute span lives only in the Description; the entry holds no duration value.
        /// </summary>
        public static IotCode ScanResponseNotRcvd { get; set; } = new IotCode()
        {
            Name = "ScanResponseNotRcvd",
            Code = "1032",
            Description = "Not received any response for the scan for 20 min"
        };

        /// <summary>
        /// Starts a run, 1033 onward, of failures while showing notifications or handling remote
        /// actions.
        /// </summary>
        public static IotCode PowerRequiredNotificationFailed { get; set; } = new IotCode()
        {
            Name = "PowerRequiredNotificationFailed",
            Code = "1033",
            Description = "Failed to display Ac Power required notification"
        };

        /// <summary>
        /// Name equals the property name. The Description names no notification kind.
        /// </summary>
        public static IotCode ProcessNotificationFailed { get; set; } = new IotCode()
        {
            Name = "ProcessNotificationFailed",
            Code = "1034",
            Description = "Process Notification failed"
        };

        /// <summary>
        /// Error while pushing a notification for a remote action. The next code, 1036, covers
        /// processing the request itself.
        /// </summary>
        public static IotCode ErrorInPushNotification { get; set; } = new IotCode()
        {
            Name = "ErrorInPushNotification",
            Code = "1035",
            Description = "Error occurred while pushing notification for Remote action"
        };
        /// <summary>
        /// Error while processing a remote action request. It follows 1035, which covers pushing
        /// the notification.
        /// </summary>
        public static IotCode ErrorInProcessingRemoteAction { get; set; } = new IotCode()
        {
            Name = "ErrorInProcessingRemoteAction",
            Code = "1036",
            Description = "Error occured while processing request for  Remote action"
        };
        
        /// <summary>
        /// Name equals the property name; the Description refers to a HwRemediation Cancel request.
        /// </summary>
        public static IotCode ErrorInHwRemediationCancel { get; set; } = new IotCode()
        {
            Name = "ErrorInHwRemediationCancel",
            Code = "1037",
            Description = "Exception occurred in while processing HwRemediation Cancel request:"
        };

        /// <summary>
        /// Error while getting the page name for an IotRemoteAction notification.
        /// </summary>
        public static IotCode ErrorInPageNameRemoteActionNotification { get; set; } = new IotCode()
        {
            Name = "ErrorInPageNameRemoteActionNotification",
            Code = "1038",
            Description = "Error occurred while getting page name for IotRemoteAction Notification"
        };

        /// <summary>
        /// The Description names a method, GetIotCmdNameOnTncSelection, as plain text only.
        /// </summary>
        public static IotCode ErrorInGetIotCmdNameOnTncSelection { get; set; } = new IotCode()
        {
            Name = "ErrorInGetIotCmdNameOnTncSelection",
            Code = "1039",
            Description = "Error occurred while invoking GetIotCmdNameOnTncSelection method"
        };
        
       
        /// <summary>
        /// Exception during IOT scan readiness command execution. The Name keeps the mixed capitals
        /// "IOTscan".
        /// </summary>
        public static IotCode ErrorInIOTscanReadiness { get; set; } = new IotCode()
        {
            Name = "ErrorInIOTscanReadiness",
            Code = "1040",
            Description = "Exception occurred while doing IOT scan Readiness command execution"
        };

       
        /// <summary>
        /// Exception while sending an IOT HWRemediation status. Compare 1037, which covers the
        /// cancel request.
        /// </summary>
        public static IotCode ErrorInIOTHWRemediationStatus { get; set; } = new IotCode()
        {
            Name = "ErrorInIOTHWRemediationStatus",
            Code = "1041",
            Description = "Exception occurred while sending IOT HWRemediation status"
        };

        /// <summary>
        /// Exception while canceling the software scan. Compare 1004, which reports a scan
        /// cancelled by the customer.
        /// </summary>
        public static IotCode ErrorInCancelingSoftwareScan { get; set; } = new IotCode()
        {
            Name = "ErrorInCancelingSoftwareScan",
            Code = "1042",
            Description = "Exception occurred while canceling the software scan"
        };

        /// <summary>
        /// Error while sending an error response for UnavailablePupAsync. It is related in wording
        /// to InvalidPupRemoval (1023).
        /// </summary>
        public static IotCode ErrorResponseUnavailablePupAsync { get; set; } = new IotCode()
        {
          Name = "ErrorResponseUnavailablePupAsync",
          Code = "1043",
          Description = "Exception occurred while Sending Error Response for UnavailablePupAsync"
        };

        /// <summary>
        /// Highest code in the 1000 group, at 1044. The Description spells out
        /// RunPassiveScanOnRunNowButtonClickAsync, while the Name uses a shorter form.
        /// </summary>
        public static IotCode ErrorinRunPassiveRunNowButtonClickAsync { get; set; } = new IotCode()
        {
          Name = "ErrorinRunPassiveRunNowButtonClickAsync",
          Code = "1044",
          Description = "Error occurred in RunPassiveScanOnRunNowButtonClickAsync"
        };

        /// <summary>
        /// Opens the 2000 group. Codes 2001 to 2017 each name a Bdb state, and 2018 and 2019 name
        /// plugin precheck and load failures.
        /// </summary>
        public static IotCode BdbStateUnAvailable { get; set; } = new IotCode()
        {
            Name = "BdbStateUnAvailable",
            Code = "2001",
            Description = "Bdb state not available"
        };

        /// <summary>
        /// Bdb state Starting.
        /// </summary>
        public static IotCode BdbStateStarting { get; set; } = new IotCode()
        {
            Name = "BdbStateStarting",
            Code = "2002",
            Description = "Bdb state is Starting"
        };

        /// <summary>
        /// Name and Description speak of a Bdb operation in progress rather than a named state.
        /// </summary>
        public static IotCode OperationInProgress { get; set; } = new IotCode()
        {
            Name = "OperationInProgress",
            Code = "2003",
            Description = "Bdb Operation is in progress"
        };

        /// <summary>
        /// Bdb state OOBEInProgress.
        /// </summary>
        public static IotCode BdbStateOOBEInProgress { get; set; } = new IotCode()
        {
            Name = "BdbStateOOBEInProgress",
            Code = "2004",
            Description = "Bdb state is in OOBEInProgress"
        };

        /// <summary>
        /// Name is "QuietPeriodPostOOBE", without the BdbState prefix the property has.
        /// </summary>
        public static IotCode BdbStateQuietPeriodPostOOBE { get; set; } = new IotCode()
        {
            Name = "QuietPeriodPostOOBE",
            Code = "2005",
            Description = "Bdb state is in QuietPeriodPostOOBE"
        };

        /// <summary>
        /// Bdb state RebootPending. Compare 2007, RebootRequired, which has its own code.
        /// </summary>
        public static IotCode BdbStateRebootPending { get; set; } = new IotCode()
        {
            Name = "BdbStateRebootPending",
            Code = "2006",
            Description = "Bdb state is RebootPending"
        };

        /// <summary>
        /// Bdb state RebootRequired. Compare SystemRestartRequiredCode (1101) in the 1100 group.
        /// </summary>
        public static IotCode BdbStateRebootRequired { get; set; } = new IotCode()
        {
            Name = "BdbStateRebootRequired",
            Code = "2007",
            Description = "Bdb state is in RebootRequired"
        };

        /// <summary>
        /// Starts the SelfUpdate states, 2008 to 2012.
        /// </summary>
        public static IotCode BdbStateSelfUpdate { get; set; } = new IotCode()
        {
            Name = "BdbStateSelfUpdate",
            Code = "2008",
            Description = "Bdb state is in SelfUpdate"
        };

        /// <summary>
        /// SelfUpdate state RestartPending.
        /// </summary>
        public static IotCode BdbStateSelfUpdateRestartPending { get; set; } = new IotCode()
        {
            Name = "BdbStateSelfUpdateRestartPending",
            Code = "2009",
            Description = "Bdb state is in SelfUpdateRestartPending"
        };

        /// <summary>
        /// SelfUpdate state Stopping.
        /// </summary>
        public static IotCode BdbStateSelfUpdateStopping { get; set; } = new IotCode()
        {
            Name = "BdbStateSelfUpdateStopping",
            Code = "2010",
            Description = "Bdb state is in SelfUpdateStopping"
        };

        /// <summary>
        /// SelfUpdate state Stopped.
        /// </summary>
        public static IotCode BdbStateSelfUpdateStopped { get; set; } = new IotCode()
        {
            Name = "BdbStateSelfUpdateStopped",
            Code = "2011",
            Description = "Bdb state is in SelfUpdateStopped"
        };

        /// <summary>
        /// Last of the SelfUpdate states, Restarting.
        /// </summary>
        public static IotCode BdbStateSelfUpdateRestarting { get; set; } = new IotCode()
        {
            Name = "BdbStateSelfUpdateRestarting",
            Code = "2012",
            Description = "Bdb state is in SelfUpdateRestarting"
        };

        /// <summary>
        /// Bdb state ApplyPendingUpdates.
        /// </summary>
        public static IotCode BdbStateApplyPendingUpdates { get; set; } = new IotCode()
        {
            Name = "BdbStateApplyPendingUpdates",
            Code = "2013",
            Description = "Bdb state is in ApplyPendingUpdates"
        };


        /// <summary>
        /// Starts the stop and shutdown states, 2014 to 2017.
        /// </summary>
        public static IotCode BdbStateStopping { get; set; } = new IotCode()
        {
            Name = "BdbStateStopping",
            Code = "2014",
            Description = "Bdb state isin Stopping"
        };
        /// <summary>
        /// Bdb state ShuttingDown.
        /// </summary>
        public static IotCode BdbStateShuttingDown { get; set; } = new IotCode()
        {
            Name = "BdbStateShuttingDown",
            Code = "2015",
            Description = "Bdb state is in ShuttingDown"
        };

        /// <summary>
        /// Bdb state Stopped. Compare 2011, which is the SelfUpdate Stopped state.
        /// </summary>
        public static IotCode BdbStateStopped { get; set; } = new IotCode()
        {
            Name = "BdbStateStopped",
            Code = "2016",
            Description = "Bdb state is in Stopped"
        };

        /// <summary>
        /// Last of the stop and shutdown states, Shutdown.
        /// </summary>
        public static IotCode BdbStateShutdown { get; set; } = new IotCode()
        {
            Name = "BdbStateShutdown",
            Code = "2017",
            Description = "Bdb state is in Shutdown"
        };

        /// <summary>
        /// Name is "BdbPrecheckFailed" and drops the State word the property has. It reports a
        /// failed plugin precheck rather than a state.
        /// </summary>
        public static IotCode BdbStatePrecheckFailed { get; set; } = new IotCode()
        {
            Name = "BdbPrecheckFailed",
            Code = "2018",
            Description = "Bdb plugin Precheck Failed"
        };

        /// <summary>
        /// Last entry. Its Name says "LoadFailed" while the property says "NotLoaded".
        /// </summary>
        public static IotCode BdbStatePluginNotLoaded { get; set; } = new IotCode()
        {
            Name = "BdbStatePluginLoadFailed",
            Code = "2019",
            Description = "Failed to load Bdb Plugin"
        };
    }

    /// <summary>
    /// Plain data holder with three string members. It does not override equality, so two instances
    /// with equal values still compare unequal by reference. Members left out of an initializer
    /// stay null.
    /// </summary>
    public class IotCode
    {
        /// <summary>
        /// Not unique across entries and not always equal to the property name holding the entry.
        /// Lookups by Name can match two entries or none.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Numeric text compared as a string, so "0000" and "0" are different values. Every entry
        /// here uses exactly four digits.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Free text for people. Some entries build it from literals joined at compile time.
        /// </summary>
        public string Description { get; set; }
    }
}
