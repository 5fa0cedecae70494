/*
 * Feeds HashingProcessor a CSV, an OCR JSON and a computer-vision JSON through
 * OcrProcessorTests.Run, then checks which words come back hashed. The local Hash helper rebuilds
 * the expected value of each hashed word, so the tests pin the exact digest: SHA512 over the
 * lowercased word followed by the salt, written as uppercase hex. Words the processor keeps, such
 * as column headers, labels and allowed words, must come back unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TaskMining.Queue.Hashing;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using Xunit;

namespace Processors.Tests
{
    public class HashingProcessorTests
    {
        // the hash function is one per process: every hashing run of this test assembly uses this salt and algorithm
        private const string Salt = "project-1";

        [Fact]
        public async Task CsvOcrAndCvTextsAreHashedWithTheSalt()
        {
            using var context = new TestProcessingContext();
            context.AddInputFile(KnownFiles.Csv, "ClipboardContent,keyStroke,ElementName,Selector,Other\n"
                + "\"secret text\",\"abc\",\"Submit\",\"<wnd title='My Secret' />\",\"keep me\"\n");
            context.AddInputFile(KnownFiles.Ocr, @"{""Words"":[{""Text"":""Invoice for Mario"",""Coordinates"":[1,2,3,4]}]}");
            context.AddInputFile(KnownFiles.ComputerVision,
                @"{""Contexts"":[{""Text"":""Mario window""}],""Items"":[{""Label"":{""Text"":""Name""},""Value"":{""Text"":""Mario"",""Type"":""textbox""}}]}");

            var output = await OcrProcessorTests.Run(new HashingProcessor(), context, new Dictionary<string, string>
            {
                ["salt"] = Salt, ["hashOcr"] = "true", ["hashSelector"] = "true",
                ["additionalFieldsCsvHashing"] = "true", ["hashAlgorithm"] = "SHA512",
            });

            // Lines are split on '\n' and each is trimmed of '\r', so the checks hold whether the
            // writer ends lines with LF or CRLF.
            var csv = TestProcessingContext.ReadAll(output, KnownFiles.Csv).Split('\n');
            Assert.Equal("ClipboardContent,keyStroke,ElementName,Selector,Other", csv[0].TrimEnd('\r'));
            // Each word of a field is hashed on its own and the digests are joined with a space,
            // so "secret text" becomes two digests. In the selector only the attribute's second
            // word is hashed, and the space before it comes back as %20. The Other column comes
            // back as it was.
            Assert.Equal($"\"{Hash("secret")} {Hash("text")}\",\"{Hash("abc")}\",\"{Hash("submit")}\",\"<wnd title='My%20{Hash("secret")}' />\",\"keep me\"",
                csv[1].TrimEnd('\r'));

            var word = JObject.Parse(TestProcessingContext.ReadAll(output, KnownFiles.Ocr))["Words"][0];
            Assert.Equal($"Invoice for {Hash("mario")}", (string)word["Text"]);
            Assert.True((bool)word["IsHashed"]);
            // FormatSafeHashing keeps the shape of the original text: every letter becomes a,
            // capitals stay capital and spaces stay. "Invoice for" followed by a five-letter word
            // therefore maps to Aaaaaaa aaa Aaaaa.
            Assert.Equal("Aaaaaaa aaa Aaaaa", (string)word["FormatSafeHashing"]);

            var cv = JObject.Parse(TestProcessingContext.ReadAll(output, KnownFiles.ComputerVision));
            Assert.Equal($"{Hash("mario")} window", (string)cv["Contexts"][0]["Text"]);
            // The label text stays readable while the value beside it is hashed as one whole word.
            Assert.Equal("Name", (string)cv["Items"][0]["Label"]["Text"]);
            Assert.Equal(Hash("mario"), (string)cv["Items"][0]["Value"]["Text"]);
        }

        [Fact]
        public async Task AnEmptyFirstCsvField_KeepsTheNextFieldInItsColumn()
        {
            using var context = new TestProcessingContext();
            context.AddInputFile(KnownFiles.Csv, "ClipboardContent,keyStroke,ElementName\n,\"abc\",\"Submit\"\n");

            var output = await OcrProcessorTests.Run(new HashingProcessor(), context, new Dictionary<string, string> { ["salt"] = Salt, ["hashAlgorithm"] = "SHA512" });

            // The empty leading field is written back as "" and keeps its place, so the keyStroke
            // digest stays in the second column. With additionalFieldsCsvHashing left unset,
            // ElementName comes back as plain Submit while keyStroke is still hashed.
            Assert.Equal($"\"\",\"{Hash("abc")}\",\"Submit\"", TestProcessingContext.ReadAll(output, KnownFiles.Csv).Split('\n')[1].TrimEnd('\r'));
        }

        [Fact]
        public async Task JapaneseFullWidthWordsAreHashed_AndCvCoordinatesAreKept()
        {
            using var context = new TestProcessingContext();
            context.AddInputFile(KnownFiles.Csv, "ClipboardContent\n\"x\"\n");
            // The OCR text has no space between the two Japanese characters and the full-width
            // digits. The output splits them into two words joined by a space.
            context.AddInputFile(KnownFiles.Ocr, @"{""Words"":[{""Text"":""電話０３１２３４５６７８"",""Language"":""ja""}]}");
            context.AddInputFile(KnownFiles.ComputerVision, @"{""Items"":[{""Value"":{""Text"":""Mario"",""Coordinates"":""10,20,100,30""}}]}");

            var output = await OcrProcessorTests.Run(new HashingProcessor(), context, new Dictionary<string, string>
            {
                ["salt"] = Salt, ["hashOcr"] = "true", ["hashAlgorithm"] = "SHA512", ["additionalLanguage"] = "jpn",
            });

            // 電話 is an allowed Japanese word; the full-width digits are not
            Assert.Equal($"電話 {Hash("０３１２３４５６７８")}", (string)JObject.Parse(TestProcessingContext.ReadAll(output, KnownFiles.Ocr))["Words"][0]["Text"]);
            // The Coordinates string of a computer-vision value must survive the run unchanged.
            Assert.Equal("10,20,100,30", (string)JObject.Parse(TestProcessingContext.ReadAll(output, KnownFiles.ComputerVision))["Items"][0]["Value"]["Coordinates"]);
        }

        /// <summary>
        /// Mirrors the processor's digest: the UTF-8 bytes of the word with Salt appended go
        /// through SHA512, and each byte becomes two uppercase hex digits, so the 64-byte digest
        /// gives a 128-character string. Callers pass the word already lowercased.
        /// </summary>
        private static string Hash(string word)
            => string.Concat(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(word + Salt)).Select(x => x.ToString("X2")));
    }
}
