/*
 * Models the outcome of an operation as an immutable value. The non-generic Result carries either
 * success or an error string with an optional exception. Result<TValue> also carries a value when
 * it succeeds. The static Try overloads run a delegate and turn any thrown exception into a
 * failure. A FailureResultException, which EnsureSuccess raises, is instead converted back through
 * AsFailureResult, so EnsureSuccess and Try together let code leave early by throwing. Any runs
 * delegates in order until one succeeds, Combine folds them through the Then extensions, and
 * Error, Exception and Value throw InvalidOperationException when read on the wrong kind of
 * result.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using TaskMining.Common.Extensions;

namespace TaskMining.Common
{
    /// <summary>
    /// Represents the status of an operation and its result in case of success.
    /// When the operation is not successful, provides a record for the error.
    /// </summary>
    [Serializable]
    public readonly struct Result : ISerializable
    {
        /// <summary>
        /// Execute a list of async operations that return Result and return the Result if it is a success. If the operation is a failure continue executing the rest of the list. 
        /// </summary>
        /// <returns>Return the rightmost Result if all the operations are a failure.</returns>
        /// <example>
        /// Example of execute async operations with different strategies.
        /// <code>
        /// Task&lt;Result&gt; RunAsync()
        /// {
        ///   if(strategy =="A")
        ///   {
        ///      return TryToSaveTheDataAsync(Strategy.SaveAsBinary);
        ///   }
        ///
        ///   if(strategy =="B")
        ///   {
        ///      return TryToSaveTheDataAsync(Strategy.SaveAsJson);
        ///   }
        /// }
        ///
        ///  Task&lt;Result&gt; TryToSaveTheDataAsync(Strategy strategy)
        ///  {
        ///     var validatedData = data.Validate(strategy);
        ///     return Result.Any(() =&gt;  SaveAsBinaryAsync(validatedData),
        ///                       () =&gt; SaveAsJsonAsync(validatedData));
        ///  }
        /// </code>
        /// </example>
        public static Result Any(params Func<Result>[] results)
        {
            // Seeded with a failure so that an empty argument list returns Failure("No results")
            // rather than a default struct. Every invoked delegate overwrites this seed.
            var result = Result.Failure("No results");
            // Delegates run strictly left to right and stop at the first success, so later ones
            // are never invoked. An exception thrown by a delegate is not caught here and leaves
            // Any.
            foreach (var item in results)
            {
                result = item();
                if (result.IsSuccess)
                {
                    // Example: for delegates returning Failure("a"), Success() and Failure("b"),
                    // the second result is returned and the third delegate never runs.
                    return result;
                }
            }

            // Reached only when every delegate failed or none was given. For Failure("a") then
            // Failure("b") this returns Failure("b"), the rightmost one.
            return result;
        }

        /// <summary>
        /// Same that <see cref="O:TaskMining.Common.Result.Any(params System.Func{TaskMining.Common.Result}[])"/>, but with an async input.
        /// </summary>
        /// <returns>Return the rightmost Result if all the operations are a failure.</returns>
        public static async Task<Result> Any(params Func<Task<Result>>[] results)
        {
            // Same seed as the synchronous overload, so no delegates means Failure("No results").
            var result = Result.Failure("No results");
            foreach (var item in results)
            {
                // Each task is created and awaited before the next delegate is called. The
                // operations therefore run one after another and never concurrently.
                result = await item();
                if (result.IsSuccess)
                {
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Execute a group of Result that return operations concatenating outcomes. The rightmost operation will returns datapoints or error of all combined operatons.
        /// </summary>
        /// <returns>Leftmost error of the first failure combined operations or success.</returns>
        /// <example>
        /// Execute an pipeline of operations depending of result.
        /// <code>
        ///   async Task&lt;Result&lt; string&gt;&gt; ConfigureAsync()
        ///    {
        ///        var combinedConfiguration = Result.Combine(databaseSettings.Validate(),
        ///                                            Configuration.ValidateUris,
        ///                                            Configuration.ValidateFerretSettings,
        ///                                            serviceProviderSettings.Validate,
        ///                                            mainSettings.Validate);
        ///
        ///       return await combinedConfiguration.Then(() =&gt; CreateResultMessage()
        ///                                         .Then(PutToConsoleOutputIfInAnInteractiveModeAsync));
        ///
        ///    }
        /// </code>
        /// </example>
        public static Result Combine(params Func<Result>[] results)
        {
            // Starts from success, so an empty list returns Success(). Each delegate is handed to
            // the Then extension together with the accumulated result, and Then decides how a
            // failure carries through the rest of the chain.
            var output = Result.Success();
            foreach (var item in results)
            {
                output = output.Then(item);
            }

            return output;
        }

        /// <summary>
        /// Same that <see cref="O:TaskMining.Common.Result.Combine(params System.Func{TaskMining.Common.Result}[])"/>, but with an async input.
        /// </summary>
        /// <returns>Leftmost error of the first failure combined operations or success.</returns>
        public static Task<Result> Combine(params Func<Task<Result>>[] results)
        {
            // A completed task holding Success() is the seed for the task form of Then. This
            // method awaits nothing itself and returns whatever task the last Then produced.
            Task<Result> output = Result.Success().AsAsyncResult;
            foreach (var item in results)
            {
                output = output.Then(item);
            }

            return output;
        }

        /// <summary>
        /// Same that <see cref="O:TaskMining.Common.Result.Combine(params System.Func{TaskMining.Common.Result}[])"/>, but using an enumerable.
        /// </summary>
        /// <returns>
        /// Leftmost error of the first failure combined operations or success.
        /// </returns>
        public static Result Combine(System.Collections.Generic.IEnumerable<Func<Result>> results)
        {
            // Same fold as the params overload. The sequence is enumerated once, in order, and an
            // empty sequence yields Success().
            var output = Result.Success();

            foreach (var item in results)
            {
                output = output.Then(item);
            }

            return output;
        }

        /// <summary>
        /// Same that <see cref="O:TaskMining.Common.Result.Combine(params System.Func{TaskMining.Common.Result}[])"/>, but recieving an async enumerable as input.
        /// </summary>
        /// <returns>
        /// Leftmost error of the first failure combined operations or success.
        /// </returns>
        public static Task<Result> Combine(System.Collections.Generic.IEnumerable<Func<Task<Result>>> results)
        {
            // Task-returning fold over an enumerable. As with the params task overload, nothing is
            // awaited here and the task from the last Then is returned.
            Task<Result> output = Result.Success().AsAsyncResult;

            foreach (var item in results)
            {
                output = output.Then(item);
            }

            return output;
        }

        /// <summary>
        /// A default(Result), such as an uninitialised field, has this flag false and the other two
        /// fields null. It therefore reads as a failure whose Error is null.
        /// </summary>
        readonly bool _isSuccess;
        readonly string _error;
        readonly Exception _exception;

        /// <summary>
        /// Returns true is the result is a success result.
        /// </summary>
        public bool IsSuccess => _isSuccess;

        /// <summary>
        /// Always the negation of IsSuccess, so a result is exactly one of success or failure.
        /// </summary>
        public bool IsFailure => !_isSuccess;

        /// <summary>
        /// Private, so instances come only from Success, Failure, ConvertFailure of the generic
        /// type, deserialization or default. Success() always passes null for both error and
        /// exception.
        /// </summary>
        Result(bool isSuccess, string error, Exception exception)
        {
            _isSuccess = isSuccess;
            _error = error;
            _exception = exception;
        }

        /// <summary>
        /// Get the error related to a failure result. if <see cref="P:TaskMining.Common.Result.IsSuccess"/> is true the method <see cref="O:T:System.InvalidOperationException"/> will  be thrown.  
        /// </summary>
        /// <exception cref="T:System.InvalidOperationException"/>
        public string Error => IsSuccess ? throw new InvalidOperationException("Result is success") : _error;

        /// <summary>
        /// Exception of a failure result.
        /// </summary>
        /// <exception cref="T:System.InvalidOperationException"/>
        public Exception Exception => IsSuccess ? throw new InvalidOperationException("Result is success") : _exception;

        /// <summary>
        /// Create a Result of the sucess type.
        /// </summary>
        /// <returns>A success result</returns>
        public static Result Success() => new Result(true, null, null);

        /// <summary>
        /// Create a Result of the failure type.
        /// </summary>
        /// <param name="error">The error</param>
        /// <param name="exception">The exception if exsist</param>
        public static Result Failure(in string error, in Exception exception = null) => new Result(false, error, exception);

        /// <summary>
        /// Create a Result del tipo success
        /// </summary>
        public static Result<TValue> Success<TValue>(in TValue value) => new Result<TValue>(value, true, null, null);

        /// <summary>
        /// Crea un Result de tipo Failure
        /// </summary>
        /// <param name="error">The error</param>
        /// <param name="exception">The exception</param>
        public static Result<TValue> Failure<TValue>(in string error, in Exception exception = null) => new Result<TValue>(default, false, error, exception);

        /// <summary>
        /// Convert el Result to an AsyncResult.
        /// </summary>
        public Task<Result> AsAsyncResult => Task.FromResult(this);

        /// <summary>
        /// Convert a result into an Async Result. However please <see cref="P:TaskMining.Common.Result.AsAsyncResult"/>
        /// </summary>
        public static implicit operator Task<Result>(in Result result) => Task.FromResult(result);

        /// <summary>
        /// Writes the three fields under fixed key strings. The deserializing constructor below
        /// reads the same strings, so both must change together.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_isSuccess", _isSuccess);
            info.AddValue("_error", _error);
            // May be null, both for successes and for failures created without an exception.
            info.AddValue("_exception", _exception);
        }

        /// <summary>
        /// Invoked by the serialization infrastructure through ISerializable. It restores the
        /// fields exactly as written, including a null error or exception.
        /// </summary>
        Result(SerializationInfo info, StreamingContext context)
        {
            _isSuccess = info.GetBoolean("_isSuccess");
            _error = info.GetString("_error");
            // Read back with the Exception type and cast, matching what GetObjectData stored.
            _exception = (Exception)info.GetValue("_exception", typeof(Exception));
        }

        /// <summary>
        /// If the result does not exist return Result<typeparamref name="K"/> with the error and the exception included
        /// </summary>
        public Result<K> ConvertFailure<K>() => IsSuccess ? throw new InvalidOperationException("Result is success") : new Result<K>(default, false, _error, _exception);

        /// <summary>
        /// If the return of this method is true the Exception <see cref="T:TaskMining.Common.FailureResultException"/>
        /// </summary>
        /// <exception cref="T:TaskMining.Common.FailureResultException"/>
        public void EnsureSuccess()
        {
            // Throws FailureResultException carrying this result. The Try overloads catch that
            // type first and convert it back through AsFailureResult. A failure escalated inside a
            // Try delegate therefore does not reach the general exception path.
            if (IsFailure)
            {
                throw new FailureResultException(this);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Action"/> and transform it into a failure result.
        /// </summary>
        /// <param name="action">delegate</param>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result Try(Action action,
                                Func<Exception, string> errorBuilder,
                                Action<Exception> onException = null)
        {
            // Shared shape of every Try overload: run the delegate, report success, and return a
            // failure on a throw. An exception thrown by onException or errorBuilder themselves
            // escapes Try.
            try
            {
                action();
                return Result.Success();
            }
            catch (FailureResultException ex)
            {
                // This catch must precede the general Exception catch. It skips onException and
                // errorBuilder, so an escalated failure is not rebuilt from the exception's
                // message.
                return ex.AsFailureResult();
            }
            catch (Exception ex)
            {
                // The callback runs before the error text is built, and only for exceptions other
                // than FailureResultException.
                onException?.Invoke(ex);

                var errorResult = errorBuilder(ex);
                // The caught exception is attached next to the built text, so callers can still
                // inspect its type and stack trace.
                return Result.Failure(errorResult, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the action and transform it into a failure result.
        /// </summary>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result<T> Try<T>(Func<T> action,
                                       Func<Exception, string> errorBuilder,
                                       Action<Exception> onException = null)
        {
            try
            {
                // The returned value becomes the success payload. A null return is still a success
                // holding null.
                var result = action();
                return Result.Success(result);
            }
            catch (FailureResultException ex)
            {
                // Converts the escalated failure into the requested Result<T>.
                return ex.AsFailureResult<T>();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);

                var error = errorBuilder(ex);
                return Result.Failure<T>(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the action and transform it into a failure result.
        /// </summary>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result Try(Func<Result> action,
                                 Func<Exception, string> errorBuilder,
                                 Action<Exception> onException = null)
        {
            try
            {
                // The delegate's own Result is returned unchanged. A failure it returns without
                // throwing passes through, and neither onException nor errorBuilder is called for
                // it.
                return action();
            }
            catch (FailureResultException ex)
            {
                return ex.AsFailureResult();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);

                var error = errorBuilder(ex);
                return Result.Failure(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the action and transform it into a failure result.
        /// </summary>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result<T> Try<T>(Func<Result<T>> action,
                                       Func<Exception, string> errorBuilder,
                                       Action<Exception> onException = null)
        {
            try
            {
                // Same pass-through as the non-generic overload: a returned failure is kept as it
                // is.
                return action();
            }
            catch (FailureResultException ex)
            {
                return ex.AsFailureResult<T>();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);

                var error = errorBuilder(ex);
                return Result.Failure<T>(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the action and transform it into a failure result.
        /// </summary>
        /// <param name="error">Associated error</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result Try(Action action,
                                 string error = null,
                                 Action<Exception> onException = null)
        {
            try
            {
                // Overloads from here on take a fixed message instead of a builder. A null message
                // falls back to the exception text.
                action();
                return Result.Success();
            }
            catch (FailureResultException ex)
            {
                return ex.AsFailureResult();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);

                // Example: with no error given, an action throwing
                // InvalidOperationException("boom") yields a failure whose Error is "boom" and
                // whose Exception is that instance.
                error ??= ex.Message;
                return Result.Failure(error, ex);
            }
        }


        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{T}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="error">Associated error.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result<T> Try<T>(Func<T> action,
                                       string error = null,
                                       Action<Exception> onException = null)
        {
            try
            {
                var result = action();
                return Result.Success(result);
            }
            catch (FailureResultException ex)
            {
                return ex.AsFailureResult<T>();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);

                // Same message fallback as the Action overload, applied to the typed failure.
                error ??= ex.Message;
                return Result.Failure<T>(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{Result}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result Try(Func<Result> action,
                                 string error = null,
                                 Action<Exception> onException = null)
        {
            try
            {
                // A returned failure passes through untouched. The error parameter is used only
                // when the delegate throws.
                return action();
            }
            catch (FailureResultException ex)
            {
                return ex.AsFailureResult();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);

                error ??= ex.Message;
                return Result.Failure(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{Result{T}}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static Result<T> Try<T>(Func<Result<T>> action,
                                       string error = null,
                                       Action<Exception> onException = null)
        {
            try
            {
                // Typed pass-through: only a thrown exception produces a new failure here.
                return action();
            }
            catch (FailureResultException ex)
            {
                return ex.AsFailureResult<T>();
            }
            catch (Exception ex)
            {
                onException?.Invoke(ex);

                error ??= ex.Message;
                return Result.Failure<T>(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{TaskMining.Common.Result}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result> Try(Func<Task> action,
                                       Func<Exception, string> errorBuilder,
                                       Func<Exception, Task> onException = null)
        {
            try
            {
                // Awaiting inside the try lets exceptions from the asynchronous part of the task
                // reach the catch blocks below. Without it, only exceptions thrown while starting
                // the task would be caught.
                await action();
                return Result.Success();
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult();
            }
            catch (Exception ex)
            {
                // The asynchronous callback is awaited before the failure is built, so its work
                // finishes first. If it throws, that exception leaves Try.
                if (onException != null)
                {
                    await onException(ex);
                }

                var error = errorBuilder(ex);
                return Result.Failure(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{Result}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result> Try(Func<Task> action,
                                             string error = null,
                                             Func<Exception, Task> onException = null)
        {
            try
            {
                await action();
                return Result.Success();
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult();
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    await onException(ex);
                }

                // No text supplied means the exception message becomes the error.
                error ??= ex.Message;
                return Result.Failure(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{TaskMining.Common.Result}"/> y lo transforma en failure result.
        /// </summary>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result> Try(Func<Task<Result>> action,
                                       Func<Exception, string> errorBuilder,
                                       Func<Exception, Task> onException = null)
        {
            try
            {
                // Awaiting here, rather than returning action() directly, means a faulted task is
                // observed in this method and turned into a failure.
                return await action();
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult();
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    await onException(ex);
                }

                var error = errorBuilder(ex);
                return Result.Failure(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{Result}"/> y lo transforma en failure result.
        /// </summary>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result> Try(Func<Task<Result>> action,
                                       string error = null,
                                       Func<Exception, Task> onException = null)
        {
            try
            {
                // Same await requirement as the builder overload; a returned failure is passed
                // through unchanged.
                return await action();
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult();
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    await onException(ex);
                }

                error ??= ex.Message;
                return Result.Failure(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{Result{T}}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result<T>> Try<T>(Func<Task<Result<T>>> action,
                                               Func<Exception, string> errorBuilder,
                                               Func<Exception, Task> onException = null)
        {
            try
            {
                // Awaited so that a faulted task becomes a typed failure instead of propagating to
                // the caller.
                return await action();
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult<T>();
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    await onException(ex);
                }

                var error = errorBuilder(ex);
                return Result.Failure<T>(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{Result{T}}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result<T>> Try<T>(Func<Task<Result<T>>> action,
                                               string error = null,
                                               Func<Exception, Task> onException = null)
        {
            try
            {
                // Typed variant with a fixed message; a returned failure passes through as it is.
                return await action();
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult<T>();
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    await onException(ex);
                }

                error ??= ex.Message;
                return Result.Failure<T>(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{T}"/> and transform it into a failure result.
        /// </summary>
        /// <param name="errorBuilder">Used to build the text associated with the exception.</param>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result<TValue>> Try<TValue>(Func<Task<TValue>> action,
                                                            Func<Exception, string> errorBuilder,
                                                            Func<Exception, Task> onException = null)
        {
            try
            {
                // The awaited value is wrapped with Success<TValue>. A null value still counts as
                // a success.
                var output = await action();
                return Success(output);
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult<TValue>();
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    await onException(ex);
                }

                var error = errorBuilder(ex);
                return Result.Failure<TValue>(error, ex);
            }
        }

        /// <summary>
        /// Catch the exception of the delegate <see cref="T:System.Func{T}"/> y lo transforma en failure result.
        /// </summary>
        /// <param name="onException">Action to perform if an exception has occurred.</param>
        public static async Task<Result<TValue>> Try<TValue>(Func<Task<TValue>> action,
                                                    string error = null,
                                                    Func<Exception, Task> onException = null)
        {
            try
            {
                // Same wrapping as the builder overload; only a throw produces a failure.
                var output = await action();
                return Success(output);
            }
            catch (FailureResultException e)
            {
                return e.AsFailureResult<TValue>();
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    await onException(ex);
                }
                // Falls back to the exception message when no error text was given.
                error ??= ex.Message;
                return Result.Failure<TValue>(error, ex);
            }
        }
    }

    /// <summary>
    /// Generic counterpart of Result that also carries a value. Its internal constructor is used by
    /// Result's factories and by both ConvertFailure methods. It converts implicitly to Result and
    /// to the task forms.
    /// </summary>
    [Serializable]
    public readonly struct Result<TValue> : ISerializable
    {
        /// <summary>
        /// As with Result, default(Result&lt;TValue&gt;) is a failure with a null error and a
        /// default value.
        /// </summary>
        readonly bool _isSuccess;
        /// <summary>
        /// Holds default(TValue) for failures, and Value exposes it only on a success.
        /// </summary>
        readonly TValue _value;
        readonly string _error;
        readonly Exception _exception;

        /// <summary>
        /// Returns true is the result is a success result.
        /// </summary>
        public bool IsSuccess => _isSuccess;

        public bool IsFailure => !_isSuccess;

        /// <summary>
        /// Performs no validation. The factories pass null error and exception with a success, and
        /// a default value with a failure.
        /// </summary>
        internal Result(TValue value, bool success, string error, Exception exception)
        {
            _value = value;
            _isSuccess = success;
            _error = error;
            _exception = exception;
        }

        /// <summary>
        /// Error and Exception throw on a success and Value throws on a failure, so callers must
        /// test IsSuccess before reading any of them.
        /// </summary>
        public string Error => IsSuccess ? throw new InvalidOperationException("Result is success") : _error;
        public Exception Exception => IsSuccess ? throw new InvalidOperationException("Result is success") : _exception;
        public TValue Value => IsSuccess ? _value : throw new InvalidOperationException("Result is not success");
        /// <summary>
        /// Drops the value but keeps the error text and exception. This lets a typed result feed
        /// code that expects a plain Result.
        /// </summary>
        public Result AsResult => IsSuccess ? Result.Success() : Result.Failure(_error, _exception);
        /// <summary>
        /// Wraps this result in an already completed task.
        /// </summary>
        public Task<Result<TValue>> AsAsyncResult => Task.FromResult(this);

        /// <summary>
        /// Lets a method declared to return Task&lt;Result&lt;TValue&gt;&gt; return a
        /// Result&lt;TValue&gt; directly, without being async.
        /// </summary>
        public static implicit operator Task<Result<TValue>>(in Result<TValue> result)
            => Task.FromResult(result);

        /// <summary>
        /// Goes through AsResult, so the value is discarded inside the resulting task.
        /// </summary>
        public static implicit operator Task<Result>(in Result<TValue> result)
            => Task.FromResult(result.AsResult);

        /// <summary>
        /// Hidden from editor completion. The branch reads Value only on success and Error only on
        /// failure, so formatting never hits their throws. Example: Success(5) formats as "Success
        /// (5)" and Failure("x") as "Failure (x)".
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override string ToString()
            => IsSuccess ? string.Format("Success ({0})", Value) : "Failure (" + Error + ")";

        /// <summary>
        /// Because this is implicit, any Result&lt;TValue&gt; can be passed where a Result is
        /// expected. Only the success flag, error and exception survive the conversion.
        /// </summary>
        public static implicit operator Result(in Result<TValue> result)
            => result.AsResult;

        /// <summary>
        /// Moves a failure to another value type, keeping its error and exception. Calling it on a
        /// success throws, since there is no K value to carry.
        /// </summary>
        public Result<K> ConvertFailure<K>() =>
                    IsSuccess
                        ? throw new InvalidOperationException("Result is success")
                        : new Result<K>(default, false, _error, _exception);

        /// <summary>
        /// Elevates the error to an <see cref="FailureResultException"/>.
        /// <exception cref="FailureResultException">Thrown when the result is a failure</exception>
        /// </summary>
        public void EnsureSuccess()
        {
            // Escalates a failure as FailureResultException, which any enclosing Try overload
            // turns back into a failure result.
            if (IsFailure)
            {
                throw new FailureResultException(this);
            }
        }

        /// <summary>
        /// Keys come from nameof, so renaming a field changes its serialized key. Data written
        /// under the old name can then no longer be read by the constructor below.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(nameof(_isSuccess), _isSuccess);
            info.AddValue(nameof(_error), _error);
            info.AddValue(nameof(_exception), _exception);
            // The value is stored even for failures, where it holds default(TValue).
            info.AddValue(nameof(_value), _value);
        }

        /// <summary>
        /// Reads back the four keys written by GetObjectData, with types matching how each was
        /// stored.
        /// </summary>
        Result(SerializationInfo info, StreamingContext context)
        {
            _isSuccess = info.GetBoolean(nameof(_isSuccess));
            _error = info.GetString(nameof(_error));
            _exception = (Exception)info.GetValue(nameof(_exception), typeof(Exception));
            // The stored object is requested as TValue and cast back to it.
            _value = (TValue)info.GetValue(nameof(_value), typeof(TValue));
        }
    }
}
