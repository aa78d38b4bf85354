// Stand-in for the host's registration manager plug-in: records calls; registers nothing.
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IRegistrationManager
    {
        Task GetAssetDeviceDetailsAsync();
        Task UpdateVersionAsync();
    }

    public class RegistrationManagerStandIn : StandInBase, IRegistrationManager
    {
        public Task GetAssetDeviceDetailsAsync()
        {
            Record(nameof(GetAssetDeviceDetailsAsync));
            return Task.CompletedTask;
        }

        public Task UpdateVersionAsync()
        {
            Record(nameof(UpdateVersionAsync));
            return Task.CompletedTask;
        }
    }
}
