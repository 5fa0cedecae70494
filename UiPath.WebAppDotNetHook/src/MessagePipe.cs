/*
 * Serves a named pipe on a background thread, one client at a time, reading request lines and
 * writing one answer line for each. Each request is passed to the handler through the
 * synchronization context captured when the pipe was built, and the pipe thread blocks until the
 * answer is ready. Handler exceptions become a Fail answer, so the client always gets a line.
 * EnsureMessagingIsActive starts the server thread and starts it again once it has ended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// Named-pipe server of WebApp. A client writes one request per line (UTF-8 JSON) and reads one answer
    /// line for each. Each request is handled on the thread that created the pipe (the thread that owns the
    /// application's windows and browsers); the pipe's own thread only reads and writes.
    /// </summary>
    internal class MessagePipe
    {
        private readonly Func<string, Task<string>> _requestHandler;
        /// <summary>
        /// Captured in the constructor, so the pipe must be created on the thread whose context
        /// should run the handler; null when that thread has none.
        /// </summary>
        private readonly SynchronizationContext _ownerContext;
        private readonly object _lock = new object();
        private Thread _serverThread;

        public MessagePipe(Func<string, Task<string>> requestHandler)
        {
            _requestHandler = requestHandler;
            _ownerContext = SynchronizationContext.Current;
            // Contains the process id, so each process gets its own endpoint.
            PipeEndpointName = "UiPath.WebAppDotNetHook_" + Process.GetCurrentProcess().Id;
        }

        public string PipeEndpointName { get; }

        /// <summary>
        /// Starts the server thread, or starts it again if it has stopped.
        /// </summary>
        public void EnsureMessagingIsActive()
        {
            // The lock keeps two concurrent callers from starting two server threads.
            lock (_lock)
            {
                if (_serverThread != null && _serverThread.IsAlive)
                    return;

                _serverThread = new Thread(Serve) { IsBackground = true, Name = PipeEndpointName };
                _serverThread.Start();
            }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Only one server instance is allowed, so one client is served at a time; when
                    // it leaves, the instance is disposed and a new one waits for the next client.
                    using (var pipe = new NamedPipeServerStream(PipeEndpointName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                    {
                        pipe.WaitForConnection();
                        try
                        {
                            var encoding = new UTF8Encoding(false);
                            var reader = new StreamReader(pipe, encoding);
                            var writer = new StreamWriter(pipe, encoding) { AutoFlush = true };
                            string request;
                            // ReadLine gives null when the client closes its end; each answer is
                            // written before the next read, so answers come back in request order.
                            while ((request = reader.ReadLine()) != null)
                            {
                                writer.WriteLine(HandleOnOwnerThread(request));
                            }
                        }
                        catch (IOException e)
                        {
                            // An IOException ends only this connection; any other exception leaves
                            // the loop and the thread ends until the next EnsureMessagingIsActive.
                            Logger.DTWarning("MessagePipe - client connection ended: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e) when (!(e is ThreadAbortException))
            {
                Logger.DTError("MessagePipe stopped: " + e.Message);
            }
        }

        private string HandleOnOwnerThread(string request)
        {
            var answer = new TaskCompletionSource<string>();
            // Both branches set the result, so the blocked pipe thread is released whether the
            // handler succeeds or throws.
            SendOrPostCallback handle = async _ =>
            {
                try
                {
                    answer.SetResult(await _requestHandler(request));
                }
                catch (Exception e)
                {
                    Logger.DTError("MessagePipe - request failed: " + e.Message);
                    answer.SetResult($"{{ \"resultCode\" : {(int)RequestResultCode.Fail}, \"resultJson\" : \"\"}}");
                }
            };

            // Post queues the handler on the owner thread; with no context it runs right away on
            // the pipe thread.
            if (_ownerContext != null)
                _ownerContext.Post(handle, null);
            else
                handle(null);

            // Blocks the pipe thread until the handler has set the answer.
            return answer.Task.Result;
        }
    }
}
