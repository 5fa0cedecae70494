// The engine behind the ChromiumWebBrowser stand-in: one headless Chromium ("chromium", or the CHROMIUM variable)
// with a single page, driven over the DevTools protocol through a websocket.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CefSharp.WinForms
{
    internal class DevToolsPage : IDisposable
    {
        private readonly Process _chromium;
        private readonly string _profileDir;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private volatile TaskCompletionSource<bool> _loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _nextId;
        private readonly Task _connected;

        private DevToolsPage(Process chromium, string profileDir)
        {
            _chromium = chromium;
            _profileDir = profileDir;
            _connected = Task.Run(ConnectAsync);
        }

        public static DevToolsPage Start()
        {
            var profileDir = Path.Combine(Path.GetTempPath(), "cefsharp-standin-" + Guid.NewGuid().ToString("N"));
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("CHROMIUM") ?? "chromium",
                "--headless --no-sandbox --disable-gpu --no-first-run --remote-debugging-port=0 " +
                "--user-data-dir=\"" + profileDir + "\" about:blank")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            var chromium = Process.Start(info);
            _ = chromium.StandardOutput.ReadToEndAsync();
            var page = new DevToolsPage(chromium, profileDir);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => page.Dispose();
            return page;
        }

        private async Task ConnectAsync()
        {
            // Chromium prints "DevTools listening on ws://HOST:PORT/devtools/browser/ID"; the page's own endpoint is listed beside it.
            string line;
            while ((line = await _chromium.StandardError.ReadLineAsync()) != null && !line.StartsWith("DevTools listening on "))
            {
            }
            if (line == null)
                throw new InvalidOperationException("chromium did not start its DevTools endpoint");
            _ = _chromium.StandardError.ReadToEndAsync();

            var browserUri = new Uri(line.Substring("DevTools listening on ".Length).Trim());
            string list;
            using (var web = new WebClient())
                list = await web.DownloadStringTaskAsync(new Uri("http://" + browserUri.Authority + "/json/list"));

            foreach (JObject target in JArray.Parse(list))
            {
                if ((string)target["type"] == "page")
                {
                    await _socket.ConnectAsync(new Uri((string)target["webSocketDebuggerUrl"]), CancellationToken.None);
                    break;
                }
            }
            _ = Task.Run(ReceiveAsync);
            await SendAsync("Page.enable", new JObject());
        }

        public async Task NavigateAsync(string url, int width, int height)
        {
            await _connected;
            await SendAsync("Emulation.setDeviceMetricsOverride", new JObject { ["width"] = width, ["height"] = height, ["deviceScaleFactor"] = 1, ["mobile"] = false });
            _loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await SendAsync("Page.navigate", new JObject { ["url"] = url });
            await _loaded.Task;
        }

        public async Task<JavascriptResponse> EvaluateAsync(string script, TimeSpan? timeout)
        {
            await _connected;
            var evaluation = SendAsync("Runtime.evaluate", new JObject { ["expression"] = script, ["returnByValue"] = true });
            if (timeout.HasValue && await Task.WhenAny(evaluation, Task.Delay(timeout.Value)) != evaluation)
                throw new TaskCanceledException("script timed out");

            var answer = await evaluation;
            var exception = answer["exceptionDetails"];
            if (exception != null)
                return new JavascriptResponse { Success = false, Message = (string)(exception["exception"]?["description"] ?? exception["text"]) };

            var value = answer["result"]?["value"];
            return new JavascriptResponse { Success = true, Result = value is JValue plain ? plain.Value : value?.ToObject<object>() };
        }

        private async Task<JObject> SendAsync(string method, JObject parameters)
        {
            var id = Interlocked.Increment(ref _nextId);
            var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = answer;
            var bytes = Encoding.UTF8.GetBytes(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString(Newtonsoft.Json.Formatting.None));
            await _sendLock.WaitAsync();
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
            return await answer.Task;
        }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    var part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage)
                        continue;

                    var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    if (json["id"] != null && _pending.TryRemove((int)json["id"], out var answer))
                    {
                        if (json["error"] != null)
                            answer.SetException(new InvalidOperationException((string)json["error"]["message"]));
                        else
                            answer.SetResult((JObject)json["result"]);
                    }
                    else if ((string)json["method"] == "Page.loadEventFired")
                    {
                        _loaded.TrySetResult(true);
                    }
                }
            }
            catch (Exception e)
            {
                foreach (var answer in _pending.Values)
                    answer.TrySetException(e);
            }
        }

        public void Dispose()
        {
            try
            {
                if (!_chromium.HasExited)
                    _chromium.Kill();
                _chromium.WaitForExit(5000);
                Directory.Delete(_profileDir, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
