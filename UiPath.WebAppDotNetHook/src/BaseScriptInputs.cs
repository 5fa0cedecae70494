/*
 * Holds a script's JSON input and an optional timeout for running it.
 */
using System;

namespace UiPath.WebAppDotNetHook
{
    internal class BaseScriptInputs : IScriptInputs
    {
        public string InputJson { get; set; }
        public TimeSpan? Timeout { get; set; }
    }
}
