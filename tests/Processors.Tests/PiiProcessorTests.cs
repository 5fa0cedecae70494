using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TaskMining.Queue.CyvoNix;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using Xunit;

namespace Processors.Tests
{
    public class PiiProcessorTests
    {
        [Fact]
        public async Task PersonalDataIsHashedAndGreyedOut()
        {
            using var context = new TestProcessingContext("john.smith@example.com");
            context.AddInputFile(KnownFiles.UipOcrJson, @"[
                {""x"":18,""y"":28,""w"":210,""h"":20,""text"":""john.smith@example.com"",""boxType"":2},
                {""x"":18,""y"":80,""w"":200,""h"":20,""text"":""Call +1 555 123 4567"",""boxType"":2},
                {""x"":18,""y"":130,""w"":200,""h"":20,""text"":""4111 1111 1111 1111"",""boxType"":2},
                {""x"":18,""y"":180,""w"":200,""h"":20,""text"":""4111 1111 1111 1112"",""boxType"":2},
                {""x"":18,""y"":230,""w"":200,""h"":20,""text"":""Quarterly report 2024-03-15"",""boxType"":2}]");

            var output = await OcrProcessorTests.Run(new PiiProcessor(), context, new Dictionary<string, string>());

            var elements = JArray.Parse(TestProcessingContext.ReadAll(output, KnownFiles.UipOcrJson));
            // The two card-like numbers differ only in their last digit, yet only the first is
            // flagged; the report line is left alone.
            Assert.Equal(new[] { true, true, true, false, false }, elements.Select(x => (bool)x["isHashed"]));
            Assert.Equal(new[] { "EMAIL_ADDRESS", "PHONE_NUMBER", "CREDIT_CARD" }, elements.Take(3).Select(x => (string)x["piiEntityType"]));
            Assert.Equal(Sha256("john.smith@example.com"), (string)elements[0]["text"]);
            // Letters become a while the dot and @ stay, so the shape of the address survives the
            // hashing.
            Assert.Equal("aaaa.aaaaa@aaaaaaa.aaa", (string)elements[0]["formatSafeHashing"]);
            Assert.Equal("Quarterly report 2024-03-15", (string)elements[4]["text"]);

            using var image = new Bitmap(output.Files[KnownFiles.ObfuscatedImage].GetStream());
            // The email box spans x 18 to 228 and y 28 to 48, and TestProcessingContext draws the
            // text at y 30. So (100, 38) lies inside the greyed box and has a mid red value, while
            // (400, 38) is outside every box and stays near white.
            Assert.InRange(image.GetPixel(100, 38).R, 140, 200);
            Assert.True(image.GetPixel(400, 38).R > 230);
        }

        /// <summary>
        /// Unlike the hashing tests, no salt is appended: this is SHA256 of the raw UTF-8 text, as
        /// uppercase hex.
        /// </summary>
        private static string Sha256(string text)
            => string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(x => x.ToString("X2")));
    }
}
