// Stand-in for the host's settings file (host.json): what the host knows about this device and install.
using System.Text.Json;

namespace Torritix.DordeTor.Client.AgentContracts
{
    /// <summary>Host settings read from a flat JSON file; seeds the central data store and the host's stand-ins.</summary>
    public class HostSettings
    {
        public string ServiceTag { get; set; }
        public string ConnectionString { get; set; }
        public string RegistrationId { get; set; }
        /// <summary>EProjectType name: Consumer or Commercial.</summary>
        public string ProjectType { get; set; }
        public string ClientVersion { get; set; }
        public string Build { get; set; }
        public string ProgramDataDir { get; set; }
        /// <summary>Last boot of the device; when absent, derived from this machine's uptime.</summary>
        public DateTime? LastBootUpTime { get; set; }
        /// <summary>EAppSetting name → value.</summary>
        public Dictionary<string, string> AppSettings { get; set; } = new();
        /// <summary>EPreference name → value.</summary>
        public Dictionary<string, string> Preferences { get; set; } = new();
        /// <summary>ESiteConfigSettings name → value.</summary>
        public Dictionary<string, string> SiteConfigSettings { get; set; } = new();
        /// <summary>EFeatureName name → enabled.</summary>
        public Dictionary<string, bool> FeatureStates { get; set; } = new();
        /// <summary>Access token the host's account hands out.</summary>
        public string AccessToken { get; set; }
        /// <summary>Gateway API key of the remote-action service.</summary>
        public string GatewayApiKey { get; set; }
        /// <summary>Port of the local remote-action service stand-in (see src/endPoints.json).</summary>
        public int RemoteActionServicePort { get; set; }
        /// <summary>Whether a saved site configuration is available.</summary>
        public bool SavedConfigurationAvailable { get; set; }
        /// <summary>EFeatureSettingKeys name → value.</summary>
        public Dictionary<string, string> FeatureSettings { get; set; } = new();

        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        public static HostSettings Load(string path)
        {
            return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), Options) ?? new HostSettings();
        }
    }
}
