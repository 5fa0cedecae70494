using System;
using System.Threading.Tasks;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Custom request that fulfills the 'IRequest' needed to work w/ browser.Handle by instead sending
    /// a function to call.
    /// </summary>
    internal class CallbackRequestWithBrowser : IRequest
    {
        /// <summary>
        /// The delegate gets both the browser and the incoming message. The constructor accepts it
        /// unchecked, so a null delegate is stored as-is.
        /// </summary>
        private readonly Func<IBrowser, InputMessage, Task<RequestResultRaw>> _handlerFunc;

        public CallbackRequestWithBrowser(Func<IBrowser, InputMessage, Task<RequestResultRaw>> handlerFunc)
        {
            _handlerFunc = handlerFunc;
        }

        public Func<IBrowser, InputMessage, Task<RequestResultRaw>> HandlerFunc => _handlerFunc;
    }
}
