// Stand-in for the host's message router: dispatches commands and scan responses to the plug-in's handlers, and messages to internal clients.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using RouteAttribute = Torritix.DordeTor.Client.MessageRouter.Annotations.Attribute;

namespace Torritix.DordeTor.Client.MessageRouter.Annotations
{
    /// <summary>Routes a message id equal to <see cref="AttributeName"/> or <see cref="AttributeValue"/> to the class.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class Attribute : System.Attribute
    {
        public string AttributeName { get; set; }
        public string AttributeValue { get; set; }
    }
}

namespace Torritix.DordeTor.Client.MessageRouter.Handler
{
    public interface IBaseHandler
    {
        void Invoke(BaseCommand message);
        void Invoke(MessageResponse message);
    }

    public abstract class BaseHandler : IBaseHandler
    {
        protected BaseHandler(IMessageRouterManager messageRouterManager)
        {
            MessageRouter = messageRouterManager;
        }

        protected IMessageRouterManager MessageRouter { get; }

        public virtual void Invoke(BaseCommand message)
        {
        }

        public virtual void Invoke(MessageResponse message)
        {
        }
    }
}

namespace Torritix.DordeTor.Client.MessageRouter
{
    public interface IMessageRouterManager
    {
        void ProcessInternalRequest(BaseCommand command);
        void ProcessInternalResponse(MessageResponse response, JobDetails jobDetails);
        void RegisterForInternalEvent(IAgentPlugin client);
        void SendMessageToInternalClient(MessageResponse message);
    }

    /// <summary>Which job (an <see cref="EApiMessageId"/>) a request id belongs to.</summary>
    public class JobDetails
    {
        public string RequestId { get; set; }
        public EApiMessageId ApiMessageId { get; set; }
    }

    public static class HandlerUtilities
    {
        private static readonly object Sync = new();
        private static JobDetails _inProgress;

        public static void AddJobDetails(string requestId, EApiMessageId apiMessageId)
        {
            lock (Sync)
            {
                _inProgress = new JobDetails { RequestId = requestId, ApiMessageId = apiMessageId };
            }
        }

        /// <summary>The job most recently added.</summary>
        public static JobDetails GetJobDetailsInProgress()
        {
            lock (Sync)
            {
                return _inProgress;
            }
        }
    }

    public static class MessageRouterContainer
    {
        public static void InitializeMessageRouter(IServiceCollection services, List<EClientSource> clientSources)
        {
            services.AddSingleton<IMessageRouterManager>(provider => new MessageRouterManager(provider));
        }
    }

    internal sealed class MessageRouterManager : IMessageRouterManager
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(MessageRouterManager));

        private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ClosingUI"] = "HardwareDiagsApi",
            ["drvCat"] = "RemoteActionApi",
        };

        /// <summary>Handler of each job, keyed by <see cref="EApiMessageId"/> name.</summary>
        private static readonly Dictionary<string, string> JobHandlers = new()
        {
            ["HardwareTest"] = "HardwareDiagsApi",
            ["DriverAndDownload"] = "DriverScanApi",
            ["DriverInstall"] = "DriverInstallApi",
            ["RunCleanFileScan"] = "CleanFilesApi",
            ["RunPerformanceScan"] = "TunePerformanceApi",
            ["RunNetworkOptimizationScan"] = "OptimizeNetworkApi",
            ["RunSecurityScan"] = "SecurityApi",
            ["RunFixPup"] = "FixPupApi",
            ["RunSoftwareBoost"] = "BoostPerformanceApi",
        };

        private readonly IServiceProvider _provider;
        private readonly List<IAgentPlugin> _clients = new();

        public MessageRouterManager(IServiceProvider provider)
        {
            _provider = provider;
        }

        /// <summary>Invokes the handler of <see cref="BaseCommand.MessageId"/> on the caller's thread.</summary>
        public void ProcessInternalRequest(BaseCommand command)
        {
            string id = command?.MessageId;
            IBaseHandler handler = id == null ? null : FindHandler(Aliases.TryGetValue(id, out var alias) ? alias : id + "Api", id);
            if (handler == null)
            {
                Logger.Warning($"No handler for message id '{id}', message dropped");
                return;
            }
            handler.Invoke(command);
        }

        /// <summary>Sends the response once to the handler of the job.</summary>
        public void ProcessInternalResponse(MessageResponse response, JobDetails jobDetails)
        {
            string job = jobDetails?.ApiMessageId.ToString();
            IBaseHandler handler = job != null && JobHandlers.TryGetValue(job, out var name) ? FindHandler(name, null) : null;
            if (handler == null)
            {
                Logger.Warning($"No handler for job '{job}' of request '{jobDetails?.RequestId}', response dropped");
                return;
            }
            handler.Invoke(response);
        }

        public void RegisterForInternalEvent(IAgentPlugin client)
        {
            lock (_clients)
            {
                if (!_clients.Contains(client))
                {
                    _clients.Add(client);
                }
            }
        }

        public void SendMessageToInternalClient(MessageResponse message)
        {
            IAgentPlugin[] clients;
            lock (_clients)
            {
                clients = _clients.ToArray();
            }
            foreach (var client in clients)
            {
                client.NotifyAsync(message).GetAwaiter().GetResult();
            }
        }

        /// <summary>First registered handler named <paramref name="className"/> (any case) or routed to <paramref name="messageId"/>.</summary>
        private IBaseHandler FindHandler(string className, string messageId)
        {
            return _provider.GetServices<IBaseHandler>().FirstOrDefault(h =>
                string.Equals(h.GetType().Name, className, StringComparison.OrdinalIgnoreCase)
                || (messageId != null && h.GetType().GetCustomAttributes<RouteAttribute>().Any(a =>
                    string.Equals(a.AttributeName, messageId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.AttributeValue, messageId, StringComparison.OrdinalIgnoreCase))));
        }
    }
}
