// Stand-in support for the host's plug-ins: each stand-in keeps a public record of its calls; scan stand-ins raise a final progress message.
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.AgentContracts
{
    /// <summary>One call made on a stand-in: method name and arguments.</summary>
    public record StandInCall(string Method, object[] Args);

    public abstract class StandInBase
    {
        private readonly List<StandInCall> _calls = new();

        /// <summary>The calls made so far, in order.</summary>
        public IReadOnlyList<StandInCall> Calls
        {
            get { lock (_calls) { return _calls.ToArray(); } }
        }

        /// <summary>Wait before a scan stand-in raises its final progress message.</summary>
        public int ProgressDelayMs { get; set; } = 200;

        protected void Record(string method, params object[] args)
        {
            lock (_calls)
            {
                _calls.Add(new StandInCall(method, args));
            }
        }

        /// <summary>Raises, on a worker thread, a 100% message for the request through the event read at that time.</summary>
        protected void RaiseFinal(Func<EventHandler<MessageResponse>> progressEvent, RequestDetails request, object responseData)
        {
            Task.Run(async () =>
            {
                await Task.Delay(ProgressDelayMs);
                var response = new MessageResponse { Progress = 100, ResponseData = responseData, RequestDetails = new List<RequestDetails> { request } };
                progressEvent()?.Invoke(this, response);
            });
        }
    }
}

namespace Torritix.DordeTor.Client.SystemInformation.Manager
{
    internal static class NamespaceMarker { }
}
