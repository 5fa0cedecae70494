/*
 * Checks the OCR processors' engine modes and holds Run, the helper that every processor test here
 * goes through. Run drives one processor through SetConfigs, Init, Start, CanProcess and Process
 * in that order, asserts each step, and returns the ProcessingOutput for a single context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TaskMining.Queue.Ocr;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using Xunit;

namespace Processors.Tests
{
    public class OcrProcessorTests
    {
        [Fact]
        public async Task DefaultMode_WritesLegacyWords_UnderTheNuanceAlias()
        {
            using var context = new TestProcessingContext("Quarterly invoice report");
            var processor = new LegacyOcrProcessor();
            var output = await Run(processor, context, new Dictionary<string, string>());

            // LegacyOcrProcessor reports the name NuanceOcrProcessor. Its words go to the
            // OriginalOcr file, each with a four-number Coordinates array.
            Assert.Equal("NuanceOcrProcessor", processor.ProcessorName);
            var words = (JArray)JObject.Parse(TestProcessingContext.ReadAll(output, KnownFiles.OriginalOcr))["Words"];
            Assert.Contains(words, x => ((string)x["Text"]).Contains("invoice"));
            Assert.Equal(4, words[0]["Coordinates"].Count());
        }

        [Fact]
        public void UnknownMode_FailsInit()
        {
            IProcessor processor = new OcrProcessor();
            // SetConfigs accepts an unknown engineMode; the mode is refused only when Init runs.
            Assert.True(processor.SetConfigs(new Dictionary<string, string> { ["engineMode"] = "Nuance" }).IsSuccess);
            Assert.True(processor.Init(TestProcessingContext.Services).IsFailure);
        }

        internal static async Task<ProcessingOutput> Run(IProcessor processor, IProcessingContext context, IReadOnlyDictionary<string, string> configs)
        {
            Assert.True(processor.SetConfigs(configs).IsSuccess);
            var init = processor.Init(TestProcessingContext.Services);
            // The failure message is read from Error only when the step failed, and likewise for
            // Process below with its exception added.
            Assert.True(init.IsSuccess, init.IsFailure ? init.Error : null);
            Assert.True((await processor.Start()).IsSuccess);
            Assert.True(processor.CanProcess());
            var result = await processor.Process(context, CancellationToken.None);
            Assert.True(result.IsSuccess, result.IsFailure ? result.Error + " " + result.Exception : null);
            return result.Value;
        }
    }
}
