using System;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// A standard class for C# InputMessage. This is used to send the data coming in over the IPC mechanisms to
    /// C# functions.
    /// </summary>
    class InputMessage : IScriptInputs
    {
        /// <summary>
        /// Defaults to the Count member until a message id is assigned.
        /// </summary>
        public BrowserNative.ENativeMessage MessageId { get; set; } = BrowserNative.ENativeMessage.Count;

        public IntPtr BrowserWnd { get; set; }

        public string BrowserId { get; set; }

        public string InputJson { get; set; }

        /// <summary>
        /// Null when the sender gave no timeout.
        /// </summary>
        public TimeSpan? Timeout { get; set; }
    }
}
