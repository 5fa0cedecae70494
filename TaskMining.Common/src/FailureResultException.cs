/*
 * Lets a failed Result be thrown as an exception, then rebuilt as a plain or typed failed Result.
 */
using System;

namespace TaskMining.Common
{
    public class FailureResultException : Exception
    {
        /// <summary>
        /// Error becomes Message and Exception becomes InnerException, which both AsFailureResult
        /// methods read back.
        /// </summary>
        public FailureResultException(Result failureResult) : base(failureResult.Error, failureResult.Exception)
        {
        }

        public Result AsFailureResult()
        {
            return Result.Failure(Message, InnerException);
        }

        public Result<T> AsFailureResult<T>()
        {
            return Result.Failure<T>(Message, InnerException);
        }
    }
}
