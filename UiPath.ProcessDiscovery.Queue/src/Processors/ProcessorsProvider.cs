/*
 * Builds and keeps one processor for each configured stage, then starts them. Initialize must run
 * first. For each stage in order, it resolves a processor from the stage's DLL, merges the common
 * parameters into the stage's own, configures the processor, initializes it with a logger named
 * after it, and registers it under the stage name. Start and GetProcessor only work with
 * processors registered this way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Queue.Processors.Sandboxing.Core;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Settings;

#nullable enable

namespace UiPath.ProcessDiscovery.Queue.Processors
{
    public class ProcessorsProvider : IProcessorsProvider
    {
        public ILoggerFactory LoggerFactory { get; }
        public readonly IQueueSettings Settings;
        public readonly ILogger<ProcessorsProvider> Logger;
        private readonly IProcessorResolver _processorResolver;
        /// <summary>
        /// Keyed by stage name, and filled only by Initialize.
        /// </summary>
        private readonly Dictionary<string, IProcessor> _processors = new Dictionary<string, IProcessor>();

        public ProcessorsProvider(IProcessorResolver processorResolver, IQueueSettings settings, ILoggerFactory loggerFactory)
        {
            Settings = settings;
            _processorResolver = processorResolver;
            LoggerFactory = loggerFactory;
            Logger = LoggerFactory.CreateLogger<ProcessorsProvider>();
        }

        public IProcessor GetProcessor(string key)
        {
            if (key == null)
                throw new ArgumentNullException();
            // Before Initialize has run, every non-null key ends here.
            if (!_processors.ContainsKey(key))
                throw new KeyNotFoundException("Doesn't exist processor with " + key + " key");
            return _processors[key];
        }

        /// <summary>
        /// If a configure or init step fails, it is logged with the processor name. Whatever
        /// failure Result.Try produces is then rewrapped with a QueueException coded
        /// FailedProcessorsInitialization, which keeps the error text and the original exception.
        /// Processors registered before the failure stay in the dictionary.
        /// </summary>
        public Result Initialize() => Result.Try(() =>
        {
            foreach (var stage in Settings.Stages)
            {
                Logger.LogInformation("Started initializing processor for stage '" + stage.Name + "'");
                var processor = GetProcessorFromDll(stage);
                // When there are no common parameters, the stage properties are used as they are.
                var parameters = Settings.CommonParameters == null ? stage.Executor.Properties : CombineProperties(stage.Executor.Properties, Settings.CommonParameters);

                processor.SetConfigs(parameters)
                    .IfFailure((error, ex) =>
                    {
                        Logger.LogResultError($"Failed to configure processor '{processor.ProcessorName}'", error, ex);
                    })
                    .EnsureSuccess();

                var services = ResolveQueueServices(processor);

                processor.Init(services)
                    .IfFailure((error, ex) =>
                    {
                        Logger.LogResultError($"Failed to initialize processor '{processor.ProcessorName}'", error, ex);
                    })
                    .EnsureSuccess();

                // A repeated stage name makes Dictionary.Add throw, which fails Initialize after
                // that processor has been configured and initialized.
                _processors.Add(stage.Name, processor);
                Logger.LogInformation("Processor '" + processor.ProcessorName + "' is assigned to stage '" + stage.Name + "' successfully");
            }
        })
        .ConvertFailure((error, exception) =>
            Result.Failure(error, new QueueException(QueueErrorCode.FailedProcessorsInitialization, error, exception))
        );

        public async Task<Result> Start()
        {
            // Stops at the first processor that fails and returns a generic failure. Processors
            // already started are not stopped here.
            foreach (var processor in _processors.Values)
            {
                var result = await processor.Start();
                if (!result.IsSuccess)
                {
                    Logger.LogResultError($"Failed to start processor '{processor.ProcessorName}'", result);
                    return Result.Failure("Failed to start processors");
                }
            }

            return Result.Success();
        }

        private IQueueServices ResolveQueueServices(IProcessor processor)
        {
            // Sandboxed processors get a category such as
            // "TaskMining.Queue.Processors.Sandboxing.Core.ProcessorSandbox(Name)", so each
            // sandboxed processor logs apart from the others. Any other processor logs under its
            // runtime type's full name.
            var category = processor is ProcessorSandbox sandbox
                ? typeof(ProcessorSandbox).FullName + "(" + sandbox.ProcessorName + ")"
                : processor.GetType().FullName;
            var logger = this.LoggerFactory.CreateLogger(category);
            return new QueueServices(logger);
        }

        private IProcessor GetProcessorFromDll(QueueStage stage)
        {
            return _processorResolver.Resolve(stage.Executor.DllPath, stage.Executor.Name);
        }

        /// <summary>
        /// Combine stage parameters with global parameters. Use stage parameter in case of intersection.
        /// </summary>
        /// <param name="executorProperties">StageParameter</param>
        /// <param name="settingsCommonParameters">Global parameters</param>
        private Dictionary<string, string> CombineProperties(Dictionary<string, string> executorProperties, Dictionary<string, string> settingsCommonParameters)
        {
            // The stage's own dictionary is changed in place and returned. For example, stage
            // {a:1} with common {a:9, b:2} becomes {a:1, b:2}.
            foreach (var property in settingsCommonParameters.Where(property => !executorProperties.ContainsKey(property.Key)))
            {
                executorProperties
                    .Add(property.Key, property.Value);
            }

            return executorProperties;
        }
    }
}
