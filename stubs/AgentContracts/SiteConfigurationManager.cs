// Stand-in for the host's site-configuration manager plug-in: records calls, answers from settable values.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface ISiteConfigurationManager
    {
        Task<bool> IsSavedConfigurationAvailableAsync();
        Task<bool> SyncSiteConfigurationAsync();
    }

    public class SiteConfigurationManagerStandIn : StandInBase, ISiteConfigurationManager
    {
        public bool SavedConfigurationAvailable { get; set; }
        public bool SyncSucceeds { get; set; } = true;

        public Task<bool> IsSavedConfigurationAvailableAsync()
        {
            Record(nameof(IsSavedConfigurationAvailableAsync));
            return Task.FromResult(SavedConfigurationAvailable);
        }

        public Task<bool> SyncSiteConfigurationAsync()
        {
            Record(nameof(SyncSiteConfigurationAsync));
            return Task.FromResult(SyncSucceeds);
        }
    }
}
