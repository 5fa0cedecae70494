// Stand-in for the maker's IPC library that 004 calls: the service registration its users call.
using Microsoft.Extensions.DependencyInjection;

namespace UiPath.CoreIpc
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddIpc(this IServiceCollection services)
        {
            services.AddSingleton<IpcSerializer>();
            return services;
        }
    }
}
