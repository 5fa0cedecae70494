// Stand-in for the maker's IPC library that 004 calls: the object a client holds, implementing the contract by forwarding each call.
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.CoreIpc
{
    // public, as DispatchProxy needs to derive from it
    public class IpcProxy : DispatchProxy, IDisposable
    {
        private static readonly MethodInfo CastMethod = typeof(IpcProxy).GetMethod(nameof(Cast), BindingFlags.NonPublic | BindingFlags.Static);

        private Func<CancellationToken, Task<IpcConnection>> _connect;
        private TimeSpan _requestTimeout;
        private IDisposable _owner;

        internal static TContract Create<TContract>(Func<CancellationToken, Task<IpcConnection>> connect, TimeSpan requestTimeout, IDisposable owner)
        {
            var proxy = Create<TContract, IpcProxy>();
            var ipcProxy = (IpcProxy)(object)proxy;
            ipcProxy._connect = connect;
            ipcProxy._requestTimeout = requestTimeout;
            ipcProxy._owner = owner;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var cancellation = CancellationToken.None;
            var sent = new object[args.Length];
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] is CancellationToken token)
                    cancellation = token;
                else
                    sent[i] = args[i];
            }

            var call = Call(targetMethod.Name, sent, cancellation);
            var returnType = targetMethod.ReturnType;
            if (returnType == typeof(Task))
                return call;
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                return CastMethod.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, new object[] { call });

            throw new NotSupportedException($"IPC method '{targetMethod.Name}' must return a Task");
        }

        private async Task<object> Call(string method, object[] args, CancellationToken cancellation)
        {
            var connection = await _connect(cancellation);
            return await connection.Call(method, args, cancellation, _requestTimeout);
        }

        private static async Task<T> Cast<T>(Task<object> call) => (T)await call;

        public void Dispose() => _owner?.Dispose();
    }
}
