using System;

namespace TaskMining.Common
{
    public class FailureResultException : Exception
    {
        public FailureResultException(Result failureResult) : base(failureResult.Error, failureResult.Exception)
        {
        }

        public Result AsFailureResult()
        {
            var error = Message;
            var exception = InnerException;

            return Result.Failure(error, exception);
        }

        public Result<T> AsFailureResult<T>()
        {
            var error = Message;
            var exception = InnerException;

            return Result.Failure<T>(error, exception);
        }
    }
}
