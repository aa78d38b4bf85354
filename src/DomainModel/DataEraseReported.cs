using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{ 
    /// <summary> 
    /// Represents the reported value for DataErase reported 
    /// </summary> 
    public class DataEraseReported
    { 
        /// <summary>
        /// Remote command trigger source. 
        /// </summary> 
        [JsonPropertyName("src")]         
        public long Source { get; set; }       
        /// <summary>
        /// Acknowledgement Date time
        /// </summary>   
        [JsonPropertyName("ackDt")]
        public long AckDt { get; set; }
    }
}
