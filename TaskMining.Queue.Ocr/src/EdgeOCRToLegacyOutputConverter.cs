/*
 * Converts OCR output given as UTF-8 JSON, a list of elements each with text and a floating-point
 * box (X, Y, W, H), into the legacy result format. Each element with text becomes a word whose
 * coordinates are left, top, right and bottom, and the result is serialized back to UTF-8 JSON
 * bytes. The static entry point deserializes, maps and serializes in that order and keeps no state
 * between calls.
 */
using System.Drawing;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using TaskMining.Queue.Ocr.Engine.UiPath;
using TaskMining.Queue.Processors.Common.Models.Legacy;

namespace TaskMining.Queue.Ocr
{
    public class EdgeOCRToLegacyOutputConverter
    {
        public static byte[] ConvertToLegacyOutput(byte[] output)
        {
            var ocrData = DeserializeOcrData(output);
            var ocrResult = new OcrResult();
            foreach (var element in ocrData)
            {
                if (!string.IsNullOrEmpty(element.Text))
                {
                    // The casts truncate toward zero, and Right and Bottom add width and height,
                    // so X=10.7, Y=5, W=20.9, H=8 gives [10, 5, 30, 13].
                    var bounds = new Rectangle((int)element.X, (int)element.Y, (int)element.W, (int)element.H);
                    ocrResult.Words.Add(new Word
                    {
                        Text = element.Text,
                        Coordinates = new[]
                        {
                            bounds.Left, bounds.Top, bounds.Right, bounds.Bottom,
                        }
                    });
                }
            }

            return SerializeOcrData(ocrResult);
        }

        private static byte[] SerializeOcrData(OcrResult ocrData)
        {
            var serializedOcrData = JsonConvert.SerializeObject(ocrData, new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            });
            return Encoding.UTF8.GetBytes(serializedOcrData);
        }

        private static List<UiPathOcrElement> DeserializeOcrData(byte[] output)
        {
            return JsonConvert.DeserializeObject<List<UiPathOcrElement>>(Encoding.UTF8.GetString(output));
        }
    }
}
