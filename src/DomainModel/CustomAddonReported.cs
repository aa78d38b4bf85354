namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the reported value for remote action reported
    /// </summary>
    public class CustomAddonReported
    {
        /// <summary>
        /// Acknowledgement Date time
        /// </summary>
        public long ackDt { get; set; }
    }
}
