// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a WinForms control whose page is rendered by a headless Chromium
// of the same viewport size (DevToolsPage).
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly string _address;

        public ChromiumWebBrowser(string address)
        {
            _address = address;
        }

        public string Address => Current("location.href", _address);
        public string Title => Current("document.title", "");
        public bool IsLoading { get; private set; } = true;

        internal DevToolsPage Page { get; private set; }

        /// <summary>
        /// Raised on the control's thread when a page has loaded.
        /// </summary>
        public event EventHandler LoadingStateChanged;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            LoadAsync();
        }

        private async void LoadAsync()
        {
            IsLoading = true;
            try
            {
                if (Page == null)
                    Page = DevToolsPage.Start();

                await Page.NavigateAsync(_address, ClientSize.Width, ClientSize.Height);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ChromiumWebBrowser: loading " + _address + " failed: " + e.Message);
            }
            IsLoading = false;
            LoadingStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// What the page holds now (it may have changed its own title or address since it loaded); while it loads, the
        /// value it started from.
        /// </summary>
        private string Current(string expression, string initial)
        {
            if (IsLoading || Page == null)
                return initial;
            var answer = Task.Run(() => Page.EvaluateAsync(expression, TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
            return answer.Success ? (string)answer.Result : initial;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Page?.Dispose();
            base.Dispose(disposing);
        }
    }
}
