/*
 * Passes each MessageResponse, unchanged, to the injected software diagnostics invoke processor.
 * Any behaviour specific to this handler therefore lies in that processor or in how messages are
 * routed here.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    public class OptimizeNetworkApi: BaseHandler
    {
        private readonly IIotSoftwareDiagsInvokeProcessor _iotSoftwareDiagsInvokeProcessor;

        public OptimizeNetworkApi(IIotSoftwareDiagsInvokeProcessor iotSoftwareDiagsInvokeProcessor, IMessageRouterManager messageRouterManager)
            : base(messageRouterManager)
        {
            _iotSoftwareDiagsInvokeProcessor = iotSoftwareDiagsInvokeProcessor;
        }

        public override void Invoke(MessageResponse message)
        {
            // The other Invoke overloads are not overridden and keep BaseHandler behaviour.
            _iotSoftwareDiagsInvokeProcessor.ApiInvokeProcessor(message);
        }
    }
}
