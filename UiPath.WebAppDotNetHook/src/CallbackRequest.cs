using System;
using System.Threading.Tasks;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// A request answered by a function that needs no target browser (handshake, browser searches).
    /// </summary>
    internal class CallbackRequest : IRequest
    {
        private readonly Func<InputMessage, Task<RequestResultRaw>> _handlerFunc;

        public CallbackRequest(Func<InputMessage, Task<RequestResultRaw>> handlerFunc)
        {
            _handlerFunc = handlerFunc;
        }

        public Func<InputMessage, Task<RequestResultRaw>> HandlerFunc => _handlerFunc;
    }
}
