using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    /// <summary>
    /// Gives access to the other agent services the IoT plug-in depends on. All members are
    /// read-only except ScanningData, which can be replaced so that flows can swap the shared scan
    /// state.
    /// </summary>
    public interface IDependentPluginObject
    {
        /// <summary>
        /// Gets central data store information
        /// </summary>
        ICentralDataStore CentralDataStore { get; }

        /// <summary>
        /// Gets scheduler information
        /// </summary>
        IScheduler Schedular { get; }

        /// <summary>
        /// Gets warranty information
        /// </summary>
        IWarranty Warranty { get; }

        /// <summary>
        /// Gets notification manager object
        /// </summary>
        INotificationManager NotificationManager { get; }

        /// <summary>
        /// Get MyAccount information
        /// </summary>
        IMyAccount MyAccount { get; }

        /// <summary>
        /// Gets diagnostics information
        /// </summary>
        IHardwareDiagnostics HardwareDiagnostics { get; }

        /// <summary>
        /// Gets driver manager information
        /// </summary>
        IDriverManager DriverManager { get; }

        /// <summary>
        /// Gets sre diagnostics information
        /// </summary>
        ISreDiagnostics SreDiagnostics { get; }

        /// <summary>
        /// Gets registration manager information
        /// </summary>
        IRegistrationManager RegistrationManager { get; }

        /// <summary>
        /// Gets Site Configuration Manager information
        /// </summary>
        ISiteConfigurationManager SiteConfigurationManager { get; }

        /// <summary>
        /// Gets policy manager information
        /// </summary>
        IPolicyManager PolicyManager { get; }

        /// <summary>
        /// Gets alert management information
        /// </summary>
        IAlertManagement AlertManager { get; }

        /// <summary>
        /// Get passive scanning data information
        /// </summary>
        IIotScanningData ScanningData { get; set; }

        /// <summary>
        /// Get data sanitization
        /// </summary>
        IDataSanitization DataSanitization { get; }

        /// <summary>
        /// Get Instance of IDordeTorRemediationManager
        /// </summary>
        IDordeTorRemediationManager DordeTorRemediationManager { get; }

        /// <summary>
        /// Gets IUIPlugin object
        /// </summary>
        IUIPlugin UIPlugin { get; }
        
        /// <summary>
        /// Gets FileUpload object
        /// </summary>
        IFileUpload FileUpload { get; }
    }
}
