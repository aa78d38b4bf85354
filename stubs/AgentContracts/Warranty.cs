// Stand-in for the host's warranty plug-in: an entitlement check that answers not valid unless a test's own call sets it valid.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IWarranty
    {
        Task GetWarrantyAsync(bool forceRefresh);
        Task GetWarrantyListAsync(bool forceRefresh);
        Task<bool> IsWarrantyStatusValidAsync();
    }

    public class WarrantyStandIn : StandInBase, IWarranty
    {
        private volatile bool _valid;

        /// <summary>Test hook: the only way the warranty answers valid.</summary>
        public void SetValidForTest(bool valid) => _valid = valid;

        public Task GetWarrantyAsync(bool forceRefresh)
        {
            Record(nameof(GetWarrantyAsync), forceRefresh);
            return Task.CompletedTask;
        }

        public Task GetWarrantyListAsync(bool forceRefresh)
        {
            Record(nameof(GetWarrantyListAsync), forceRefresh);
            return Task.CompletedTask;
        }

        public Task<bool> IsWarrantyStatusValidAsync()
        {
            Record(nameof(IsWarrantyStatusValidAsync));
            return Task.FromResult(_valid);
        }
    }
}
