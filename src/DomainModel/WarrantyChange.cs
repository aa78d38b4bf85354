using System.Linq;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the asset warranty change message received from the azure IoT Hubs
    /// </summary>
    public class WarrantyChange
    {
        /// <summary>
        /// Asset warranty expiry date
        /// </summary>
        public long aposDt { get; set; }
        /// <summary>
        /// Expiry date time of the message
        /// </summary>
        public int Dt { get; set; }
    }
}
