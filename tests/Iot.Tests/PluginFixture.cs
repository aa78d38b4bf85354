using Torritix.DordeTor.Client.Plugin.Iot;
using Torritix.Stubs;
using Torritix.Stubs.Azure;
using Xunit;

namespace Iot.Tests
{
    /// <summary>Starts the plug-in once per run, as the host does, on a fresh store.</summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            File.Delete("IoTDataAccessDb.db");
            Host = new StandInHost(Path.Combine(AppContext.BaseDirectory, "host.json"));
            Plugin = new IotPlugin(Host.Agent);
            Plugin.OnStartPlugin();
            Assert.True(Wait.Until(() => Plugin.GetIotConnectionStatusAsync().Result), "plug-in did not connect");
        }

        public StandInHost Host { get; }

        public IotPlugin Plugin { get; }

        public HubDevice Device => Host.Device;

        /// <summary>Clears the store and the hub's view of the device before a test.</summary>
        public void Reset()
        {
            Plugin.DeleteAllCommandsAsync().Wait();
            Device.Clear();
        }

        /// <summary>Queues a custom add-on and tells whether it runs, that is whether the command before it ended its row.</summary>
        public bool NextCommandRuns()
        {
            Device.SetDesiredProperties("{\"customAddOn\": {\"ExpiryDt\": 1893456000, \"Id\": [\"" + Guid.NewGuid() + "\"]}}");
            return Wait.Until(() => System.Text.Json.Nodes.JsonNode.Parse(Device.ReportedProperties)["customAddOn"] != null);
        }

        public void Dispose()
        {
            Plugin.OnStopPlugin();
            Host.RemoteActionServer.Stop();
        }
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    public static class Wait
    {
        /// <summary>Polls the condition until it holds or the time runs out.</summary>
        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < deadline)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
