/*
 * Outcome of a command, whose values only its factories set through private setters. Success sets
 * only Successful. Error sets the message and optional exception and leaves Successful false.
 */
using System;

namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    public class CommandResult
    {
        public bool Successful { get; private set; }

        public string ErrorMessage { get; private set; }

        public Exception Exception { get; private set; }

        public static CommandResult Success() => new CommandResult { Successful = true };

        public static CommandResult Error(string errorMessage, Exception exception = null) =>
            new CommandResult { ErrorMessage = errorMessage, Exception = exception };
    }
}
