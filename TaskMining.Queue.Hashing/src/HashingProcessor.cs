using System;
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Queue.Hashing.HashingEngine;
using TaskMining.Queue.Hashing.Models;
using TaskMining.Queue.Hashing.Utils;
using TaskMining.Queue.Processors.Common.Attributes;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Processors.Common;

namespace TaskMining.Queue.Hashing
{
    public class HashingProcessor : ProcessorBase<HashingProcessor.Configuration>
    {
        private CvHashingService _cvHashingService;
        private OcrHashingService _ocrHashingService;
        private CsvHashingService _csvHashingService;

        protected override Task<Result<ProcessingOutput>> DoProcess(IProcessingContext context, CancellationToken cancellation)
        {
            var outputBuilder = ProcessingOutput.Builder.Create();

            var csvFileHandle = context.GetInputFile(KnownFiles.Csv);
            if (csvFileHandle == null)
            {
                var errorCsv = $"HashingProcessor could not find file {context.InputImageId}.{KnownFiles.Csv}";
                return Result.Failure(errorCsv).ConvertFailure<ProcessingOutput>();
            }

            var csvHashedFileHandle = context.CreateTempFile();
            HashCsvData(csvFileHandle, csvHashedFileHandle)
                .IfSuccess(() => outputBuilder.AttachFile(KnownFiles.Csv, csvHashedFileHandle))
                .IfFailure((error, ex) => Logger.LogResultError("Failed to hash CSV file", error, ex))
                .EnsureSuccess();

            if (Configs.HashOcr)
            {
                var ocrFileHandle = context.GetInputFile(KnownFiles.Ocr);
                if (ocrFileHandle != null)
                {
                    var ocrHashedFileHandle = context.CreateTempFile();
                    HashOcrData(ocrFileHandle, ocrHashedFileHandle)
                        .IfSuccess(() => outputBuilder.AttachFile(KnownFiles.Ocr, ocrHashedFileHandle))
                        .IfFailure((error, ex) => Logger.LogResultError("Failed to hash OCR file", error, ex));
                }

                var cvFileHandle = context.GetInputFile(KnownFiles.ComputerVision);
                if (cvFileHandle != null)
                {
                    var cvHashedFileHandle = context.CreateTempFile();
                    HashCvData(cvFileHandle, cvHashedFileHandle)
                        .IfSuccess(() => outputBuilder.AttachFile(KnownFiles.ComputerVision, cvHashedFileHandle))
                        .IfFailure((error, ex) => Logger.LogResultError("Failed to hash CV file", error, ex));
                }
            }
            return Result.Success(outputBuilder.Build());
        }

        protected override Result DoInit()
        {
            var hashingEngine = new WordHashingEngine(CreateHashingConfig());
            _csvHashingService = new CsvHashingService(hashingEngine);

            if (Configs.HashOcr)
            {
                _ocrHashingService = new OcrHashingService(hashingEngine);
                _cvHashingService = new CvHashingService(hashingEngine);
            }

            return Result.Success();
        }

        private Result HashOcrData(IFileStreamHandle ocrFileHandle, IFileStreamHandle ocrHashedFileHandle)
        {
            return Result.Try(() =>
            {
                using var ocrStream = ocrFileHandle.GetStream();
                using var ocrHashedStream = ocrHashedFileHandle.GetStream();

                _ocrHashingService.Hash(ocrStream, ocrHashedStream);
            });
        }

        private Result HashCvData(IFileStreamHandle cvFileHandle, IFileStreamHandle cvHashedFileHandle)
        {
            return Result.Try(() =>
            {
                using var cvStream = cvFileHandle.GetStream();
                using var cvHashedStream = cvHashedFileHandle.GetStream();

                _cvHashingService.Hash(cvStream, cvHashedStream);
            });
        }

        private Result HashCsvData(IFileStreamHandle csvFileHandle, IFileStreamHandle csvHashedFileHandle)
        {
            return Result.Try(() =>
            {
                using var csvStream = csvFileHandle.GetStream();
                using var csvHashedStream = csvHashedFileHandle.GetStream();

                _csvHashingService.Hash(csvStream, csvHashedStream);
            });
        }

        private HashingConfig CreateHashingConfig()
        {
            return new HashingConfig
            {
                HashAlgorithm = Configs.HashAlgorithm,
                Salt = Configs.Salt,
                Lang = Configs.Lang,
                HashSelector = Configs.HashSelector,
                AdditionalFieldsCsvHashing = Configs.AdditionalFieldsCsvHashing
            };
        }

        public class Configuration : ProcessorConfiguration
        {
            [ConfigKey("salt")]
            public string Salt { get; set; }

            [ConfigKey("hashOcr")]
            public bool HashOcr { get; set; }

            [ConfigKey("hashSelector")]
            public bool HashSelector { get; set; }

            [ConfigKey("additionalFieldsCsvHashing")]
            public bool AdditionalFieldsCsvHashing { get; set; }

            [ConfigKey("hashAlgorithm")]
            public string HashAlgorithm { get; set; } = HashFunction.DefaultHashAlgo;

            [ParseIgnore]
            public string[] Lang { get; set; } = { Constants.DefaultLanguage };

            protected override Result DoPostLoad(System.Collections.Generic.IReadOnlyDictionary<string, string> configs)
            {
                if (configs.ContainsKey(Constants.AdditionalLanguageProperty.ToLowerInvariant()))
                {
                    Lang = new[] { Constants.DefaultLanguage, configs[Constants.AdditionalLanguageProperty.ToLowerInvariant()] };
                }

                return Result.Success();
            }
        }
    }
}
