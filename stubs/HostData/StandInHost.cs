// Stand-in for the host agent's start-up: builds the agent and the host's plug-ins from host.json and starts the local remote-action service.
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.RestFramework;
using Torritix.DordeTor.Client.Utilities.Providers;
using Torritix.Stubs.Azure;

namespace Torritix.Stubs
{
    /// <summary>The host's side of the plug-in: the agent with its plug-ins, each reachable for a test or the example.</summary>
    public sealed class StandInHost
    {
        public Agent Agent { get; } = new Agent();
        public HostSettings Settings { get; }
        public CentralDataStore DataStore { get; }
        public Scheduler Scheduler { get; }
        public DriverManagerStandIn DriverManager { get; } = new();
        public HardwareDiagnosticsStandIn HardwareDiagnostics { get; } = new();
        public SreDiagnosticsStandIn SreDiagnostics { get; } = new();
        public NotificationManagerStandIn NotificationManager { get; } = new();
        public PolicyManagerStandIn PolicyManager { get; } = new();
        public WarrantyStandIn Warranty { get; } = new();
        public RegistrationManagerStandIn RegistrationManager { get; } = new();
        public SiteConfigurationManagerStandIn SiteConfigurationManager { get; } = new();
        public MyAccountStandIn MyAccount { get; } = new();
        public AlertManagementStandIn AlertManagement { get; } = new();
        public DataSanitizationStandIn DataSanitization { get; } = new();
        public RemediationManagerStandIn RemediationManager { get; } = new();
        public UIPluginStandIn UIPlugin { get; } = new();
        public FileUploadStandIn FileUpload { get; } = new();
        public RemoteActionServer RemoteActionServer { get; } = new();

        public StandInHost(string settingsPath)
        {
            Settings = HostSettings.Load(settingsPath);
            DataStore = new CentralDataStore(Settings, Agent);
            Scheduler = new Scheduler(Agent);
            foreach (var feature in Settings.FeatureStates)
                PolicyManager.FeatureStates[feature.Key] = feature.Value;
            MyAccount.AccessToken = Settings.AccessToken;
            SiteConfigurationManager.SavedConfigurationAvailable = Settings.SavedConfigurationAvailable;
            EApiKeyProvider.GatewayApiKey = Settings.GatewayApiKey;
            Agent.AddPlugin(typeof(ICentralDataStore), DataStore);
            Agent.AddPlugin(typeof(IScheduler), Scheduler);
            Agent.AddPlugin(typeof(IDriverManager), DriverManager);
            Agent.AddPlugin(typeof(IHardwareDiagnostics), HardwareDiagnostics);
            Agent.AddPlugin(typeof(ISreDiagnostics), SreDiagnostics);
            Agent.AddPlugin(typeof(INotificationManager), NotificationManager);
            Agent.AddPlugin(typeof(IPolicyManager), PolicyManager);
            Agent.AddPlugin(typeof(IWarranty), Warranty);
            Agent.AddPlugin(typeof(IRegistrationManager), RegistrationManager);
            Agent.AddPlugin(typeof(ISiteConfigurationManager), SiteConfigurationManager);
            Agent.AddPlugin(typeof(IMyAccount), MyAccount);
            Agent.AddPlugin(typeof(IAlertManagement), AlertManagement);
            Agent.AddPlugin(typeof(IDataSanitization), DataSanitization);
            Agent.AddPlugin(typeof(IDordeTorRemediationManager), RemediationManager);
            Agent.AddPlugin(typeof(IUIPlugin), UIPlugin);
            Agent.AddPlugin(typeof(IFileUpload), FileUpload);
            if (Settings.RemoteActionServicePort > 0)
                RemoteActionServer.Start(Settings.RemoteActionServicePort);
        }

        /// <summary>The device of the connection string on its in-process hub.</summary>
        public HubDevice Device
        {
            get
            {
                var parts = (Settings.ConnectionString ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                return IotHub.Get(parts.GetValueOrDefault("HostName", string.Empty)).GetDevice(parts.GetValueOrDefault("DeviceId", Settings.ServiceTag));
            }
        }
    }
}
