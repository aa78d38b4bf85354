/*
 * Builds and caches the plugin's dependency-injection container and gives out its handlers by
 * name. The `ServiceProvider` getter fills one shared `ServiceCollection` and builds the provider
 * once, under a lock. It registers the application settings, a plugin resolver, the message
 * router, utilities, data access, IoT hub and processor types, and many `IBaseHandler`
 * implementations. The processor and state logger it picks depend on the project type reported by
 * the central data store. `Agent` must be set before the first access, because the build and the
 * `IAgent` registration both read it. `GetService` then picks one `IBaseHandler` by the runtime
 * class name that matches a message id.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot
{
    using Torritix.Client.Framework.Interfaces;
    using Torritix.DordeTor.Client.AgentContracts;
    using Torritix.DordeTor.Client.DiagsHelper;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;
    using Torritix.DordeTor.Client.MessageRouter.Handler;
    using Torritix.DordeTor.Client.Plugin.Iot.Api;
    using Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter;
    using Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan;
    using Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor;
    using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
    using Torritix.DordeTor.Client.Plugin.Iot.Hub;
    using Torritix.DordeTor.Client.Plugin.Iot.Processor;
    using Torritix.DordeTor.Client.Plugin.Iot.Utility;
    using Torritix.DordeTor.Client.RestFramework;
    using Torritix.DordeTor.Client.SecurityHelper;
    using Torritix.DordeTor.Client.ServiceRegistry;
    using Torritix.DordeTor.Client.SystemInformation.RDP;
    using Torritix.DordeTor.Client.Utilities;
    using Torritix.DordeTor.Client.Utilities.Contracts;
    using Torritix.DordeTor.Client.Utilities.Providers;
    using Torritix.DordeTor.Client.Utilities.StateLogger;
    using Torritix.DordeTor.Client.WebServiceInfrastructure;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Plugin specific IOC container class
    /// </summary>
    public static class IotServiceContainer
    {
        #region Private Fields

        /// <summary>
        /// Backing variable for holds the service provider
        /// </summary>
        private static IServiceProvider _serviceProvider; 

        /// <summary>
        /// Backing variable for holds the config object for endPoints.json
        /// </summary>
        private static IConfigurationRoot _configuration;

        /// <summary>
        /// Backing variable for holds the config object for applicationSettings.json
        /// </summary>
        private static IConfigurationRoot _applicationConfiguration;

        /// <summary>
        /// Backing field for IPluginResolver
        /// </summary>
        private static IPluginResolver _pluginResolver;

        #endregion

        #region Private Constants

        /// <summary>
        /// The object for logger
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(IotServiceContainer));

        /// <summary>
        /// Holds the object on which lock statements are taken
        /// </summary>
        private static readonly object _syncObject = new object();

        /// <summary>
        /// Holds the service collections
        /// </summary>
        private static ServiceCollection _serviceRegistryCollections = new ServiceCollection();

        #endregion

        #region Public Property

        /// <summary>
        /// Agent object
        /// </summary>
        public static IAgent Agent { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        ///  This property will hold the Configuration settings.
        /// </summary>
        public static IConfigurationRoot Configuration
        {
            // Loads `endPoints.json` on first read and returns the same root afterwards. This root
            // is not added to the container below, so callers reach it only through this property.
            get
            {
                if (_configuration == null)
                {
                    // `AddJsonFile` without the optional flag makes `Build` throw if the file
                    // cannot be found, so a missing file surfaces here on first read.
                    _configuration = new ConfigurationBuilder()
                        .AddJsonFile("endPoints.json")
                        .Build();
                }

                // After the first successful load the file is not read again, so edits to
                // `endPoints.json` are not picked up while this static field holds the root.
                return _configuration;
            }
        }

        /// <summary>
        /// This property will hold the Application Configuration settings.
        /// </summary>
        public static IConfigurationRoot ApplicationConfiguration
        {
            // Same lazy pattern as `Configuration`, but for `applicationSettings.json`. The
            // `ServiceProvider` getter registers this root in the container.
            get
            {
                if (_applicationConfiguration == null)
                {
                    _applicationConfiguration = new ConfigurationBuilder()
                        .AddJsonFile("applicationSettings.json")
                        .Build();
                }

                // Returns the cached root, so every caller and the container share one
                // configuration instance.
                return _applicationConfiguration;
            }
        }
        
        /// <summary>
        /// Provides the service provider object.
        /// </summary>
        public static IServiceProvider ServiceProvider
        {
            // Builds the container once and returns the cached provider on later reads. The
            // registration order matters for the `IBaseHandler` list, which `GetService` searches
            // from first to last.
            get
            {
                // The lock makes concurrent first callers wait, so only one of them fills the
                // shared collection and builds the provider.
                lock (_syncObject)
                {
                    if (_serviceProvider != null)
                    {
                        return _serviceProvider;
                    }

                    // Registers the existing `IConfigurationRoot` instance, so resolving it
                    // returns that same object, and reading the property here loads the file if
                    // needed.
                    _serviceRegistryCollections.AddSingleton(ApplicationConfiguration);

                    // Reuses a resolver already stored in the field and only creates a
                    // `PluginResolver` when none is present. The same resolver is used below to
                    // look up the central data store.
                    if (_pluginResolver == null)
                    {
                        _pluginResolver = new PluginResolver();
                    }

                    _serviceRegistryCollections.AddSingleton(_pluginResolver);

                    // Initialise the Message Router container.
                    MessageRouterContainer.InitializeMessageRouter(_serviceRegistryCollections, new List<EClientSource> { EClientSource.Plugin });

                    _serviceRegistryCollections.AddSingleton<ITimerUtility, TimerUtility>();
                    _serviceRegistryCollections.AddSingleton<IDllImports, DllImports>();
                    _serviceRegistryCollections.AddSingleton<IDependentPluginObject, DependentPluginObject>();
                    _serviceRegistryCollections.AddSingleton<IServiceWindowLauncher, ServiceWindowLauncher>();
                    _serviceRegistryCollections.AddSingleton<IDiagsHelper, DiagsHelper>();
                    _serviceRegistryCollections.AddSingleton<IDiagnosticDataTransformer, DiagnosticDataTransformer>();
                    _serviceRegistryCollections.AddSingleton<IIotDataAccess, IotDataAccess>();
                    _serviceRegistryCollections.AddSingleton<IIotUtility, IotUtility>();
                    _serviceRegistryCollections.AddSingleton<IIotResponseHandler, IotResponseHandler>();
                    _serviceRegistryCollections.AddSingleton<IIotHubBroker, IotHubBroker>();
                    _serviceRegistryCollections.AddSingleton<IIotManager, IotManager>();
                    _serviceRegistryCollections.AddSingleton<IIoTEventHandlers, IoTEventHandlers>();
                    _serviceRegistryCollections.AddSingleton<IIotFileUploadManager, IotFileUploadManager>();
                    _serviceRegistryCollections.AddSingleton<IRdpSessionUtility, RdpSessionUtility>();
                    // Each `IBaseHandler` registration adds one more entry rather than replacing
                    // the previous one. `GetServices` later returns all of them in this order.
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, WarrantyChangeApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, DataEraseApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, PassiveTdScanApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, RemoteActionApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, CustomAddOnApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, FeatureElevationApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, HardwareDiagsApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, DriverScanApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, DriverInstallApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, ReProvisioningApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, HWRemediationApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, BoostPerformanceApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, CleanFilesApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, TunePerformanceApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, OptimizeNetworkApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, SecurityApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, FixPupApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, RemediationApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, SystemRestoreApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, SystemRestoreHandlerApi>();
                    _serviceRegistryCollections.AddSingleton<IRegistryUtility, RegistryUtility>();
                    _serviceRegistryCollections.AddSingleton<IIotSoftwareDiagsInvokeProcessor, IotSoftwareDiagsInvokeProcessor>();
                    // The factory reads `Agent` when `IAgent` is first resolved, not now. A null
                    // `Agent` at that moment is cached as the singleton value.
                    _serviceRegistryCollections.AddSingleton(x => Agent);
                    _serviceRegistryCollections.AddSingleton<ITdPrerequisiteInfo, TdPrerequisiteInfo>();
                    // Lets the REST framework's extension add its own client registrations to the
                    // collection.
                    _serviceRegistryCollections.AddRestClient();
                    _serviceRegistryCollections.AddSingleton<IEApiKeyProvider, EApiKeyProvider>();
                    _serviceRegistryCollections.AddSingleton<IEncryptionDecryption, EncryptionDecryption>();
                    _serviceRegistryCollections.AddSingleton<ICertificateUtility, CertificateUtility>();
                    _serviceRegistryCollections.AddSingleton<ITdRestInterface, TdRestInterface>();
                    _serviceRegistryCollections.AddSingleton<ITdRebootHandler, TdRebootHandler>();
                    _serviceRegistryCollections.AddSingleton<IIotScanningData, IotScanningData>();
                    _serviceRegistryCollections.AddTransient<IServiceWindowLauncher, ServiceWindowLauncher>();
                    _serviceRegistryCollections.AddSingleton<IIotScanProgressHelper, IotScanProgressHelper>();
                    _serviceRegistryCollections.AddSingleton<IIotFileUploadManager, IotFileUploadManager>();
                    _serviceRegistryCollections.AddSingleton<IDeltaTrecker, DeltaTrecker> ();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, SiteConfigApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, RemediationApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, AssetChangeApi>();
                    _serviceRegistryCollections.AddSingleton<INetworkConnectionChecker, NetworkConnectionChecker>();
                    _serviceRegistryCollections.AddSingleton<IProcessUtility, ProcessUtility>();
                    _serviceRegistryCollections.AddSingleton<ISystemRestore, SystemRestore>();
                    _serviceRegistryCollections.AddSingleton<IRemoteActionCommandParser, RemoteActionCommandParser>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, CommercialDtcApi>();
                    _serviceRegistryCollections.AddSingleton<IBaseHandler, CommercialDtcCancelApi>();
                    _serviceRegistryCollections.AddSingleton<ICommercialDtcApiHelper, CommercialDtcApiHelper>();

                    // Load IoT Processor based on Project type
                    ICentralDataStore centralDataStore = _pluginResolver?.GetInternalPlugin(Agent, typeof(ICentralDataStore)) as ICentralDataStore;
                    // A null resolver, a null store or a Consumer result all lead to the consumer
                    // branch. For example, if `GetInternalPlugin` returns something that is not an
                    // `ICentralDataStore`, the `as` cast yields null, `??` supplies Consumer, and
                    // the consumer types are registered. Any other project type takes the
                    // commercial branch. The call blocks while the container lock is held.
                    if ((centralDataStore?.GetSubClientTypeAsync().GetAsyncResult() ?? EProjectType.Consumer) == EProjectType.Consumer)
                    {
                        // The processor and the state logger are always chosen as a pair, so both
                        // follow the same project type.
                        _serviceRegistryCollections.AddSingleton<IIotProcessor, IotConsumerProcessor>();
                        _serviceRegistryCollections.AddSingleton<ISystemStateLogger, ConsumerStateLogger>();
                    }
                    else
                    {
                        _serviceRegistryCollections.AddSingleton<IIotProcessor, IotCommercialProcessor>();
                        _serviceRegistryCollections.AddSingleton<ISystemStateLogger, CommercialStateLogger>();
                    }
                                      
                    // Registrations added to the collection after this call do not reach the built
                    // provider. Everything above has to be in place before this line runs.
                    _serviceProvider = _serviceRegistryCollections.BuildServiceProvider();
                

                    return _serviceProvider;
                }
            }
        }
        
        /// <summary>
        /// Method to get the start up type based on messageId
        /// </summary>
        /// <param name="messageId">messageId</param>
        /// <returns>Service object</returns>
        public static object GetService(string messageId)
        {
            // Stays null when lookup fails, so callers must check the result for null instead of
            // catching an exception.
            object service = null;
            try
            {
                // Creates every registered `IBaseHandler` singleton on the first call and compares
                // each runtime class name to `messageId` with ordinal, case-sensitive equality,
                // taking the first in registration order. For example, "DataEraseApi" returns the
                // `DataEraseApi` instance, while "dataeraseapi" matches nothing, so `First`
                // throws.
                service = ServiceProvider.GetServices(typeof(IBaseHandler)).First(x => x.GetType().Name == messageId);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. A failed container build, a handler whose
                // constructor throws and a message id with no match all end here the same way.
                Logger.Error("Error occurred while resolving Type: " + ex.Message);
            }

            // Returns the shared singleton handler instance, so repeated calls with the same id
            // give the same object.
            return service;
        }

        #endregion
    }
}
