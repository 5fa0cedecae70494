/*
 * Exercises the uploader's helper code directly, without a server. EncryptionHelper.InitSettings
 * wraps a new dataset key with an RSA public key; the test unwraps it with the private key and
 * checks that EncryptAsync and DecryptAsync round-trip. AiFabricFilePathHelper maps file names to
 * blob paths and rejects names it does not recognise. CapturedActionZipFile splits a captured zip
 * into a screenshot entry and a zip of the other entries, both with encrypted names, and refuses a
 * zip rewritten with a lone empty jpg entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Data.Abstractions;
using UiPath.TaskMining.Uploader.Core.Exceptions;
using UiPath.TaskMining.Uploader.Core.Helpers;
using UiPath.TaskMining.Uploader.Core.Model;
using Xunit;

namespace Program.Tests.UploaderCore
{
    /// <summary>Part 008's helpers on their own: encryption, blob paths, splitting a captured zip.</summary>
    public class HelpersTests
    {
        [Fact]
        public async Task A_blob_encrypted_with_the_new_dataset_key_decrypts_with_the_key_the_study_unwraps()
        {
            // A 2048-bit RSA key pair plays the study's key; only its public half goes into
            // InitSettings.
            using var study = new RSACryptoServiceProvider(2048);
            // ToXmlString(false) exports the public parameters only, so the key can be unwrapped
            // only with this provider's private key.
            var settings = EncryptionHelper.InitSettings(new byte[16], new OrganizationPublicKey { Version = "1", PubKeyXml = study.ToXmlString(false) });
            // The false argument selects PKCS#1 v1.5 padding rather than OAEP. The unwrapped bytes
            // are a salt followed by the key.
            var saltAndKey = study.Decrypt(Convert.FromBase64String(settings.KeyEncrypted), false);
            using var aes = Aes.Create();
            // Skipping KeySaltLength bytes leaves the AES key, which the test expects to be 32
            // bytes long.
            aes.Key = saltAndKey.Skip(settings.KeySaltLength).ToArray();
            aes.IV = Convert.FromBase64String(settings.Iv);
            // The stream starts at position 5, yet the whole Jpg is expected back below, so
            // EncryptAsync has to read the data from the start.
            var data = new MemoryStream(StudyTarget.Jpg) { Position = 5 };

            var encrypted = await EncryptionHelper.EncryptAsync(data, aes);

            Assert.Equal("1", settings.KeyVersion);
            Assert.Equal(32, aes.Key.Length);
            // The first bytes of the ciphertext must differ from the plain image.
            Assert.NotEqual(StudyTarget.Jpg, encrypted.Take(StudyTarget.Jpg.Length));
            Assert.Equal(StudyTarget.Jpg, await EncryptionHelper.DecryptAsync(new MemoryStream(encrypted), aes));
        }

        /// <summary>
        /// Timestamped _dsmeta names go under metadata/, bare _dsmeta and .dsversion names stay at
        /// the root, and .recorder files go under .telemetry/. A yyyy_MM_dd_user_id name ending in
        /// .jpg.tmenc or .zip.tmenc goes to user/yyyy.MM.dd/images or user/yyyy.MM.dd/data.
        /// </summary>
        [Theory]
        [InlineData("_dsmeta.json", "_dsmeta.json")]
        [InlineData("2024-05-06T10:11:12_dsmeta.json", "metadata/2024-05-06T10:11:12_dsmeta.json")]
        [InlineData("_1.0.0.dsversion", "_1.0.0.dsversion")]
        [InlineData("2024-05-06.recorder", ".telemetry/2024-05-06.recorder")]
        [InlineData("2024_05_06_ana_000000001.jpg.tmenc", "ana/2024.05.06/images/2024_05_06_ana_000000001.jpg.tmenc")]
        [InlineData("2024_05_06_ana_000000001.zip.tmenc", "ana/2024.05.06/data/2024_05_06_ana_000000001.zip.tmenc")]
        public void Blob_paths_of_the_names_callers_give(string name, string blobPath)
        {
            Assert.Equal(blobPath, AiFabricFilePathHelper.GetAiFabricFilePath(name));
        }

        [Fact]
        public void A_ready_file_goes_where_its_encrypted_name_goes_and_other_names_are_refused()
        {
            // The identifier carries the capture time, the user and the id, from which the
            // encrypted names are built.
            var file = new ActionFile("/work/Ready/000000001.zip", new ActionIdentifier(new DateTime(2024, 5, 6, 10, 11, 12), "ana", "000000001"));

            // The flag chooses between the jpg name (true) and the zip name (false).
            Assert.Equal(AiFabricFilePathHelper.GetAiFabricFilePath("2024_05_06_ana_000000001.jpg.tmenc"),
                AiFabricFilePathHelper.GetAiFabricFilePathForQueueReadyFile(file, true));
            Assert.Equal(AiFabricFilePathHelper.GetAiFabricFilePath("2024_05_06_ana_000000001.zip.tmenc"),
                AiFabricFilePathHelper.GetAiFabricFilePathForQueueReadyFile(file, false));
            // Names of neither known shape throw UploadQueueException.
            Assert.Throws<UploadQueueException>(() => AiFabricFilePathHelper.GetAiFabricFilePath("notes.txt"));
            Assert.Throws<UploadQueueException>(() => AiFabricFilePathHelper.GetAiFabricFilePath("2024_05_06_ana.doc.tmenc"));
        }

        [Fact]
        public async Task A_captured_zip_splits_into_its_screenshot_and_a_zip_of_the_rest()
        {
            // The zip is named with a Guid, so the id inside it is that Guid; a json entry is
            // added beside the jpg and csv.
            var path = StudyTarget.WriteCapturedZip(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip"), "000000001.json");
            try
            {
                var entries = await new CapturedActionZipFile(path).LoadUploadEntriesAsync();

                // The screenshot entry comes first, then the zipped data.
                Assert.Equal(new[] { CapturedActionEntryKind.Screenshot, CapturedActionEntryKind.ZippedData }, entries.Select(e => e.Kind).ToArray());
                Assert.Equal(Path.GetFileNameWithoutExtension(path) + ".jpg.tmenc", entries[0].Filename);
                Assert.Equal(Path.GetFileNameWithoutExtension(path) + ".zip.tmenc", entries[1].Filename);
                // The file name gives only the id; the user and day in the identifier come from
                // the csv row.
                Assert.Equal("2024_05_06_ana_" + Path.GetFileNameWithoutExtension(path), entries[0].Identifier.ToStringRepresentation());
                Assert.Equal(StudyTarget.Jpg, ((MemoryStream)entries[0].Stream).ToArray());
                // The data zip keeps the csv and the extra json entry, each with its own text, and
                // leaves the jpg out.
                Assert.Equal($"{Path.GetFileNameWithoutExtension(path)}.csv:{StudyTarget.Csv}\n000000001.json:000000001.json",
                    StudyTarget.EntriesOf(new BinaryReader(entries[1].Stream).ReadBytes((int)entries[1].Stream.Length)));

                // File.Create truncates the same path, so the zip now holds one empty jpg entry
                // and nothing else.
                using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                {
                    archive.CreateEntry("000000001.jpg");
                }

                await Assert.ThrowsAsync<InvalidCapturedActionZipFileException>(() => new CapturedActionZipFile(path).LoadUploadEntriesAsync());
            }
            finally
            {
                // Runs even when an assertion fails, so no temporary zip is left behind.
                File.Delete(path);
            }
        }
    }
}
