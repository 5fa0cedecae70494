using System;

namespace UiPath.TaskMining.Uploader.App.Core.Exceptions
{
    /// <summary>
    /// A failure whose message the user may read.
    /// </summary>
    public class AppException : Exception
    {
        public AppException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
