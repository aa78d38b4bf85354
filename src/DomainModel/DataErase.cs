/*
 * Holds a data erase request, read from the JSON properties src and time as two long values.
 */
using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents DataErase
    /// </summary>
    public class DataErase
    {
        [JsonPropertyName("src")]
        public long Source { get; set; }

        [JsonPropertyName("time")]
        public long Time { get; set; }

    }
}
