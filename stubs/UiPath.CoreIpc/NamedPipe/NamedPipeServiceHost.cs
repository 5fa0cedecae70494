// Stand-in for the maker's IPC library that 004 calls, named-pipe part: the server side, which serves one client on a named pipe
// and hands the service a proxy for calling the client's callbacks over the same pipe.
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace UiPath.CoreIpc.NamedPipe
{
    public class NamedPipeServiceHost<TContract, TCallback> where TContract : class where TCallback : class
    {
        private readonly string _pipeName;
        private readonly IServiceProvider _serviceProvider;
        private readonly Func<TCallback, TContract> _serviceFactory;
        private readonly ILogger _logger;

        public NamedPipeServiceHost(string pipeName, IServiceProvider serviceProvider, Func<TCallback, TContract> serviceFactory, ILogger logger = null)
        {
            _pipeName = pipeName;
            _serviceProvider = serviceProvider;
            _serviceFactory = serviceFactory;
            _logger = logger;
        }

        /// <summary>Waits for a client, serves it and completes when it disconnects.</summary>
        public async Task RunAsync(CancellationToken cancellation = default)
        {
            var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            using var connection = new IpcConnection(pipe, _serviceProvider.GetRequiredService<IpcSerializer>(), _logger) { LocalContract = typeof(TContract) };
            await pipe.WaitForConnectionAsync(cancellation);

            var callback = IpcProxy.Create<TCallback>(_ => Task.FromResult(connection), Timeout.InfiniteTimeSpan, null);
            connection.LocalService = _serviceFactory(callback);
            using (cancellation.Register(connection.Dispose))
            {
                await connection.Start().Completion;
            }
        }
    }
}
