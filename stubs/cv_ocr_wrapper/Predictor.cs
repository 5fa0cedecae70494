// Stand-in for the maker's native OCR wrapper (cv_ocr_wrapper.Predictor), which is not fetched: recognises the text of a
// screenshot with the `tesseract` command (Debian packages tesseract-ocr, tesseract-ocr-eng), one element per text line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace cv_ocr_wrapper
{
    public class Predictor
    {
        /// <summary>The box type of a recognised text.</summary>
        public const int TextBoxType = 2;

        private static Predictor _instance;

        private readonly string _language;

        private Predictor(string language)
        {
            _language = language;
        }

        /// <param name="config">The tesseract language, null for English.</param>
        public static void init(string config)
        {
            var language = config ?? "eng";
            var languages = RunTesseract("--list-langs");
            if (!languages.Split('\n').Any(x => x.Trim() == language))
            {
                throw new InvalidOperationException($"tesseract has no '{language}' language data");
            }

            _instance = new Predictor(language);
        }

        public static Predictor getInstance() => _instance ?? throw new InvalidOperationException("Predictor.init was not called");

        /// <param name="taskType">0: all the texts of the image.</param>
        public IEnumerable<DetectedObject> predict(Bitmap image, int taskType)
        {
            var imagePath = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
            try
            {
                image.Save(imagePath, ImageFormat.Png);
                var tsv = RunTesseract($"\"{imagePath}\" stdout -l {_language} tsv");
                return ParseLines(tsv);
            }
            finally
            {
                File.Delete(imagePath);
            }
        }

        // tesseract's TSV: level page block par line word left top width height conf text; a line of words
        // becomes one element whose box holds them all
        private static List<DetectedObject> ParseLines(string tsv)
        {
            var words = tsv.Split('\n')
                .Skip(1)
                .Select(row => row.TrimEnd('\r').Split('\t'))
                .Where(cells => cells.Length >= 12 && cells[0] == "5" && !string.IsNullOrWhiteSpace(cells[11]))
                .Select(cells => new
                {
                    Line = $"{cells[1]}.{cells[2]}.{cells[3]}.{cells[4]}",
                    Box = new Rectangle(int.Parse(cells[6]), int.Parse(cells[7]), int.Parse(cells[8]), int.Parse(cells[9])),
                    Confidence = float.Parse(cells[10], CultureInfo.InvariantCulture),
                    Text = cells[11].Trim(),
                });

            return words
                .GroupBy(x => x.Line)
                .Select(line =>
                {
                    var box = line.Select(x => x.Box).Aggregate(Rectangle.Union);
                    return new DetectedObject
                    {
                        x = box.X,
                        y = box.Y,
                        w = box.Width,
                        h = box.Height,
                        score = line.Average(x => x.Confidence) / 100,
                        label = "text",
                        text = string.Join(" ", line.Select(x => x.Text)),
                        boxType = TextBoxType,
                    };
                })
                .ToList();
        }

        private static string RunTesseract(string arguments)
        {
            var startInfo = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(startInfo);
            var errors = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"tesseract {arguments} failed ({process.ExitCode}): {errors.Result}");
            }

            return output;
        }
    }
}
