// Stand-in for the host's account plug-in: records calls and answers the access token it was given (none by default).
namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IMyAccount
    {
        Task<string> GetAccessTokenAsync();
    }

    public class MyAccountStandIn : StandInBase, IMyAccount
    {
        public string AccessToken { get; set; }

        public Task<string> GetAccessTokenAsync()
        {
            Record(nameof(GetAccessTokenAsync));
            return Task.FromResult(AccessToken);
        }
    }
}
