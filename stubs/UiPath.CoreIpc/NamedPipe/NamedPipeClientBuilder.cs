// Stand-in for the maker's IPC library that 004 calls, named-pipe part: the client side, which connects to a named pipe
// on its first call and serves the callback instance to the server over the same pipe.
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace UiPath.CoreIpc.NamedPipe
{
    public class NamedPipeClientBuilder<TContract, TCallback> where TContract : class where TCallback : class
    {
        private const int ConnectTimeoutMilliseconds = 30000;

        private readonly string _pipeName;
        private readonly IServiceProvider _serviceProvider;
        private TCallback _callback;
        private ILogger _logger;
        private TimeSpan _requestTimeout = TimeSpan.FromSeconds(40);

        public NamedPipeClientBuilder(string pipeName, IServiceProvider serviceProvider)
        {
            _pipeName = pipeName;
            _serviceProvider = serviceProvider;
        }

        public NamedPipeClientBuilder<TContract, TCallback> CallbackInstance(TCallback callback)
        {
            _callback = callback;
            return this;
        }

        public NamedPipeClientBuilder<TContract, TCallback> Logger(ILogger logger)
        {
            _logger = logger;
            return this;
        }

        public NamedPipeClientBuilder<TContract, TCallback> RequestTimeout(TimeSpan timeout)
        {
            _requestTimeout = timeout;
            return this;
        }

        /// <returns>A proxy implementing <typeparamref name="TContract"/> and <see cref="IDisposable"/> (closes the pipe).</returns>
        public TContract Build()
        {
            var client = new Client(_pipeName, _serviceProvider.GetRequiredService<IpcSerializer>(), _callback, _logger);
            return IpcProxy.Create<TContract>(client.Connect, _requestTimeout, client);
        }

        private sealed class Client : IDisposable
        {
            private readonly string _pipeName;
            private readonly IpcSerializer _serializer;
            private readonly TCallback _callback;
            private readonly ILogger _logger;
            private readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1, 1);
            private IpcConnection _connection;

            public Client(string pipeName, IpcSerializer serializer, TCallback callback, ILogger logger)
            {
                _pipeName = pipeName;
                _serializer = serializer;
                _callback = callback;
                _logger = logger;
            }

            public async Task<IpcConnection> Connect(CancellationToken cancellation)
            {
                await _connectLock.WaitAsync(cancellation);
                try
                {
                    if (_connection == null || _connection.Completion.IsCompleted)
                    {
                        _connection?.Dispose();
                        var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                        try
                        {
                            await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellation);
                        }
                        catch
                        {
                            pipe.Dispose();
                            throw;
                        }

                        _connection = new IpcConnection(pipe, _serializer, _logger) { LocalContract = typeof(TCallback), LocalService = _callback }.Start();
                    }

                    return _connection;
                }
                finally
                {
                    _connectLock.Release();
                }
            }

            public void Dispose() => _connection?.Dispose();
        }
    }
}
