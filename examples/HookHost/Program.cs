/*
 * Hosts an embedded Chromium browser in a WinForms form and, once the page has loaded, exercises
 * the hooks in this same process. It loads the managed hook through reflection and calls
 * Initialize, then uses the native export to run web-hook methods with VARIANT arguments, reading
 * ref values back into the argument arrays. With the browser id and window found from the
 * browser's center point, it sends each request line over the web hook's pipe on a pool thread and
 * prints the answers, then calls Cleanup and closes the form. Errors are printed to standard error
 * and also end the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using Newtonsoft.Json;

namespace HookHost
{
    /// <summary>
    /// Does the host's part for the in-process hooks: a WinForms application with an embedded browser, into which
    /// the managed hook (005) is loaded as the native injector loads it; through the native side's callback it starts
    /// the web hook (015), then sends the requests of a file on 015's pipe and prints the answers.
    /// Usage: HookHost [page.html] [requests.txt]. A request line is "messageId inputJson" (sent for the browser found)
    /// or a whole JSON request; $browserId and $browserWnd are replaced.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // A relative page path is resolved against the working directory and then turned into
            // a file URI for the browser.
            var page = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(dir, "page.html"));
            // All request lines are read at start, so a missing file fails before the form opens.
            var requests = File.ReadAllLines(args.Length > 1 ? args[1] : Path.Combine(dir, "requests.txt"));
            // Unhandled exceptions on the UI thread are printed and end the message loop.
            Application.ThreadException += (s, e) =>
            {
                Console.Error.WriteLine("failed: " + e.Exception);
                Application.Exit();
            };
            Application.Run(new HostForm(new Uri(page).AbsoluteUri, requests));
        }
    }

    class HostForm : Form
    {
        private const string WebHookType = "UiPath.WebAppDotNetHook.BasicInterop";
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string WebHookPath = Path.Combine(Dir, "UiPath.WebAppDotNetHook.dll");
        private readonly ChromiumWebBrowser _browser;
        private readonly string[] _requests;

        public HostForm(string url, string[] requests)
        {
            _requests = requests;
            Text = "HookHost";
            StartPosition = FormStartPosition.Manual;
            Location = new Point(20, 20);
            ClientSize = new Size(1000, 720);
            _browser = new ChromiumWebBrowser(url) { Location = new Point(10, 10), Size = new Size(980, 700) };
            // The event can fire more than once; TrySetResult ignores every call after the first.
            _browser.LoadingStateChanged += (s, e) => _loaded.TrySetResult(true);
            Controls.Add(_browser);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the handler above always finds
        /// this object set.
        /// </summary>
        private readonly TaskCompletionSource<bool> _loaded = new TaskCompletionSource<bool>();

        /// <summary>
        /// An async void override: every exception is caught inside, and finally closes the form,
        /// which ends Application.Run.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                await _loaded.Task;
                Console.WriteLine("page: " + _browser.Title + " " + _browser.Address);

                // The injector runs Hook.Initialize(string) of the managed hook's assembly in the default domain.
                var hook = Assembly.LoadFrom(Path.Combine(Dir, "UiPath.ManagedDotNetHook.dll")).GetType("UiPath.ManagedDotNetHook.Hook", true);
                Console.WriteLine("Hook.Initialize: " + hook.GetMethod("Initialize").Invoke(null, new object[] { "" }));

                // The array carries the ref argument; Execute overwrites it, so args[0] holds the
                // compatible flag afterwards.
                var args = new object[] { false };
                var pipeName = (string)Execute("StartWebApp", args);
                Console.WriteLine($"StartWebApp: pipe {pipeName}, compatible {args[0]}");

                var center = _browser.PointToScreen(new Point(_browser.Width / 2, _browser.Height / 2));
                // Handle, X and Y go in; the empty string and 0 are slots that come back holding
                // the browser id and window.
                args = new object[] { _browser.Handle.ToInt32(), center.X, center.Y, "", 0 };
                Console.WriteLine($"FindBrowserFromPoint({center.X},{center.Y}): code {Execute("FindBrowserFromPoint", args)}, id {args[3]}, wnd {args[4]}");
                var browserId = (string)args[3];
                var browserWnd = args[4].ToString();

                // Focus moves to the browser first so the focus search, started from the form's
                // handle, has a focused element to find.
                _browser.Select();
                args = new object[] { Handle.ToInt32(), "", 0 };
                Console.WriteLine($"FindBrowserFromFocus: code {Execute("FindBrowserFromFocus", args)}, id {args[1]}, wnd {args[2]}");

                // The result is not used; when the call fails, Execute prints the error.
                Execute("NoSuchMethod", new object[0]);

                // The pipe calls block, so they run on a pool thread and the UI thread keeps
                // pumping messages meanwhile.
                await Task.Run(() => SendRequests(pipeName, browserId, browserWnd));

                Console.WriteLine("Hook.Cleanup: " + hook.GetMethod("Cleanup").Invoke(null, new object[] { "" }));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("failed: " + ex);
            }
            finally
            {
                Close();
            }
        }

        private void SendRequests(string pipeName, string browserId, string browserWnd)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                // Waits up to 5000 ms for the server and throws if none appears.
                pipe.Connect(5000);
                var reader = new StreamReader(pipe, new UTF8Encoding(false));
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                foreach (var line in _requests)
                {
                    // Blank lines and lines starting with # are skipped.
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                        continue;

                    Console.WriteLine("> " + line);
                    // Placeholders are replaced before the split, so both line forms get them.
                    var request = line.Replace("$browserId", browserId).Replace("$browserWnd", browserWnd);
                    // A line such as "getTitle {\"a\":1}" gives messageId "getTitle" and inputJson
                    // {"a":1}; "ping" alone gives messageId "ping" and inputJson "{}".
                    if (!request.StartsWith("{"))
                    {
                        var split = request.IndexOf(' ');
                        request = JsonConvert.SerializeObject(new Dictionary<string, string>
                        {
                            { "browserWnd", browserWnd },
                            { "browserId", browserId },
                            { "messageId", split < 0 ? request : request.Substring(0, split) },
                            { "inputJson", split < 0 ? "{}" : request.Substring(split + 1) },
                        });
                    }
                    writer.WriteLine(request);
                    // The server answers each line with one line, read before the next request is
                    // sent.
                    Console.WriteLine("< " + reader.ReadLine());
                }
            }
        }

        /// <summary>
        /// What the native injector does: runs BasicInterop.method of the web hook through the callback the managed
        /// hook registered; args get the values of ref arguments after the call.
        /// </summary>
        private static object Execute(string method, object[] args)
        {
            // One VARIANT is 24 bytes with 8-byte pointers and 16 otherwise.
            int size = IntPtr.Size == 8 ? 24 : 16; // VARIANT
            // Slots for in arguments, out arguments, result and error: with 3 arguments on 64-bit,
            // 8 slots of 24 bytes, outArgs at offset 72, result at 144 and error at 168.
            var memory = Marshal.AllocHGlobal((2 * args.Length + 2) * size);
            // Zero bytes make every slot an empty VARIANT until something writes it.
            for (int i = 0; i < (2 * args.Length + 2) * size; ++i)
                Marshal.WriteByte(memory, i, 0);
            IntPtr inArgs = memory, outArgs = memory + args.Length * size, result = outArgs + args.Length * size, error = result + size;
            try
            {
                for (int i = 0; i < args.Length; ++i)
                    Marshal.GetNativeVariantForObject(args[i], inArgs + i * size);

                var ok = NativeHook.ExecuteManaged(WebHookPath, WebHookType, method, args.Length, inArgs, outArgs, result, error);
                // Any value other than 1 is a failure; a negative one means no execution callback,
                // otherwise the error slot holds the message.
                if (ok != 1)
                {
                    Console.WriteLine($"{method} failed: " + (ok < 0 ? "no execution callback" : Marshal.GetObjectForNativeVariant(error)));
                    return null;
                }
                // Out values replace the caller's arguments, which is how ref results reach the
                // callers.
                for (int i = 0; i < args.Length; ++i)
                    args[i] = Marshal.GetObjectForNativeVariant(outArgs + i * size);
                return Marshal.GetObjectForNativeVariant(result);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }

    static class NativeHook
    {
        [DllImport("NativeDotNetHook_x64.dll", CharSet = CharSet.Unicode)]
        public static extern int ExecuteManaged(string assemblyPath, string typeName, string methodName, int argc,
            IntPtr argv, IntPtr outArgv, IntPtr result, IntPtr errorMsg);
    }
}
