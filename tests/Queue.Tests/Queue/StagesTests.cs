/*
 * Runs the example config's stages on a drawn screenshot holding a heading, an email address and a
 * phone number, plus a csv with clipboard, keystroke and element columns, then opens the Ready
 * zip. The OCR output must flag the last two text lines as hashed and their type of personal data,
 * and those boxes must be greyed in the image. The clipboard and keystroke values in the csv must
 * become their salted SHA512 hashes. A second test checks that a stage assembly path starting with
 * a forward slash is refused.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Queue
{
    /// <summary>The processing stages of the example's config-stages.json (OCR Edge → PII → hashing) run on a captured action.</summary>
    public class StagesTests
    {
        [Fact]
        public void A_screenshot_ends_as_a_ready_zip_with_its_text_personal_data_hashed_and_greyed_and_its_csv_hashed()
        {
            var example = JObject.Parse(File.ReadAllText(Path.Combine(QueueApp.RepositoryFolder, "example", "config-stages.json")));
            using var app = new QueueApp(stagesJson: example["Stages"].ToString(Formatting.None));
            var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "Captured", "000000001")).FullName;
            using (var screenshot = new Bitmap(640, 200))
            using (var graphics = Graphics.FromImage(screenshot))
            using (var font = new Font(FontFamily.GenericSansSerif, 20, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                var lines = new[] { "Invoice for Mario Rossi", "mario.rossi@example.com", "Call +39 055 123 4567" };
                for (var i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, Brushes.Black, 20, 30 + 50 * i);
                screenshot.Save(Path.Combine(folder, "000000001.jpg"), ImageFormat.Jpeg);
            }
            File.WriteAllText(Path.Combine(folder, "000000001.csv"), "ClipboardContent,keyStroke,ElementName\n\"secret\",\"abc\",\"Submit\"\n");
            // Backdating the screenshot by a minute counts that minute toward the delay, since the
            // action's age is taken from the screenshot's write time.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "000000001.jpg"), DateTime.UtcNow.AddMinutes(-1));
            app.Start();

            // The wait is stretched to 120 seconds to allow for the stages.
            Assert.Contains("\"ProcessedScreenshotsCount\":1", app.WaitFor("info.json", "\"ProcessedScreenshotsCount\":1", 120));
            using var zip = ZipFile.OpenRead(Path.Combine(app.Folder, "Ready", "000000001.zip"));
            string Entry(string name) => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();

            var elements = JArray.Parse(Entry("000000001.uipocr"));
            Assert.Contains("Invoice", (string)elements[0]["text"]);
            // The heading line stays as it is, and the next two lines are hashed, in drawing
            // order.
            Assert.Equal(new[] { false, true, true }, elements.Select(x => (bool)x["isHashed"]));
            Assert.Equal(new[] { "EMAIL_ADDRESS", "PHONE_NUMBER" }, elements.Skip(1).Select(x => (string)x["piiEntityType"]));
            // The hashed text of the email line is 64 characters long.
            Assert.Equal(64, ((string)elements[1]["text"]).Length);

            using (var image = new Bitmap(zip.GetEntry("000000001.jpg").Open()))
            {
                foreach (var element in elements)
                {
                    // One row through the middle of each box is sampled. For a 100-pixel-wide box,
                    // more than 80 grey pixels (red from 131 to 209, blue within 20 of red) means
                    // greyed, and that must match isHashed.
                    int left = (int)element["x"], width = (int)element["w"], middle = (int)element["y"] + (int)element["h"] / 2;
                    var grey = Enumerable.Range(left, width).Select(x => image.GetPixel(x, middle)).Count(p => p.R > 130 && p.R < 210 && Math.Abs(p.R - p.B) < 20);
                    Assert.Equal((bool)element["isHashed"], grey > width * 0.8);
                }
            }

            // This takes the csv's data row and trims a carriage return in case the row ends with
            // one.
            var csv = Entry("000000001.csv").Split('\n')[1].TrimEnd('\r');
            // The clipboard and keystroke values are hashed, and ElementName stays as written.
            Assert.Equal($"\"{Hash("secret")}\",\"{Hash("abc")}\",\"Submit\"", csv);
        }

        [Fact]
        public void A_stage_assembly_named_by_a_share_path_with_forward_slashes_is_refused()
        {
            // "//host/share/..." names a share on Windows; here "/" before an absolute path names the hashing assembly itself
            var dll = "/" + Path.Combine(QueueApp.AppFolder, "Processors", "Hashing", "TaskMining.Queue.Hashing.dll");
            // The properties are those of a normal hashing stage, so only the path can cause the
            // refusal.
            using var app = new QueueApp(stagesJson: "[{\"Name\":\"hashing\",\"Executor\":{\"DllPath\":" + JsonConvert.ToString(dll) +
                ",\"Properties\":{\"salt\":\"s\",\"hashAlgorithm\":\"SHA512\"}}}]").Start();

            var log = app.WaitFor(Path.Combine("Logs", "Logs.log"), "non-trusted location", 30);
            Assert.Contains("non-trusted location", log);
            // The log must name the non-trusted location and must not show the assembly assigned
            // to the stage.
            Assert.DoesNotContain("assigned to stage 'hashing'", log);
        }

        // the hashing stage's salt and algorithm in the example config
        static string Hash(string word)
            => string.Concat(SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(word + "example-salt")).Select(x => x.ToString("X2")));
    }
}
