using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the reported value for remote action reported
    /// </summary>
    public class RemediationReported
    {
        /// <summary>
        /// Remote command trigger source.
        /// </summary>
        [JsonPropertyName("src")]
        public long src { get; set; }
        /// <summary>
        /// Acknowledgement Date time
        /// </summary>
        [JsonPropertyName("ackDt")]
        public long ackDt { get; set; }
    }
}
