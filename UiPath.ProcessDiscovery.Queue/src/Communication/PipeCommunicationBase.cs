/*
 * Runs a named-pipe server that both receives and sends length-prefixed JSON messages over one
 * shared pipe. Initialize starts two loops: the reader parses each incoming frame first as T,
 * raising DataReceived, and otherwise as a QueueMessage for the message processor. The writer
 * waits on MessagesWaiter, drains the Messages queue that subclasses fill, and writes each entry
 * as a frame. Both loops go through EnsureConnectionEstablished, which under one lock creates the
 * pipe and waits for a client. Either loop closes the shared pipe after a failure, so the next
 * pass reconnects. On Unix the pipe is byte mode without drain waits, and frame boundaries come
 * only from the length header.
 */
#nullable enable
using Nito.AsyncEx;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using TaskMining.Common;

using UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue.Communication
{
    [ExcludeFromCodeCoverage]
    public class PipeCommunicationBase<T> where T : class
    {
        // Mono on Unix has byte-mode pipes only and no WaitForPipeDrain
        private static readonly bool ByteModeOnly = Environment.OSVersion.Platform == PlatformID.Unix;

        private readonly ILogger<PipeCommunicationBase<T>> _logger;
        /// <summary>
        /// Shared by the reader and writer loops; null until the first connection and again after
        /// ClosePipe.
        /// </summary>
        private NamedPipeServerStream _pipe = null!;

        private readonly IPipesMessageProcessor _messageProcessor;
        /// <summary>
        /// Serializes connection checks so the two loops cannot each create a pipe at the same
        /// moment.
        /// </summary>
        private readonly AsyncLock _connectionCheckLock = new AsyncLock();
        /// <summary>
        /// Starts with an empty handler, so Invoke never meets a null delegate.
        /// </summary>
        public event EventHandler<T> DataReceived = (_, __) => { };
        /// <summary>
        /// Serialized outgoing frames, filled by subclasses; each enqueue must be followed by
        /// MessagesWaiter.Set to wake the writer loop.
        /// </summary>
        protected readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

        protected readonly AsyncManualResetEvent MessagesWaiter = new AsyncManualResetEvent();

        public PipeCommunicationBase(IPipesMessageProcessor messageProcessor, ILogger<PipeCommunicationBase<T>> logger)
        {
            _logger = logger;
            _messageProcessor = messageProcessor;
        }

        public Result Initialize()
        {
            return Result.Try(() =>
            {
                var cancellation = new CancellationTokenSource();

                Task.Factory.StartNew(() => DoPipeCommunication(cancellation.Token),
                    cancellation.Token,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);

                Task.Factory.StartNew(() => DoOutPipeCommunication(cancellation.Token),
                    cancellation.Token,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            });
        }

        /// <summary>
        /// Reads one frame per pass; a read exception closes the pipe, and the next pass reconnects
        /// and keeps reading.
        /// </summary>
        private async Task DoPipeCommunication(CancellationToken cancellation)
        {
            do
            {
                if (cancellation.IsCancellationRequested)
                {
                    break;
                }

                await EnsureConnectionEstablished();

                try
                {
                    var messageMaybe = await WaitForMessage();

                    if (messageMaybe.IsSomething)
                    {
                        // Trailing NUL characters are removed before the text is parsed as JSON.
                        var message = messageMaybe.Value.TrimEnd(char.MinValue);

                        _logger.LogDebug($"Received message: '{message}'");

                        // T is tried first; a required property on each model makes JSON of the
                        // other kind fail here and fall through to the QueueMessage attempt.
                        if (TryDeserializeObject(message, out T receivedData))
                        {
                            DataReceived.Invoke(this, receivedData);
                            continue;
                        }

                        if (TryDeserializeObject(message, out QueueMessage receivedMessage))
                        {
                            _messageProcessor.Process(receivedMessage);
                        }
                    }
                }
                catch (Exception)
                {
                    ClosePipe(ref _pipe);
                }
            } while (!cancellation.IsCancellationRequested);
        }

        /// <summary>
        /// Sleeps until a producer sets MessagesWaiter, then writes every queued message over the
        /// shared pipe.
        /// </summary>
        private async Task DoOutPipeCommunication(CancellationToken cancellation)
        {
            do
            {
                if (cancellation.IsCancellationRequested)
                {
                    break;
                }

                await MessagesWaiter.WaitAsync(cancellation);
                // Resetting before draining keeps any Set made during the drain, so a message
                // enqueued mid-loop wakes the next pass instead of waiting unseen.
                MessagesWaiter.Reset();

                try
                {
                    while (true)
                    {
                        if (!Messages.TryDequeue(out string messageToWrite) || cancellation.IsCancellationRequested)
                        {
                            break;
                        }

                        await EnsureConnectionEstablished();

                        _logger.LogDebug($"Sending message: '{messageToWrite}'");

                        var result = await WriteMessage(messageToWrite);

                        if (!result.IsSuccess)
                        {
                            // The message was already dequeued, so a failed write is not retried;
                            // only the pipe is dropped for a reconnect.
                            ClosePipe(ref _pipe);
                        }
                    }
                }
                catch
                {
                    ClosePipe(ref _pipe);
                }
            } while (!cancellation.IsCancellationRequested);
        }

        /// <summary>
        /// Frames a message as a 4-byte Int32 length in machine byte order followed by the UTF-8
        /// body; for "{}" the header holds 2, so 6 bytes are written in one call.
        /// </summary>
        private Task<Result> WriteMessage(string message)
        {
            return Result.Try(async () =>
            {
                // The header counts UTF-8 bytes, not characters, which is what the reader uses to
                // size its reads.
                var dataArray = Encoding.UTF8.GetBytes(message);
                var fullMessage = BitConverter.GetBytes(dataArray.Length)
                    .Concat(dataArray)
                    .ToArray();

                await _pipe.WriteAsync(fullMessage, 0, fullMessage.Length);

                await _pipe.FlushAsync();

                //Block execution until all data is written
                if (!ByteModeOnly)
                    _pipe.WaitForPipeDrain();
            });
        }

        /// <summary>
        /// Parses one frame and returns Nothing for an empty read, a runt header or a negative
        /// length. In message mode it discards the rest of such a pipe message so the next read
        /// starts on a fresh frame.
        /// </summary>
        private async Task<Maybe<string>> WaitForMessage()
        {
            // At least 4 bytes are needed for the header even if the pipe reports a smaller
            // in-buffer size.
            var buffer = new byte[Math.Max(4, _pipe.InBufferSize)];

            var bytesRead = await _pipe.ReadAsync(buffer, 0, 4);

            if (bytesRead == 0)
            {
                // a byte-mode pipe stays "connected" after the client left: drop it
                if (ByteModeOnly)
                    throw new EndOfStreamException();
                return Maybe<string>.Nothing;
            }

            // In byte mode the 4 header bytes can arrive in pieces, so reading continues until all
            // 4 are in; an end of stream here throws and the caller drops the pipe.
            while (ByteModeOnly && bytesRead < 4)
            {
                var headerRead = await _pipe.ReadAsync(buffer, bytesRead, 4 - bytesRead);
                if (headerRead == 0)
                    throw new EndOfStreamException();
                bytesRead += headerRead;
            }

            // Only message mode can get here with fewer than 4 bytes: the pipe message was shorter
            // than a header, so its remainder is skipped.
            if (bytesRead < 4)
            {
                while (!_pipe.IsMessageComplete)
                {
                    await _pipe.ReadAsync(buffer, 0, buffer.Length);
                }

                return Maybe<string>.Nothing;
            }

            var messageLength = BitConverter.ToInt32(buffer, 0);

            if (messageLength < 0)
            {
                while (!_pipe.IsMessageComplete)
                {
                    await _pipe.ReadAsync(buffer, 0, buffer.Length);
                }

                return Maybe<string>.Nothing;
            }

            using var messageStream = new MemoryStream();

            // With a length of 10 and a 4096-byte buffer, one read asks for 10 bytes; a length of
            // 0 breaks at once and yields an empty string.
            var bytesToReadLeft = messageLength;
            do
            {
                if (bytesToReadLeft == 0)
                {
                    break;
                }

                bytesRead = await _pipe.ReadAsync(buffer, 0, Math.Min(bytesToReadLeft, buffer.Length));

                // The connection closed mid-body, so the bytes read so far are returned as a
                // partial message.
                if (bytesRead == 0)
                {
                    break;
                }

                bytesToReadLeft -= bytesRead;

                await messageStream.WriteAsync(buffer, 0, bytesRead);
            } while (ByteModeOnly || !_pipe.IsMessageComplete);

            // GetBuffer avoids a copy, but its array can be larger than the data, so only Length
            // bytes are decoded.
            return Encoding.UTF8.GetString(messageStream.GetBuffer(), 0, (int)messageStream.Length);
        }

        /// <summary>
        /// Returns at once when the shared pipe is connected; otherwise it closes the stale pipe
        /// and creates a new server instance for a client. Up to 10 attempts are made, the delay
        /// after attempt n being n seconds (1 s up to 10 s, 55 s in all), before a TimeoutException
        /// is thrown.
        /// </summary>
        private async Task EnsureConnectionEstablished()
        {
            using (await _connectionCheckLock.LockAsync())
            {
                if (_pipe != null)
                {
                    if (_pipe.IsConnected)
                    {
                        return;
                    }

                    ClosePipe(ref _pipe);
                }

                var attempt = 1;

                do
                {
                    try
                    {
                        _pipe = new NamedPipeServerStream(QueueConstants.QueueStatusNamedPipeName,
                            PipeDirection.InOut,
                            NamedPipeServerStream.MaxAllowedServerInstances,
                            ByteModeOnly ? PipeTransmissionMode.Byte : PipeTransmissionMode.Message,
                            PipeOptions.Asynchronous);

                        // Waits without a timeout or token; the lock is held meanwhile, so the
                        // other loop blocks until a client connects.
                        await _pipe.WaitForConnectionAsync();

                        _logger.LogInformation(
                            "Established communication channel with recorder via pipe 'uipath-task-mining-status-pipe'");

                        return;
                    }
                    catch (Exception e)
                    {
                        var delay = TimeSpan.FromSeconds(attempt);

                        _logger.LogError(e, $"Failed to establish communication channel with recorder, attempt {attempt}/10... Retrying in {delay.TotalSeconds}s");

                        await Task.Delay(delay);
                    }
                } while (attempt++ < 10);

                throw new TimeoutException("Failed to establish communication channel along multiple attempts");
            }
        }

        /// <summary>
        /// Takes the field by ref so the shared _pipe is set to null in every path, which makes the
        /// next EnsureConnectionEstablished build a fresh pipe.
        /// </summary>
        private void ClosePipe(ref NamedPipeServerStream pipe)
        {
            if (pipe != null)
            {
                if (!pipe.IsConnected)
                {
                    pipe.Dispose();
                    pipe = null!;
                    return;
                }

                try
                {
                    // On Windows this waits for the client to read what was written before
                    // disconnecting; any exception from the drain, disconnect or dispose is
                    // swallowed.
                    if (!ByteModeOnly)
                        pipe.WaitForPipeDrain();
                    pipe.Disconnect();
                    pipe.Dispose();
                }
                catch
                {
                }
            }

            pipe = null!;
        }

        /// <summary>
        /// Any exception from JsonConvert, including a missing required property, turns into false
        /// with a default result.
        /// </summary>
        private bool TryDeserializeObject<TObj>(string json, out TObj result) where TObj : class
        {
            try
            {
                result = JsonConvert.DeserializeObject<TObj>(json)!;

                return true;
            }
            catch
            {
                result = default!;

                return false;
            }
        }
    }
}
