namespace Torritix.DordeTor.Client.Plugin.Iot.DomainModel
{
    /// <summary>
    /// Represents the commmand metadata
    /// </summary>
    public class CommandMetadata
    {
        /// <summary>
        /// Command to execute
        /// </summary>
        public string Command { get; set; }
        /// <summary>
        /// Command type
        /// </summary>
        public EIoTCommand CommandType { get; set; }
        /// <summary>
        /// Run priority of the command
        /// </summary>
        public int Priority { get; set; }
        /// <summary>
        /// Document version
        /// </summary>
        public long DtVersion { get; set; }
    }
}
