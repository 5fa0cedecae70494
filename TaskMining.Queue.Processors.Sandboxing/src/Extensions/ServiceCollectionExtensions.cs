/*
 * Registers the given logger factory as a singleton and maps the open generic ILogger<T> to
 * Logger<T>, so every typed logger is built from that one factory.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TaskMining.Queue.Processors.Sandboxing.Core.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddLogging(this IServiceCollection services, ILoggerFactory loggerFactory)
        {
            services.AddSingleton(loggerFactory);
            services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
            return services;
        }
    }
}
