using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter
{
    /// <summary>
    /// Handler for Fix Pup API.
    /// </summary>
    public class FixPupApi : BaseHandler
    {
      /// <summary>
      /// All of the Fix PUP handling is done by this processor; this class only passes messages to
      /// it.
      /// </summary>
      private readonly IIotSoftwareDiagsInvokeProcessor _iotSoftwareDiagsInvokeProcessor;
        #region Constructor              
        /// <summary>
        /// Initializes a new instance of the <see cref="FixPupApi"/> class.
        /// </summary>        
        /// <param name="messageRouterManager">Centralized Message router</param>
        /// <param name="iotSoftwareDiagsInvokeProcessor">Iot Invoke Processor</param>
        public FixPupApi(IIotSoftwareDiagsInvokeProcessor iotSoftwareDiagsInvokeProcessor, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _iotSoftwareDiagsInvokeProcessor = iotSoftwareDiagsInvokeProcessor;
        }

        #endregion
        #region Public methods
        /// <summary>
        /// API invoker.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void Invoke(MessageResponse message)
        {
            // The whole message is passed on as is, with no check of the in-progress command and
            // no error handling here, so any exception goes to the caller.
            _iotSoftwareDiagsInvokeProcessor.ApiInvokeProcessor(message);
        }

        #endregion
    }
}
