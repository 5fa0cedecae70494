/*
 * Reads computer-vision output JSON from one stream, replaces every non-null context, label and
 * value text with the result of WordHashingEngine.GetHash, and writes the changed object to the
 * second stream. The engine is injected once and reused on every call. Hash walks one deserialized
 * OutputData, and HashItem changes its items in place before serialization.
 */
using System.IO;
using System.Linq;
using TaskMining.Common.Extensions;
using TaskMining.Queue.Hashing.HashingEngine;
using TaskMining.Queue.Hashing.Models.Output.Version1;

namespace TaskMining.Queue.Hashing
{
    public class CvHashingService
    {
        private readonly WordHashingEngine _hashingEngine;

        public CvHashingService(WordHashingEngine hashingEngine)
        {
            _hashingEngine = hashingEngine;
        }

        public void Hash(Stream cvStream, Stream cvHashedStream)
        {
            var cvOutput = cvStream.JsonDeserialize<OutputData>();

            // Hash CV Context Texts
            foreach (var context in cvOutput.Contexts.Where(context => context.Text != null))
            {
                // Null items are skipped through the null-conditional checks below, so only
                // present labels and values with text reach HashItem.
                HashItem(context);
            }

            // Hash CV Item Texts
            foreach (var item in cvOutput.Items)
            {
                // Hash labels
                if (item?.Label?.Text != null)
                {
                    HashItem(item.Label);
                }

                // Hash values
                if (item?.Value?.Text != null)
                {
                    HashItem(item.Value);
                }
            }

            cvHashedStream.JsonSerialize(cvOutput);
        }

        private void HashItem(OutputDataPositionedItem item)
        {
            var hash = _hashingEngine.GetHash(item.Text);
            // IsHashed is true only when the engine changed the text. When the result is unchanged
            // it is false, though Text is still reassigned.
            item.IsHashed = item.Text != hash;
            item.Text = hash;
        }
    }
}
