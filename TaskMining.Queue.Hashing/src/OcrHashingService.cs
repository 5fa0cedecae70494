/*
 * Reads OCR JSON, hashes each word's text with the language-aware engine, and writes the result to
 * a second stream. Words whose hash equals the original are left untouched. Changed words also get
 * a format mask from TextHashingUtils and are flagged as hashed.
 */
using Newtonsoft.Json;
using System.IO;
using TaskMining.Common.Extensions;
using TaskMining.Queue.Hashing.HashingEngine;
using TaskMining.Queue.Hashing.Utils;
using TaskMining.Queue.Processors.Common.Models.Legacy;

namespace TaskMining.Queue.Hashing
{
    public class OcrHashingService
    {
        private readonly WordHashingEngine _hashingEngine;

        public OcrHashingService(WordHashingEngine hashingEngine)
        {
            _hashingEngine = hashingEngine;
        }

        public void Hash(Stream ocrStream, Stream ocrHashedStream)
        {
            var ocrResult = ocrStream.JsonDeserialize<OcrResult>();

            foreach (var word in ocrResult.Words)
            {
                // Words with no language are hashed as English.
                var language = word.Language ?? "en";
                var hash = _hashingEngine.GetHash(word.Text, language);
                if (word.Text.Equals(hash))
                {
                    continue;
                }

                // Built from the original text, so it must run before Text is overwritten.
                word.FormatSafeHashing = TextHashingUtils.HashByFormatSafe(word.Text);
                word.IsHashed = true;
                word.Text = hash;
            }

            // Null-valued properties are left out of the output JSON.
            ocrHashedStream.JsonSerialize(ocrResult, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
        }
    }
}
