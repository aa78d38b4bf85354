// Stand-in for the host agent: an in-process event bus that also holds the host's plug-in instances by contract type.
using Torritix.DordeTor.Client;
using Torritix.DordeTor.Client.AgentContracts.DtoModel;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.Client.Framework.Common
{
    public enum EPluginExecutionState
    {
        Inactive,
        Starting,
        Initialized
    }

    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object tag)
        {
            Tag = tag;
        }

        public string EventName { get; set; }
        public object Tag { get; set; }
    }

    public delegate void EventManagerHandler(object sender, EventManagerArgs e);
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    /// <summary>Arguments a <see cref="BaseCommand"/> carries to its handler.</summary>
    public interface IArguments
    {
    }

    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        Task NotifyAsync(MessageResponse eventMessage);
    }

    public interface IAgent
    {
        void RegisterForEvent(string eventName, EventManagerHandler handler);
        void UnregisterForEvent(string eventName, EventManagerHandler handler = null);
        void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool isAsync = false);
    }

    /// <summary>The host agent: event bus by name, and the host's plug-ins by contract type.</summary>
    public class Agent : IAgent
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(Agent));
        private readonly Dictionary<string, List<EventManagerHandler>> _events = new();
        private readonly Dictionary<Type, object> _plugins = new();

        public void RegisterForEvent(string eventName, EventManagerHandler handler)
        {
            lock (_events)
            {
                if (!_events.TryGetValue(eventName, out var handlers))
                {
                    _events[eventName] = handlers = new List<EventManagerHandler>();
                }
                handlers.Add(handler);
            }
        }

        /// <summary>Without a handler, removes all handlers of that name.</summary>
        public void UnregisterForEvent(string eventName, EventManagerHandler handler = null)
        {
            lock (_events)
            {
                if (handler == null)
                {
                    _events.Remove(eventName);
                }
                else if (_events.TryGetValue(eventName, out var handlers))
                {
                    handlers.RemoveAll(h => h == handler);
                }
            }
        }

        /// <summary>Calls the handlers of that name; on the caller's thread unless <paramref name="isAsync"/>.</summary>
        public void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool isAsync = false)
        {
            EventManagerHandler[] handlers;
            lock (_events)
            {
                handlers = _events.TryGetValue(eventName, out var list) ? list.ToArray() : Array.Empty<EventManagerHandler>();
            }
            Logger.Debug($"RaiseEvent {eventName}: {handlers.Length} handler(s)");
            foreach (var handler in handlers)
            {
                if (isAsync)
                {
                    Task.Run(() => Call(handler, eventName, sender, args));
                }
                else
                {
                    Call(handler, eventName, sender, args);
                }
            }
        }

        /// <summary>Makes <paramref name="instance"/> the host's plug-in for <paramref name="contract"/>.</summary>
        public void AddPlugin(Type contract, object instance)
        {
            lock (_plugins)
            {
                _plugins[contract] = instance;
            }
        }

        public object GetPlugin(Type contract)
        {
            lock (_plugins)
            {
                return _plugins.TryGetValue(contract, out var plugin) ? plugin : null;
            }
        }

        private static void Call(EventManagerHandler handler, string eventName, object sender, EventManagerArgs args)
        {
            try
            {
                handler(sender, args);
            }
            catch (Exception ex)
            {
                Logger.Error($"Handler of {eventName} failed: {ex}");
            }
        }
    }
}

namespace Torritix.DordeTor.Client.ServiceRegistry
{
    using Torritix.Client.Framework.Interfaces;

    public interface IPluginResolver
    {
        object GetInternalPlugin(IAgent agent, Type contract);
        object GetExternalPlugin(IAgent agent, Type contract, EServiceType serviceType);
    }

    /// <summary>Returns the plug-ins the stand-in <see cref="Agent"/> holds, by contract type.</summary>
    public class PluginResolver : IPluginResolver
    {
        public object GetInternalPlugin(IAgent agent, Type contract) => (agent as Agent)?.GetPlugin(contract);

        public object GetExternalPlugin(IAgent agent, Type contract, EServiceType serviceType) => (agent as Agent)?.GetPlugin(contract);
    }
}
