using Torritix.DordeTor.Client.DomainModel;
using System.Linq;

namespace  Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the Cloud to Device Message from IOT Hubs
    /// </summary>     
    public sealed class CloudToDeviceMessage
    {
        /// <summary>
        /// Command received
        /// </summary>
        public RemoteScanCommand Cmd { get; set; }
        /// <summary>
        /// The time in UTC at which the message will be expired
        /// </summary>
        public long ExpDateTime { get; set; }
    }
}
