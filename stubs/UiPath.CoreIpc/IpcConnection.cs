// Stand-in for the maker's IPC library that 004 calls: one connection that carries calls both ways,
// requests to the other side and requests from it to the local service (callbacks), with cancellation.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace UiPath.CoreIpc
{
    internal sealed class IpcConnection : IDisposable
    {
        private readonly Stream _stream;
        private readonly IpcSerializer _serializer;
        private readonly ILogger _logger;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<object>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<object>>();
        private readonly ConcurrentDictionary<int, CancellationTokenSource> _incoming = new ConcurrentDictionary<int, CancellationTokenSource>();
        private int _lastId;
        private volatile bool _disposed;

        public IpcConnection(Stream stream, IpcSerializer serializer, ILogger logger)
        {
            _stream = stream;
            _serializer = serializer;
            _logger = logger;
        }

        public Type LocalContract { get; set; }

        public object LocalService { get; set; }

        public Task Completion { get; private set; }

        public IpcConnection Start()
        {
            Completion = Task.Run(ReadLoop);
            return this;
        }

        public async Task<object> Call(string method, object[] args, CancellationToken cancellation, TimeSpan timeout)
        {
            var id = Interlocked.Increment(ref _lastId);
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = completion;

            using var timeoutSource = new CancellationTokenSource(timeout);
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeoutSource.Token);
            using (linkedSource.Token.Register(() =>
                   {
                       if (!_pending.TryRemove(id, out _))
                           return;
                       if (cancellation.IsCancellationRequested)
                           completion.TrySetCanceled(cancellation);
                       else
                           completion.TrySetException(new TimeoutException($"'{method}' timed out after {timeout}"));
                       _ = Send(new IpcMessage { Id = id, Kind = IpcMessageKind.Cancel });
                   }))
            {
                try
                {
                    await Send(new IpcMessage { Id = id, Kind = IpcMessageKind.Request, Method = method, Payload = _serializer.Serialize(args) });
                }
                catch
                {
                    _pending.TryRemove(id, out _);
                    throw;
                }

                return await completion.Task;
            }
        }

        private async Task Send(IpcMessage message)
        {
            var frame = _serializer.Serialize(message);
            await _writeLock.WaitAsync();
            try
            {
                await _serializer.WriteFrame(_stream, frame);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task ReadLoop()
        {
            try
            {
                byte[] frame;
                while (!_disposed && (frame = await _serializer.ReadFrame(_stream)) != null)
                {
                    var message = (IpcMessage)_serializer.Deserialize(frame);
                    switch (message.Kind)
                    {
                        case IpcMessageKind.Request:
                            _ = Task.Run(() => HandleRequest(message));
                            break;
                        case IpcMessageKind.Response:
                            if (_pending.TryRemove(message.Id, out var completion))
                                Complete(completion, message);
                            break;
                        case IpcMessageKind.Cancel:
                            if (_incoming.TryGetValue(message.Id, out var cancellation))
                                cancellation.Cancel();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_disposed)
                    _logger?.LogError(ex, "IPC connection failed");
            }
            finally
            {
                foreach (var id in _pending.Keys.ToArray())
                {
                    if (_pending.TryRemove(id, out var completion))
                        completion.TrySetException(new IOException("IPC connection closed"));
                }
            }
        }

        private void Complete(TaskCompletionSource<object> completion, IpcMessage response)
        {
            try
            {
                var value = response.Payload == null ? null : _serializer.Deserialize(response.Payload);
                if (response.IsError)
                    completion.TrySetException((Exception)value);
                else
                    completion.TrySetResult(value);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }

        private async Task HandleRequest(IpcMessage request)
        {
            using var cancellation = new CancellationTokenSource();
            _incoming[request.Id] = cancellation;
            object result = null;
            Exception error = null;
            try
            {
                var method = new[] { LocalContract }.Concat(LocalContract?.GetInterfaces() ?? Type.EmptyTypes)
                    .Where(type => type != null)
                    .Select(type => type.GetMethod(request.Method))
                    .FirstOrDefault(x => x != null);
                if (method is null || LocalService is null)
                    throw new MissingMethodException($"No IPC endpoint '{request.Method}' on this side");

                var args = (object[])_serializer.Deserialize(request.Payload);
                var parameters = method.GetParameters();
                for (var i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(CancellationToken))
                        args[i] = cancellation.Token;
                }

                var returned = method.Invoke(LocalService, args);
                if (returned is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty(nameof(Task<object>.Result)).GetValue(task) : null;
                }
                else
                {
                    result = returned;
                }
            }
            catch (TargetInvocationException ex)
            {
                error = ex.InnerException;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                _incoming.TryRemove(request.Id, out _);
            }

            var response = new IpcMessage { Id = request.Id, Kind = IpcMessageKind.Response, IsError = error != null };
            try
            {
                var value = error ?? result;
                response.Payload = value == null ? null : _serializer.Serialize(value);
            }
            catch (Exception ex)
            {
                response.IsError = true;
                response.Payload = _serializer.Serialize(new Exception($"'{request.Method}' answer could not be sent: {ex.Message}; {error}"));
            }

            try
            {
                await Send(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Failed to answer IPC call '{request.Method}'");
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _stream.Dispose();
        }
    }

    internal enum IpcMessageKind
    {
        Request,
        Response,
        Cancel,
    }

    [Serializable]
    internal sealed class IpcMessage
    {
        public int Id;
        public IpcMessageKind Kind;
        public string Method;
        public bool IsError;
        public byte[] Payload;
    }
}
