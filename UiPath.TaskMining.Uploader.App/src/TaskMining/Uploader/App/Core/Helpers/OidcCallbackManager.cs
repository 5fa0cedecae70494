using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace TaskMining.Uploader.App.Core.Helpers
{
    /// <summary>
    /// Carries the identity server's answer from the copy of the app that the browser starts (exe --oidc=answer) to the
    /// copy waiting for it, over a named pipe named after the sign-in's OIDC state.
    /// </summary>
    public class OidcCallbackManager
    {
        private const string PipeNamePrefix = "TaskMiningUploaderOidc-";
        private const int ClientConnectTimeoutMilliseconds = 10000;

        private readonly string _pipeName;

        public OidcCallbackManager(string state)
        {
            _pipeName = PipeNamePrefix + state;
        }

        /// <summary>
        /// Waits for the other copy and returns the URL it hands over.
        /// </summary>
        public async Task<string> RunServer()
        {
            using (var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                await server.WaitForConnectionAsync().ConfigureAwait(false);
                using (var reader = new StreamReader(server))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Hands the URL to the waiting copy.
        /// </summary>
        public async Task RunClient(string rawResponse)
        {
            using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.Asynchronous))
            {
                await client.ConnectAsync(ClientConnectTimeoutMilliseconds).ConfigureAwait(false);
                using (var writer = new StreamWriter(client))
                {
                    await writer.WriteAsync(rawResponse).ConfigureAwait(false);
                }
            }
        }
    }
}
