/*
 * Gives in-process processors fixed answers for the parts of IProcessor they don't customize.
 * Subclasses supply DoProcess and may override DoInit. The expected order is SetConfigs, then
 * Init, then Process: Configs stays null until a load succeeds, and Logger is null before Init.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;

namespace UiPath.ProcessDiscovery.Queue.Processors.Common
{
    /// <summary>An in-process processor: loads its <typeparamref name="TConfig"/> in SetConfigs and turns its exceptions into failures.</summary>
    public abstract class ProcessorBase<TConfig> : IProcessor where TConfig : ProcessorConfiguration, new()
    {
        /// <summary>
        /// Uses the ProcessorNameAttribute's Name if the class has one, otherwise the class name.
        /// </summary>
        public string ProcessorName => GetType().GetCustomAttribute<ProcessorNameAttribute>()?.Name ?? GetType().Name;

        protected ILogger Logger { get; private set; }

        protected TConfig Configs { get; private set; }

        /// <summary>
        /// A failed load leaves Configs as it was, which is null on the first call, and returns the
        /// load's failure.
        /// </summary>
        public Result SetConfigs(IReadOnlyDictionary<string, string> configs)
        {
            var configuration = new TConfig();
            var result = configuration.Load(configs);
            if (result.IsSuccess)
            {
                Configs = configuration;
            }

            return result;
        }

        public Result Init(IQueueServices services)
        {
            // Logger is set before DoInit runs, so DoInit can already log.
            Logger = services.Logger;
            return Result.Try(() => DoInit(), $"Failed to initialize processor '{ProcessorName}'");
        }

        /// <summary>
        /// Starting needs no work and always succeeds.
        /// </summary>
        public Task<Result> Start() => Result.Success();

        /// <summary>
        /// Every processor built on this class accepts work at all times.
        /// </summary>
        public bool CanProcess() => true;

        public Task<Result<ProcessingOutput>> Process(IProcessingContext context, CancellationToken cancellation)
            => Result.Try(() => DoProcess(context, cancellation), $"Processor '{ProcessorName}' failed to process '{context.InputImageId}'");

        /// <summary>
        /// The rate is ignored; this processor does no throttling of its own.
        /// </summary>
        public void SetCpuRate(double cpuRate)
        {
        }

        protected virtual Result DoInit() => Result.Success();

        protected abstract Task<Result<ProcessingOutput>> DoProcess(IProcessingContext context, CancellationToken cancellation);
    }

    /// <summary>A processor with no settings.</summary>
    public abstract class ProcessorBase : ProcessorBase<ProcessorConfiguration.Empty>
    {
    }
}
