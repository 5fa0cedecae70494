/*
 * Serializable exception carrying a message and its cause; JobObject.Apply wraps each of its
 * failures in one.
 */
using System;

namespace TaskMining.Queue.ProcessManagement
{
    [Serializable]
    public class JobConfigureException : Exception
    {
        public JobConfigureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
