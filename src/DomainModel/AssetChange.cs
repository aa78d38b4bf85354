using System.Linq;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the Asset Change received from IOT Hubs
    /// </summary>
    public class AssetChange
    {
        /// <summary>
        /// Request date time.
        /// </summary>
        public long regDt { get; set; }

        /// <summary>
        /// Expiry date time.
        /// </summary>
        public int Dt { get; set; }
    }
}
