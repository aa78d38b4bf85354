// Stand-in for the host's policy manager plug-in: records calls, answers feature states and settings from settable dictionaries (by enum name).
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IPolicyManager
    {
        Task<dynamic> GetFeatureSettingsAsync(EFeatureSettingKeys key, ELaunchContext launchContext, object parameter = null);
        Task<bool> GetFeatureStateAsync(EFeatureName featureName);
        Task<string> GetHwDiagnosticScriptsAsync(string scanType);
        Task<bool> UpdateConfigurationFilesAsync();
    }

    public class PolicyManagerStandIn : StandInBase, IPolicyManager
    {
        /// <summary>Feature settings by EFeatureSettingKeys name; a missing key answers null.</summary>
        public Dictionary<string, object> FeatureSettings { get; } = new()
        {
            ["MaxHoursQueryOnDemand"] = 24d,
            ["SprinklrChannels"] = new Dictionary<int, string>()
        };
        /// <summary>Feature states by EFeatureName name; a missing feature is disabled.</summary>
        public Dictionary<string, bool> FeatureStates { get; } = new();
        /// <summary>Hardware diagnostic script file by scan type ("FullScan", "DefaultScan").</summary>
        public Dictionary<string, string> HwDiagnosticScripts { get; } = new();
        public bool ConfigurationFilesUpdated { get; set; } = true;

        public Task<dynamic> GetFeatureSettingsAsync(EFeatureSettingKeys key, ELaunchContext launchContext, object parameter = null)
        {
            Record(nameof(GetFeatureSettingsAsync), key, launchContext, parameter);
            return Task.FromResult<dynamic>(FeatureSettings.GetValueOrDefault(key.ToString()));
        }

        public Task<bool> GetFeatureStateAsync(EFeatureName featureName)
        {
            Record(nameof(GetFeatureStateAsync), featureName);
            return Task.FromResult(FeatureStates.GetValueOrDefault(featureName.ToString()));
        }

        public Task<string> GetHwDiagnosticScriptsAsync(string scanType)
        {
            Record(nameof(GetHwDiagnosticScriptsAsync), scanType);
            return Task.FromResult(HwDiagnosticScripts.GetValueOrDefault(scanType));
        }

        public Task<bool> UpdateConfigurationFilesAsync()
        {
            Record(nameof(UpdateConfigurationFilesAsync));
            return Task.FromResult(ConfigurationFilesUpdated);
        }
    }
}
