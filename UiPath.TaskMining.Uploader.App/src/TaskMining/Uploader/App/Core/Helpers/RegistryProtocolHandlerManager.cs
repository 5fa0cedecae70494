using Microsoft.Win32;

namespace TaskMining.Uploader.App.Core.Helpers
{
    /// <summary>
    /// Registers this app, for the current user, as the handler of the sign-in's redirect URL scheme, so that the browser
    /// starts "exe" "--oidc=URL" with the identity server's answer.
    /// </summary>
    public class RegistryProtocolHandlerManager
    {
        private readonly string _scheme;

        public RegistryProtocolHandlerManager(string scheme)
        {
            _scheme = scheme;
        }

        private string KeyPath => @"Software\Classes\" + _scheme;

        public void Configure()
        {
            var executable = typeof(RegistryProtocolHandlerManager).Assembly.Location;
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(string.Empty, "URL:" + _scheme);
                key.SetValue("URL Protocol", string.Empty);
                using (var command = key.CreateSubKey(@"shell\open\command"))
                {
                    command.SetValue(string.Empty, $"\"{executable}\" \"--oidc=%1\"");
                }
            }
        }

        public void Cleanup()
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }
    }
}
