// Stand-in for the host's plug-in DTOs (AgentContracts.DtoModel): plug-in info and the driver manager's restore point details.
namespace Torritix.DordeTor.Client.AgentContracts.DtoModel
{
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
    }

    public class RestorePointDetails
    {
        public RestorePointInfo RestorePointInfo { get; set; }
    }

    public class RestorePointInfo
    {
        public long SequenceNumber { get; set; }
        public DateTime ModifiedTime { get; set; }
    }
}
