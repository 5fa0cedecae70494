/*
 * Reports network availability by calling the Windows wininet InternetGetConnectedState function,
 * discarding its description flags and passing zero as the reserved value.
 */
using System.Runtime.InteropServices;
using UiPath.TaskMining.Uploader.Core.Services;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public class ConnectionService : IConnectionService
    {
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

        public bool IsConnectionAvailable()
        {
            return InternetGetConnectedState(out _, 0);
        }
    }
}
