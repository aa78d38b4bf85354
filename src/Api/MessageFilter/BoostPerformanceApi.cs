/*
 * Forwards each message it is invoked with to the diagnostics invoke processor. The class is
 * marked with the BoostSystemPerformance attribute and holds only the processor reference from its
 * constructor. The router manager goes to the base handler, and Invoke passes every message on
 * unchanged.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Attribute = Torritix.DordeTor.Client.MessageRouter.Annotations.Attribute;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    [Attribute(AttributeName = "BoostSystemPerformance", AttributeValue = "boostSystemPerformance")]
    public class BoostPerformanceApi : BaseHandler
    {
        private readonly IIotSoftwareDiagsInvokeProcessor _iotSoftwareDiagsInvokeProcessor;

        public BoostPerformanceApi(IIotSoftwareDiagsInvokeProcessor iotSoftwareDiagsInvokeProcessor, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _iotSoftwareDiagsInvokeProcessor = iotSoftwareDiagsInvokeProcessor;
        }

        /// <summary>
        /// invoke processor
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(MessageResponse message)
        {
             // The message goes on as is, with no checks or result handling here.
             _iotSoftwareDiagsInvokeProcessor.ApiInvokeProcessor(message);
        }
    }
}
