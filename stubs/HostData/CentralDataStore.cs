// Stand-in for the host's central data store: in-memory settings, states and records, seeded from the host settings.
using Torritix.DordeTor.Client.Services;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface ICentralDataStore
    {
        Task<string> GetAppSettingsValueAsync(EAppSetting key);
        Task<bool> SaveAppSettingValueAsync(EAppSetting key, string value, bool encrypt = false, bool syncSave = true);
        Task<string> GetPreferenceValueAsync(EPreference key);
        Task<bool> SavePreferenceValueAsync(EPreference key, string value);
        Task<string> GetSiteConfigSettingValueAsync(ESiteConfigSettings key);
        Task<EProjectType> GetSubClientTypeAsync();
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<InstallDetails> GetInstallDetailsAsync();
        Task<RegisterResponse> GetRegistrationDetailsAsync();
        Task<bool> UpdateConnectionStringAsync(string connectionString);
        Task<bool> IsUIConnectedAsync();
        Task<List<StateInfo>> GetCurrentAppStateAsync();
        Task<bool> SaveCurrentAppStateAsync(StateInfo state);
        Task<bool> RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource owner);
        Task<bool> RemoveCurrentStateOnAppCloseAsync(bool isUi, EScanSource owner);
        Task<Tuple<bool, DateTime>> GetSystemRebootInfoAsync();
        Task<List<DriverScanDetails>> GetAllScanDriverDetailsAsync();
        Task<List<DriverScanDetails>> GetAllLastScanDriverDetailsAsync();
        Task<List<DriverScanDetails>> GetLastScanDriverDetailsByScanTypeAsync(EScanSource scanType);
        Task<List<string>> GetDriverDetailsForInstalledDriversAsync();
        Task<List<DriverInstallDetails>> GetDriverInstallDetailsAsync();
        Task<bool> UpdateDriverRestorePointAsync(long sequence);
        Task<CustomCatalogDetails> GetCustomCatalogDetailsAsync();
        Task<bool> UpdateCustomCatalogDetailsAsync(CustomCatalogDetails details);
        Task<List<AlertDetails>> GetAlertDetailsAsync();
        Task<List<AlertDetails>> GetAlertsOfLastUpdatedBatchWithRecommendationAsync();
        Task<List<CaseDetails>> GetCaseDetailsAsync();
        Task<AntiVirus> GetAntiVirusLatestScanResultAsync();
        Task<List<PupGroup>> GetAntiVirusPupDetailsAsync(bool latestScan);
        Task<List<AntiVirusDetails>> GetAntiVirusFixDetailsAsync(long scanId);
    }

    /// <summary>In-memory central data store. The public members let a test or the example host read and fill it.</summary>
    public class CentralDataStore : ICentralDataStore
    {
        private readonly IAgent _agent;
        private readonly object _sync = new();

        public CentralDataStore(HostSettings settings, IAgent agent)
        {
            _agent = agent;
            settings ??= new HostSettings();
            AppSettings = new(settings.AppSettings ?? new(), StringComparer.OrdinalIgnoreCase);
            Preferences = new(settings.Preferences ?? new(), StringComparer.OrdinalIgnoreCase);
            SiteConfigSettings = new(settings.SiteConfigSettings ?? new(), StringComparer.OrdinalIgnoreCase);
            ProjectType = settings.ProjectType;
            Device = new DeviceDetails
            {
                ServiceTag = settings.ServiceTag,
                LastBootUpTime = settings.LastBootUpTime ?? DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64)
            };
            Install = new InstallDetails { Version = settings.ClientVersion, Build = settings.Build, ProgramDataDir = settings.ProgramDataDir };
            Registration = new RegisterResponse { RegistrationId = settings.RegistrationId, ConnectionString = settings.ConnectionString };
        }

        public Dictionary<string, string> AppSettings { get; }
        public Dictionary<string, string> Preferences { get; }
        public Dictionary<string, string> SiteConfigSettings { get; }
        public string ProjectType { get; set; }
        public DeviceDetails Device { get; set; }
        public InstallDetails Install { get; set; }
        public RegisterResponse Registration { get; set; }
        public bool UIConnected { get; set; }
        public DateTime LastDriverOperationTime { get; set; } = DateTime.MinValue;
        public List<StateInfo> AppStates { get; } = new();
        public List<DriverScanDetails> ScanDrivers { get; } = new();
        public Dictionary<EScanSource, List<DriverScanDetails>> LastScanDrivers { get; } = new();
        public List<string> InstalledDriverIds { get; } = new();
        public List<DriverInstallDetails> DriverInstalls { get; } = new();
        public List<long> RestorePointUpdates { get; } = new();
        public CustomCatalogDetails CustomCatalog { get; set; }
        public List<AlertDetails> Alerts { get; } = new();
        /// <summary>The last alert batch with recommendations; null answers null (no batch).</summary>
        public List<AlertDetails> LastRecommendationBatch { get; set; } = new();
        public List<CaseDetails> Cases { get; } = new();
        public AntiVirus AntiVirusLatestScan { get; set; } = new();
        public List<PupGroup> PupGroups { get; } = new();
        public Dictionary<long, List<AntiVirusDetails>> AntiVirusFixes { get; } = new();

        private Task<T> Locked<T>(Func<T> read)
        {
            lock (_sync)
            {
                return Task.FromResult(read());
            }
        }

        private static string Get(Dictionary<string, string> map, object key) => map.TryGetValue(key.ToString(), out var v) ? v : null;

        public Task<string> GetAppSettingsValueAsync(EAppSetting key) => Locked(() => Get(AppSettings, key));
        public Task<bool> SaveAppSettingValueAsync(EAppSetting key, string value, bool encrypt = false, bool syncSave = true) => Locked(() => { AppSettings[key.ToString()] = value; return true; });
        public Task<string> GetPreferenceValueAsync(EPreference key) => Locked(() => Get(Preferences, key));
        public Task<bool> SavePreferenceValueAsync(EPreference key, string value) => Locked(() => { Preferences[key.ToString()] = value; return true; });
        public Task<string> GetSiteConfigSettingValueAsync(ESiteConfigSettings key) => Locked(() => Get(SiteConfigSettings, key));
        public Task<EProjectType> GetSubClientTypeAsync() => Task.FromResult(Enum.TryParse(ProjectType, true, out EProjectType type) ? type : default);
        public Task<DeviceDetails> GetDeviceDetailsAsync() => Locked(() => Device);
        public Task<InstallDetails> GetInstallDetailsAsync() => Locked(() => Install);
        public Task<RegisterResponse> GetRegistrationDetailsAsync() => Locked(() => Registration);

        /// <summary>Stores the hub connection string and raises the agent event ECentralDataStoreEvents.ConnectionString.</summary>
        public Task<bool> UpdateConnectionStringAsync(string connectionString)
        {
            lock (_sync)
            {
                Registration.ConnectionString = connectionString;
            }
            _agent?.RaiseEvent(ECentralDataStoreEvents.ConnectionString.ToString(), this, new EventManagerArgs(null));
            return Task.FromResult(true);
        }

        public Task<bool> IsUIConnectedAsync() => Locked(() => UIConnected);
        public Task<List<StateInfo>> GetCurrentAppStateAsync() => Locked(() => AppStates.ToList());
        public Task<bool> SaveCurrentAppStateAsync(StateInfo state) => Locked(() => { AppStates.Add(state); return true; });
        public Task<bool> RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource owner) => Locked(() => AppStates.RemoveAll(s => s.OperationType == operationType && s.CurrentOwner == owner) > 0);
        public Task<bool> RemoveCurrentStateOnAppCloseAsync(bool isUi, EScanSource owner) => Locked(() => AppStates.RemoveAll(s => s.CurrentOwner == owner) > 0);

        /// <summary>Item1: app setting IsSystemRestartRequired is true; Item2: <see cref="LastDriverOperationTime"/>.</summary>
        public Task<Tuple<bool, DateTime>> GetSystemRebootInfoAsync() => Locked(() => Tuple.Create(bool.TryParse(Get(AppSettings, EAppSetting.IsSystemRestartRequired), out var r) && r, LastDriverOperationTime));

        public Task<List<DriverScanDetails>> GetAllScanDriverDetailsAsync() => Locked(() => ScanDrivers.ToList());
        public Task<List<DriverScanDetails>> GetAllLastScanDriverDetailsAsync() => Locked(() => LastScanDrivers.Values.SelectMany(d => d).ToList());
        public Task<List<DriverScanDetails>> GetLastScanDriverDetailsByScanTypeAsync(EScanSource scanType) => Locked(() => LastScanDrivers.TryGetValue(scanType, out var d) ? d.ToList() : new List<DriverScanDetails>());
        public Task<List<string>> GetDriverDetailsForInstalledDriversAsync() => Locked(() => InstalledDriverIds.ToList());
        public Task<List<DriverInstallDetails>> GetDriverInstallDetailsAsync() => Locked(() => DriverInstalls.ToList());
        public Task<bool> UpdateDriverRestorePointAsync(long sequence) => Locked(() => { RestorePointUpdates.Add(sequence); return true; });
        public Task<CustomCatalogDetails> GetCustomCatalogDetailsAsync() => Locked(() => CustomCatalog);
        public Task<bool> UpdateCustomCatalogDetailsAsync(CustomCatalogDetails details) => Locked(() => { CustomCatalog = details; return true; });
        public Task<List<AlertDetails>> GetAlertDetailsAsync() => Locked(() => Alerts.ToList());
        public Task<List<AlertDetails>> GetAlertsOfLastUpdatedBatchWithRecommendationAsync() => Locked(() => LastRecommendationBatch?.ToList());
        public Task<List<CaseDetails>> GetCaseDetailsAsync() => Locked(() => Cases.ToList());
        public Task<AntiVirus> GetAntiVirusLatestScanResultAsync() => Locked(() => AntiVirusLatestScan);
        public Task<List<PupGroup>> GetAntiVirusPupDetailsAsync(bool latestScan) => Locked(() => PupGroups.ToList());
        public Task<List<AntiVirusDetails>> GetAntiVirusFixDetailsAsync(long scanId) => Locked(() => AntiVirusFixes.TryGetValue(scanId, out var f) ? f.ToList() : new List<AntiVirusDetails>());
    }
}
