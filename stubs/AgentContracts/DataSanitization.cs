// Stand-in for the host's data sanitization plug-in: records each wipe request and erases nothing.
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts.DtoModel;
using Torritix.DordeTor.Client.DomainModel.Sanitization;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IDataSanitization
    {
        Task SanitizeAsync(SanitizationParameters parameters);
    }

    public class DataSanitizationStandIn : StandInBase, IDataSanitization, IAgentPlugin
    {
        /// <summary>Whether the plug-in reports itself running (the Iot plug-in waits for it).</summary>
        public bool PluginEnabled { get; set; } = true;

        public AgentPluginInfo GetAgentPluginInfo() => new() { PluginName = "Data sanitization stand-in", PluginEnabled = PluginEnabled };

        public Task NotifyAsync(MessageResponse eventMessage) => Task.CompletedTask;

        public Task SanitizeAsync(SanitizationParameters parameters)
        {
            Record(nameof(SanitizeAsync), parameters);
            return Task.CompletedTask;
        }
    }
}
