/*
 * Checks the Result helpers. Then and Combine stop at the first failure and pass its error and
 * exception on. Try turns thrown exceptions, including failures rethrown by EnsureSuccess, into
 * failed Results.
 */
using System;
using System.Threading.Tasks;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using Xunit;

namespace Program.Tests.Common
{
    public class ResultExtensionsTests
    {
        [Fact]
        public async Task ThenShortCircuitsOnFailureAndCarriesTheError()
        {
            var calls = 0;
            var failure = new InvalidOperationException("boom");

            var result = Result.Success()
                .Then(() => { calls++; return Result.Failure("first", failure); })
                .Then(() => { calls++; return Result.Success(); });
            // Then into a typed Result keeps the failure's exception object.
            var typed = result.Then(() => Result.Success(5));
            var asyncResult = await Result.Combine(() => Result.Success().AsAsyncResult, () => Task.FromResult(Result.Failure("second")),
                () => { calls++; return Result.Success().AsAsyncResult; });

            // Only the first Then lambda ran: the second Then and the third Combine step were
            // skipped, so calls is 1.
            Assert.Equal(1, calls);
            Assert.Equal("first", result.Error);
            Assert.Same(failure, typed.Exception);
            Assert.Equal("second", asyncResult.Error);
        }

        [Fact]
        public async Task TryCapturesExceptionsAndFailureResults()
        {
            var thrown = Result.Try(() => throw new ArgumentException("bad"), "wrapped");
            var nested = Result.Try(() => Result.Failure("inner").EnsureSuccess());
            var asyncThrown = await Result.Try(async () => { await Task.Yield(); throw new TimeoutException("late"); });

            // An explicit message replaces the exception's. Without one, as in the nested and
            // async cases, Error carries the failure's own message.
            Assert.Equal("wrapped", thrown.Error);
            Assert.IsType<ArgumentException>(thrown.Exception);
            Assert.Equal("inner", nested.Error);
            Assert.Equal("late", asyncThrown.Error);
        }
    }
}
