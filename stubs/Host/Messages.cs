// Stand-in for the host's message-router messages: the request a handler is invoked with and the response routed back.
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.DomainModel
{
    public class BaseCommand
    {
        /// <summary>Names the handler: its class name without "Api", or its routing attribute.</summary>
        public string MessageId { get; set; }
        public string Command { get; set; }
        public IArguments Arguments { get; set; }
        /// <summary>The files pass a List&lt;KeyValuePair&lt;string, object&gt;&gt;.</summary>
        public object Parameters { get; set; }
    }
}

namespace Torritix.DordeTor.Client
{
    public class MessageResponse
    {
        public int Progress { get; set; }
        public object ResponseData { get; set; }
        public ErrorDetails ErrorDetails { get; set; }
        public List<RequestDetails> RequestDetails { get; set; }
    }
}
