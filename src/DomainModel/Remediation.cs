using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Remediation request; "src" and "time" map to Source and Time, while msgId keeps its own
    /// name.
    /// </summary>
    public class Remediation
    {
        /// <summary>
        /// Remote command trigger source.
        /// </summary>
        [JsonPropertyName("src")]
        public Torritix.DordeTor.Client.DomainModel.RemoteActionTriggerdSource Source { get; set; }
        /// <summary>
        /// Expiry date time.
        /// </summary>
        [JsonPropertyName("time")]
        public long Time { get; set; }
        /// <summary>
        /// Message id
        /// </summary>
        public string msgId { get; set; }
    }
}
