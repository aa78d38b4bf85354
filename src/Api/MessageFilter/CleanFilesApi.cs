/*
 * Forwards each message it is invoked with to the diagnostics invoke processor. The class is
 * marked with the IoTCleanFiles attribute and uses the same processor method as the boost handler.
 * It keeps only the processor reference; the router manager goes to the base handler.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Attribute = Torritix.DordeTor.Client.MessageRouter.Annotations.Attribute;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    [Attribute(AttributeName = "IoTCleanFiles", AttributeValue = "cleanFiles")]

    public class CleanFilesApi : BaseHandler
    {
        private readonly IIotSoftwareDiagsInvokeProcessor _iotSoftwareDiagsInvokeProcessor;

        public CleanFilesApi(IIotSoftwareDiagsInvokeProcessor iotSoftwareDiagsInvokeProcessor, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {

            _iotSoftwareDiagsInvokeProcessor = iotSoftwareDiagsInvokeProcessor;
        }

        /// <summary>
        /// Called for IoT-cleanFiles api
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(MessageResponse message)
        {
            // Nothing here depends on message content; it is handed over whole.
            _iotSoftwareDiagsInvokeProcessor.ApiInvokeProcessor(message);
        }
    }
}
