using System.Collections.Generic;

namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the CustomAddon Actions
    /// </summary>
    public class CustomAddOn
    {
        /// <summary>
        /// Expiry date
        /// </summary>
        public long ExpiryDt { get; set; }
        /// <summary>
        /// Id
        /// </summary>
        public List<string> Id { get; set; }
    }
}
