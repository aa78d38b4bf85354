namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Specifies the enum used for driver catalog process
    /// </summary>
    public enum DrvCatStage
    {
        /// <summary>
        /// The first stage of a driver catalog run, set before any scan starts.
        /// </summary>
        Initialized,
        /// <summary>
        /// The same starting stage, before the catalog scan is requested.
        /// </summary>
        Undefined = Initialized,
        /// <summary>
        /// The catalog scan stage. It comes before install because install acts on the drivers this
        /// scan found.
        /// </summary>
        DriverScan,
        /// <summary>
        /// The final stage, in which the drivers from the catalog scan are installed.
        /// </summary>
        DriverInstall
    }

    /// <summary>
    /// Enums used for IOT Command validation.
    /// </summary>
    public enum EIoTCommand
    {
        /// <summary>
        /// Specifies that command is remote action
        /// </summary>
        RemoteAction,

        /// <summary>
        /// Specifies that command is custom Command
        /// </summary>
        customAddOn,

        /// <summary>
        /// Specifies that command is Feature Elevation command
        /// </summary>
        featureElevation,

        /// <summary>
        /// Specifies that the command is for the re provisioning of the desired properties on device twin
        /// </summary>
        ReProvisioning,

        /// <summary>
        /// Specifies that the command is to fetch latest warranty details
        /// </summary>
        warrantyChange,

        /// <summary>
        /// Speifies that command is for driver catalog
        /// </summary>
        drvCat,

        /// <summary>
        /// Speifies that command is for SiteConfig JSON file
        /// </summary>
        SiteConfig,

        /// <summary>
        /// Speifies that command is for data erase
        /// </summary>
        DataErase,

        /// <summary>
        /// Specifies that command is remediation
        /// </summary>
        remediation,

        /// <summary>
        /// Specifies that command is system restore
        /// </summary>
        [ClientNode("sysRestore")]
        SystemRestore,

        /// <summary>
        /// Specifies that command is asset change
        /// </summary>
        [ClientNode("assetChange")]
        assetChange,

        /// <summary>
        /// Specifies that command is Remote action V2
        /// </summary>
        [ClientNode("RemoteActionV2")]
        CommercialDtc,

        /// <summary>
        /// Specifies that command is a passive TD scan
        /// </summary>
        PassiveTdScan
    }

    /// <summary>
    /// The IIotPlugin calls whose failure is reported back by SendErrorMessageOnException.
    /// </summary>
    public enum IotExceptions
    {
        PageNameOnNotificationClick,
        IotCmdNameOnTncSelection,
        IOTscanReadiness,
        IOTHWRemediationStatus,
        CancelingSoftwareScan,
        ErrorResponseUnavailablePupAsync,
        ErrorinRunPassiveRunNowButtonClickAsync
    }

    
    /// <summary>
    /// Specifies the mode in which HW or SW tasks will be executed
    /// </summary>
    public enum EPassiveScanRemoteCommand
    {
        /// <summary>
        /// Specifies that command is Initiate.
        /// </summary>
        Inititate,

        /// <summary>
        /// Specifies that command is Execute.
        /// </summary>
        Execute,

        /// <summary>
        /// Specifies that command is RunLater.
        /// </summary>
        RunLater,

        /// <summary>
        /// Specifies that command is security scan
        /// </summary>
        ExecuteSecurityScan,

        /// <summary>
        /// Specifies that command is to remove pups
        /// </summary>
        ExecuteFixPup,

        /// <summary>
        /// Specifies that command is to send telemetry after pups are removed
        /// </summary>
        SendFixPupTelemetry,
    }

    /// <summary>
    /// Specifies the enum used for fix pup process
    /// </summary>
    public enum FixPupStage
    {
        /// <summary>
        /// No fix-pup flow is active. This is the default value of the enum, so any field that is
        /// never set reads as this stage.
        /// </summary>
        None,

        /// <summary>
        /// A security scan must finish first, because pups can only be fixed against the results of
        /// that scan session.
        /// </summary>
        SecurityScan,

        /// <summary>
        /// The fix stage that removes pups found by the preceding security scan.
        /// </summary>
        FixPup
    }
   

    /// <summary>
    /// System restore command info
    /// </summary>
    public enum SystemRestoreCommandInfo
    {
        /// <summary>
        /// The command to begin the restore flow. Members have no explicit values, so their numbers
        /// follow declaration order starting at 0. Inserting or reordering members changes the
        /// numbers of all later ones wherever they are stored as integers.
        /// </summary>
        InitiateSystemRestore,
        /// <summary>
        /// The user or policy refused the restore.
        /// </summary>
        DisallowSystemRestore,
        /// <summary>
        /// The restore is postponed to a later time.
        /// </summary>
        DeferSystemRestore,
        /// <summary>
        /// Perform the restore itself.
        /// </summary>
        ExecuteSystemRestore,
        /// <summary>
        /// Abort the restore flow.
        /// </summary>
        CancelSystemRestore,
        /// <summary>
        /// The restore needs a reboot, and the reboot happens immediately.
        /// </summary>
        RestartNowSystemRestore,
        /// <summary>
        /// The restore needs a reboot, and the reboot is deferred.
        /// </summary>
        RestartLaterSystemRestore
    }
}
