/*
 * Sets up, through the StandIn client, a dataset and a study upload linked to it, and gives tests
 * what they need around that target. It produces the DataUpload JSON that points a queue at it,
 * finds and decrypts the blob files written under the server's data folder, and writes and reads
 * captured action zips. Instances come only from CreateAsync, which sets _standIn, Dataset,
 * ProjectId and Study. BlobFile, BlobsOf and DecryptAsync all depend on those values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Portal.Tests;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.TaskMining.Models;

namespace Program.Tests.UploaderCore
{
    /// <summary>A new dataset with its study on the stand-in, the settings that name them, and the blobs uploaded to it.</summary>
    public sealed class StudyTarget
    {
        /// <summary>
        /// 14 bytes written as each captured screenshot and compared byte for byte after encryption
        /// round trips.
        /// </summary>
        public static readonly byte[] Jpg = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 5, 6, 7, 8, 0xFF, 0xD9 };

        /// <summary>
        /// A header and one row; WriteCapturedZip writes this text into every .csv entry, and the
        /// user and day of an identifier are taken from the row.
        /// </summary>
        public const string Csv = "UserId,Process,Window,Action,Time\nana,notepad,Untitled,Click,2024 05 06 10:11:12.345\n";

        /// <summary>
        /// Set only by CreateAsync, through the object initializer.
        /// </summary>
        private StandIn _standIn;

        public Dataset Dataset { get; private set; }
        public UploadStartResponse Study { get; private set; }
        public Guid ProjectId { get; private set; }

        public static async Task<StudyTarget> CreateAsync(StandIn standIn)
        {
            var target = new StudyTarget { _standIn = standIn, Dataset = await standIn.NewDatasetAsync(standIn.Aif()) };
            // The study upload is tied to the first project that the listing returns.
            target.ProjectId = (await standIn.Studies().Projects.ListAsync()).Items[0].Id;
            // The dataset is passed to the study with its ids written as strings.
            target.Study = await standIn.Studies().Studies.RequestUploadStartAsync(new UploadStartPayload
            {
                ProjectId = target.ProjectId,
                AifDataset = new AifDatasetMapping { Id = target.Dataset.Id.ToString(), Name = target.Dataset.Name, ProjectId = target.Dataset.ProjectId.ToString() }
            });
            return target;
        }

        /// <summary>The DataUpload section of a v3 queue config aimed at this dataset.</summary>
        public string UploadJson(string uploadType) => JsonConvert.SerializeObject(new
        {
            UploadType = uploadType,
            Configuration = new
            {
                ApiBaseUrl = _standIn.Server.BaseUrl.TrimEnd('/'), ApiVersion = "v1", Organization = "acme",
                Tenant = new { id = Dataset.TenantId, name = "DefaultTenant" }, Project = new { Id = ProjectId },
                Dataset = new { Dataset.Id, Dataset.Name, Dataset.ProjectId }, PublicKey = Study.PublicKeyBundle, Study.StudyId
            }
        });

        /// <summary>The paths of the blobs uploaded for one captured action, found by the id their names end in.</summary>
        public string[] BlobsOf(string id) => Directory.Exists(BlobFile(""))
            ? Directory.GetFiles(BlobFile(""), "*_" + id + ".*.tmenc", SearchOption.AllDirectories).Select(f => f.Substring(BlobFile("").Length + 1)).OrderBy(f => f).ToArray()
            : new string[0];

        /// <summary>
        /// Blobs live at DataFolder/projectId/datasetId/blobPath. BlobsOf passes an empty blobPath
        /// to get the dataset folder itself and strips its length plus one separator from each
        /// match. It searches for *_id.*.tmenc names, so id 000000001 finds both its .jpg.tmenc and
        /// .zip.tmenc blobs.
        /// </summary>
        public string BlobFile(string blobPath) => Path.Combine(_standIn.Server.DataFolder, Dataset.ProjectId.ToString(), Dataset.Id.ToString(), blobPath);

        /// <summary>The blob decrypted with the study's unwrapped key and the IV of the dataset's _dsmeta.json.</summary>
        public async Task<byte[]> DecryptAsync(string blobPath)
        {
            // The encryption section of the dataset's _dsmeta.json holds the wrapped key, salt
            // length, key version and IV.
            var encryption = JObject.Parse(File.ReadAllText(BlobFile("_dsmeta.json")))["encryption"];
            // The study service unwraps the key; its answer is base64 text.
            var key = await _standIn.Studies().Studies.GetPublicKeyAsync(Study.StudyId, new StudyPublicKeyRequest
            {
                EncryptedKey = (string)encryption["keyEncrypted"], SaltLength = (int)encryption["keySaltLength"], Version = (string)encryption["keyVersion"]
            });
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(key.Key);
            aes.IV = Convert.FromBase64String((string)encryption["iv"]);
            var bytes = File.ReadAllBytes(BlobFile(blobPath));
            // Decrypts the whole file in one call with the default mode and padding of Aes.Create.
            return aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length);
        }

        /// <summary>A captured action zip as the queue packs it: id.jpg, id.csv and any further entries.</summary>
        public static string WriteCapturedZip(string path, params string[] moreEntries)
        {
            // The id is the file name without extension; for 000000003.zip the entries are
            // 000000003.jpg and 000000003.csv.
            var id = Path.GetFileNameWithoutExtension(path);
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // The jpg entry is written first, then the csv, then any extra names in the order
                // given.
                using (var jpg = archive.CreateEntry(id + ".jpg").Open()) jpg.Write(Jpg, 0, Jpg.Length);
                foreach (var name in new[] { id + ".csv" }.Concat(moreEntries))
                {
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    // Csv entries get the Csv text and every other entry holds its own name, which
                    // is why EntriesOf shows 000000001.json:000000001.json.
                    writer.Write(name.EndsWith(".csv") ? Csv : name);
                }
            }

            return path;
        }

        /// <summary>The entries of a zip as "name:text" lines.</summary>
        public static string EntriesOf(byte[] zip)
        {
            // Opens the bytes read-only in memory, without touching disk.
            using var archive = new ZipArchive(new MemoryStream(zip));
            // Entries are read as UTF-8 in archive order and joined with "\n", with no trailing
            // newline.
            return string.Join("\n", archive.Entries.Select(e => e.Name + ":" + new StreamReader(e.Open(), Encoding.UTF8).ReadToEnd()));
        }
    }
}
