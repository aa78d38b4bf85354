/*
 * Gives plugin code one place to reach the other agent services it depends on. Most properties ask
 * the plugin resolver for an internal plugin by contract type on every read, passing the stored
 * agent, and cast the result with "as". Nothing is cached, and an object of the wrong type comes
 * back as null. Hardware diagnostics, SRE diagnostics and data sanitization come from external
 * plugins chosen by service type, and data sanitization is polled until it reports enabled.
 * Scanning data differs: it is taken once from the IoT service container, cached, and can be
 * replaced through its setter, all under a static lock.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using static Torritix.DordeTor.Client.AgentContracts.Enums;

namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    public class DependentPluginObject : IDependentPluginObject
    {
        /// <summary>
        /// Provides a pluginResolver
        /// </summary>
        private readonly IPluginResolver _pluginResolver = null;

        /// <summary>
        /// Provides a agent
        /// </summary>
        private readonly IAgent _iotAgent = null;

        /// <summary>
        /// Reference to DataAccess object
        /// </summary>
        private IIotScanningData _scanningData;

        /// <summary>
        /// Reference to Logger
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DependentPluginObject));

        /// <summary>
        /// Initializes a new instance of the <see cref="DependentPluginObject"/> class.
        /// </summary>
        /// <param name="iotAgent"></param>
        /// <param name="pluginResolver"></param>
        public DependentPluginObject(IAgent iotAgent, IPluginResolver pluginResolver)
        {
            // Both values are stored without a null check and passed to every resolver lookup, so
            // a null here only fails later, when a property is read.
            _iotAgent = iotAgent;
            _pluginResolver = pluginResolver;
        }
        /// <summary>
        /// Gets the ICentralDataStore interface
        /// </summary>
        public AgentContracts.ICentralDataStore CentralDataStore
        {
            get
            {
                // The plugin is resolved again on each read, so callers that hold the returned
                // reference keep whatever instance was current at that moment.
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.ICentralDataStore)) as AgentContracts.ICentralDataStore;
            }
        }

        /// <summary>
        /// Gets the IScheduler interface
        /// </summary>
        public AgentContracts.IScheduler Schedular
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IScheduler)) as AgentContracts.IScheduler;
            }
        }

        /// <summary>
        /// Gets the IWarranty interface
        /// </summary>
        public AgentContracts.IWarranty Warranty
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IWarranty)) as AgentContracts.IWarranty;
            }
        }

        /// <summary>
        /// Gets the INotificationManager interface
        /// </summary>
        public AgentContracts.INotificationManager NotificationManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.INotificationManager)) as AgentContracts.INotificationManager;
            }
        }

        /// <summary>
        /// Gets the IHardwareDiagnostics interface
        /// </summary>
        public AgentContracts.IHardwareDiagnostics HardwareDiagnostics
        {
            get
            {
                // Unlike the internal lookups above, this asks for an external plugin and passes
                // the HPAS service type along with the contract type.
                return _pluginResolver.GetExternalPlugin(_iotAgent, typeof(AgentContracts.IHardwareDiagnostics), Torritix.DordeTor.Client.DomainModel.EServiceType.HPAS) as AgentContracts.IHardwareDiagnostics;
            }
        }

        /// <summary>
        /// Gets the IFileUpload interface
        /// </summary>
        public AgentContracts.IFileUpload FileUpload
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IFileUpload)) as AgentContracts.IFileUpload;
            }
        }

        /// <summary>
        /// Gets the IDriverManager interface
        /// </summary>
        public AgentContracts.IDriverManager DriverManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IDriverManager)) as AgentContracts.IDriverManager;
            }
        }

        public AgentContracts.ISreDiagnostics SreDiagnostics
        {
            get
            {
                // This takes the same static lock as ScanningData. An SRE lookup therefore waits
                // on, and blocks, scanning-data access in every instance of this class.
                lock (_syncObj)
                {
                    // This uses the same external lookup and HPAS service type as
                    // HardwareDiagnostics, but only this one runs under the lock.
                    return _pluginResolver.GetExternalPlugin(_iotAgent, typeof(AgentContracts.ISreDiagnostics), Torritix.DordeTor.Client.DomainModel.EServiceType.HPAS) as AgentContracts.ISreDiagnostics;
                }
            }
        }

        /// <summary>
        /// Gets the IRegistrationManager interface
        /// </summary>
        public AgentContracts.IRegistrationManager RegistrationManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IRegistrationManager)) as AgentContracts.IRegistrationManager;
            }
        }

        /// <summary>
        /// Gets the IPolicyManager interface
        /// </summary>
        public AgentContracts.IPolicyManager PolicyManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IPolicyManager)) as AgentContracts.IPolicyManager;
            }
        }

        /// <summary>
        /// Gets the ISiteConfigurationManager interface
        /// </summary>
        public AgentContracts.ISiteConfigurationManager SiteConfigurationManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.ISiteConfigurationManager)) as AgentContracts.ISiteConfigurationManager;
            }
        }

        /// <summary>
        /// Gets the IMyAccount interface
        /// </summary>
        public AgentContracts.IMyAccount MyAccount
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IMyAccount)) as AgentContracts.IMyAccount;
            }
        }
        /// <summary>
        /// Gets the IAlertManagement interface
        /// </summary>
        public AgentContracts.IAlertManagement AlertManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IAlertManagement)) as AgentContracts.IAlertManagement;
            }
        }

        /// <summary>
        /// Gets the ScanningData interface
        /// </summary>
        public IIotScanningData ScanningData
        {
            get
            {
                lock (_syncObj)
                {
                    // The service is fetched lazily, on first use. If the container yields null or
                    // a non-matching type, the field stays null and the next read tries again.
                    if (_scanningData is null)
                    {
                        // The service comes from the static container's provider, not from the
                        // plugin resolver used by the other properties.
                        _scanningData = IotServiceContainer.ServiceProvider.GetService(typeof(IIotScanningData)) as IIotScanningData;
                    }
                    return _scanningData;
                }
            }
            // This lets callers inject or clear the instance. Setting null makes the next get
            // resolve it from the container again.
            set
            {
                lock (_syncObj)
                {
                    _scanningData = value;
                }
            }
        }

        /// <summary>
        /// The field is static, so one lock object is shared by every instance of this class. It is
        /// still initialised before any instance member runs.
        /// </summary>
        private static readonly object _syncObj = new object();

        /// <summary>
        /// Gets the DataSanitization interface
        /// </summary>
        public AgentContracts.IDataSanitization DataSanitization
        {
            get
            {
                // GetAsyncResult makes the caller wait for the whole retry sequence, so reading
                // this property can block for many retry intervals.
                IAgentPlugin dataSanitization = RetryPolicyManager
                    .ExecuteAsync(() =>
                        {
                            // The plugin is resolved as IAgentPlugin rather than
                            // IDataSanitization, so that its enabled flag can be read before it is
                            // handed out.
                            return _pluginResolver.GetExternalPlugin(_iotAgent, typeof(AgentContracts.IDataSanitization), Torritix.DordeTor.Client.DomainModel.EServiceType.DataSanitization) as IAgentPlugin;
                        }, opts =>
                            {
                                // The predicate returns true, meaning retry, while the plugin is
                                // missing or disabled. The options also set an interval of 5000
                                // and 12 attempts.
                                opts.RetryWhen((IAgentPlugin plugin, int retryCount) =>
                                {
                                    // The null test runs first because && short-circuits, so
                                    // GetAgentPluginInfo is never called on a missing plugin.
                                    bool isAgentAvailable = plugin is not null && plugin.GetAgentPluginInfo().PluginEnabled;
                                    Logger.Debug($"Is DataSanitization Plugin Running : {isAgentAvailable}");
                                    return !isAgentAvailable;
                                }).SetRetryInterval(5000).RetryAttempts(12);
                            }).GetAsyncResult();

                // The same condition is checked again. A value that comes out of the retry loop
                // still null or disabled is turned into null, with an error logged, instead of
                // being returned.
                if (dataSanitization != null && dataSanitization.GetAgentPluginInfo().PluginEnabled)
                {
                    // The "as" cast gives null if the enabled plugin does not implement
                    // IDataSanitization. That case is not logged.
                    return dataSanitization as AgentContracts.IDataSanitization;
                }
                else
                {
                    Logger.Error("Failed to DataSanitization Plugin.");
                    return null;
                }
            }
        }


        /// <summary>
        /// Gets the IDordeTorRemediationManager interface
        /// </summary>
        public AgentContracts.IDordeTorRemediationManager DordeTorRemediationManager
        {
            get
            {
                // This is a plain internal lookup, resolved anew on each read like the other
                // contract properties.
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IDordeTorRemediationManager)) as AgentContracts.IDordeTorRemediationManager;
            }
        }

        /// <summary>
        /// Gets the IUIPlugin interface
        /// </summary>
        public AgentContracts.IUIPlugin UIPlugin
        {
            get
            {
                // The UI plugin is resolved per read, the same way, and is null if the resolved
                // object is not an IUIPlugin.
                return _pluginResolver.GetInternalPlugin(_iotAgent, typeof(AgentContracts.IUIPlugin)) as AgentContracts.IUIPlugin;
            }
        }
    }
}
