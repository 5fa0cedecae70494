using System;

namespace UiPath.TaskMining.Uploader.App.Core.Exceptions
{
    /// <summary>
    /// A sign-in failure whose message the login view shows as it is.
    /// </summary>
    public class SignInException : Exception
    {
        public SignInException(string message) : base(message)
        {
        }
    }
}
