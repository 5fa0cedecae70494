// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a WinForms control whose page is rendered by a headless Chromium
// of the same viewport size (DevToolsPage).
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private string _address;
        private string _title = "";

        public ChromiumWebBrowser(string address)
        {
            _address = address;
        }

        public string Address => Current("location.href", _address);
        public string Title => Current("document.title", _title);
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

                var page = await Page.NavigateAsync(_address, ClientSize.Width, ClientSize.Height);
                _title = page.Title;
                _address = page.Url;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ChromiumWebBrowser: loading " + _address + " failed: " + e.Message);
            }
            IsLoading = false;
            LoadingStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// What the page holds now (it may have changed its own title or address since it loaded), or the loaded value.
        /// </summary>
        private string Current(string expression, string loaded)
        {
            if (IsLoading || Page == null)
                return loaded;
            var answer = Task.Run(() => Page.EvaluateAsync(expression, TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
            return answer.Success ? (string)answer.Result : loaded;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Page?.Dispose();
            base.Dispose(disposing);
        }
    }
}
