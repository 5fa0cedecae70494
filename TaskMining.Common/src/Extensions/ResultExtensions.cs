/*
 * Chains Result steps so that each next step runs only after a success, while a failure passes
 * through unchanged with its error and exception. The Task overloads await the earlier result
 * first and then apply the same rule. IfSuccess and IfFailure run side actions and return the same
 * result, so they can sit inside a chain. Ensure, Return and ConvertFailure adjust a result at the
 * end of a chain. The file also holds two general helpers, a KeyValuePair deconstructor and an
 * enum attribute lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TaskMining.Common.Extensions
{
    public static class ResultExtensions
    {
        public static Result Then(this Result result, Func<Result> next)
            => result.IsSuccess ? next() : result;

        /// <summary>
        /// A plain Result can't be returned as a Result&lt;T&gt;, so a failure is rebuilt as a
        /// Result&lt;T&gt; with the same error and exception.
        /// </summary>
        public static Result<T> Then<T>(this Result result, Func<Result<T>> next)
            => result.IsSuccess ? next() : Result.Failure<T>(result.Error, result.Exception);

        public static Task<Result> Then(this Result result, Func<Task<Result>> next)
            => result.IsSuccess ? next() : Task.FromResult(result);

        public static Result<U> Then<T, U>(this Result<T> result, Func<T, Result<U>> next)
            => result.IsSuccess ? next(result.Value) : result.ConvertFailure<U>();

        public static Result Then<T>(this Result<T> result, Func<T, Result> next)
            => result.IsSuccess ? next(result.Value) : result.AsResult;

        public static Task<Result> Then<T>(this Result<T> result, Func<T, Task<Result>> next)
            => result.IsSuccess ? next(result.Value) : Task.FromResult(result.AsResult);

        /// <summary>
        /// ConfigureAwait(false) lets the rest of the chain resume on any thread instead of the
        /// caller's synchronization context.
        /// </summary>
        public static async Task<Result> Then(this Task<Result> task, Func<Result> next)
            => (await task.ConfigureAwait(false)).Then(next);

        public static async Task<Result> Then(this Task<Result> task, Func<Task<Result>> next)
        {
            var result = await task.ConfigureAwait(false);
            // next() is called only on success, so its task is never even started after a failure.
            return result.IsSuccess ? await next().ConfigureAwait(false) : result;
        }

        /// <summary>
        /// Both branches are required and only one of them runs; IsSomething chooses the branch.
        /// </summary>
        public static Result Then<T>(this Maybe<T> maybe, Func<T, Result> some, Func<Result> nothing) where T : class
            => maybe.IsSomething ? some(maybe.Value) : nothing();

        public static Result IfSuccess(this Result result, Action action)
        {
            if (result.IsSuccess)
            {
                action();
            }

            return result;
        }

        public static Result<T> IfSuccess<T>(this Result<T> result, Action<T> action)
        {
            if (result.IsSuccess)
            {
                action(result.Value);
            }

            return result;
        }

        /// <summary>
        /// Use this form when the action does not need the value; the Result&lt;T&gt; is returned
        /// unchanged.
        /// </summary>
        public static Result<T> IfSuccess<T>(this Result<T> result, Action action)
        {
            if (result.IsSuccess)
            {
                action();
            }

            return result;
        }

        public static async Task<Result> IfSuccess(this Task<Result> task, Action action)
            => (await task.ConfigureAwait(false)).IfSuccess(action);

        public static Result IfFailure(this Result result, Action<string, Exception> action)
        {
            if (result.IsFailure)
            {
                action(result.Error, result.Exception);
            }

            return result;
        }

        public static Result<T> IfFailure<T>(this Result<T> result, Action<string, Exception> action)
        {
            if (result.IsFailure)
            {
                action(result.Error, result.Exception);
            }

            return result;
        }

        public static async Task<Result> IfFailure(this Task<Result> task, Action<string, Exception> action)
            => (await task.ConfigureAwait(false)).IfFailure(action);

        /// <summary>
        /// The condition is evaluated only on success; if it is false, the result becomes a failure
        /// with this error and no exception. An existing failure is returned as is and the
        /// condition is never called.
        /// </summary>
        public static Result Ensure(this Result result, Func<bool> condition, string error)
            => result.IsSuccess && !condition() ? Result.Failure(error) : result;

        public static Result<T> Return<T>(this Result result, T value)
            => result.IsSuccess ? Result.Success(value) : Result.Failure<T>(result.Error, result.Exception);

        /// <summary>
        /// convert receives the failure's error and exception and may return any Result, including
        /// a success; a success skips convert.
        /// </summary>
        public static Result ConvertFailure(this Result result, Func<string, Exception, Result> convert)
            => result.IsFailure ? convert(result.Error, result.Exception) : result;

        public static Result<T> AsResult<T>(this T value) => Result.Success(value);

        /// <summary>
        /// Lets code write foreach (var (key, value) in dictionary).
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        /// <summary>
        /// Looks up the enum member's field by its ToString() name, without inheritance. For an
        /// undefined value such as (SomeEnum)42, ToString() gives "42", no field matches and the
        /// result is null. A flags combination such as "A, B" has no single field either and also
        /// gives null.
        /// </summary>
        public static TAttribute GetAttribute<TAttribute>(this Enum value) where TAttribute : Attribute
            => value.GetType().GetField(value.ToString())?
                .GetCustomAttributes(typeof(TAttribute), false)
                .OfType<TAttribute>()
                .FirstOrDefault();
    }
}
