using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Processors.Common;
using TaskMining.Common;
using TaskMining.Queue.Ocr.OcrEngine;
using TaskMining.Queue.Processors.Common.Attributes;

namespace TaskMining.Queue.Ocr
{
    public class OcrProcessor : ProcessorBase<OcrProcessor.Configuration>
    {
        public class Configuration : ProcessorConfiguration
        {
            [DefaultValue(EngineModes.Fallback)]
            public string EngineMode { get; set; }
            public bool UseFallback { get; set; }
            [ParseIgnore]
            public KnownFiles OcrTextExtension { get; set; }

            protected override Result DoPostLoad(IReadOnlyDictionary<string, string> configs)
            {
                OcrTextExtension = EngineMode == EngineModes.UiPathMl ? KnownFiles.UiPathOcr : KnownFiles.OriginalOcr;
                    
                return Result.Success();
            }
        }

        private OcrEngine.OcrEngine _ocrEngine;

        protected override Result DoInit()
        {
            try
            {
                Logger.LogInformation($"Try to use the main OCR engine - {Configs.EngineMode}");
                _ocrEngine = GetOcrEngineBuilder(Configs.EngineMode).Build();
                Logger.LogInformation($"Using {Configs.EngineMode} OCR engine");
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Failed to initialize {Configs.EngineMode} ORC engine");
                return Result.Failure($"Failed to initialize {Configs.EngineMode} ORC engine");
            }

            return Result.Success();
        }

        protected override async Task<Result<ProcessingOutput>> DoProcess(IProcessingContext context,
            System.Threading.CancellationToken cancellation)
        {
            var outputBuilder = ProcessingOutput.Builder.Create();
            byte[] output;

            try
            {
                Logger.LogDebug("Started OCR recognition");
                var sw = Stopwatch.StartNew();
                output = await Task.Run(() => _ocrEngine.Recognize(context), cancellation);
                if (Configs.EngineMode == EngineModes.Legacy)
                    output = EdgeOCRToLegacyOutputConverter.ConvertToLegacyOutput(output);
                Logger.LogDebug($"Finished OCR recognition, duration - '{sw.Elapsed:g}'");
            }
            catch (OperationCanceledException)
            {
                return Result.Failure<ProcessingOutput>("Cancelled");
            }

            var handle = context.CreateTempFile();
            using (var stream = handle.GetStream())
                await stream.WriteAsync(output, 0, output.Length, cancellation);

            outputBuilder.AttachFile(Configs.OcrTextExtension, handle);

            return Result.Success(outputBuilder.Build());
        }

        private IOcrEngineBuilder GetOcrEngineBuilder(string engineMode)
        {
            switch (engineMode)
            {
                case EngineModes.UiPathMl :
                case EngineModes.Legacy :
                    return new UiPathOcrEngineBuilder();
                default:
                    throw new Exception();
            }
        }
    }
}
