/*
 * Maps the name of a file to upload onto its blob path. An encrypted .tmenc file must wrap either
 * a .zip archive or a .jpg image; it goes under {userId}/{date}/data/ or {userId}/{date}/images/
 * respectively, with the user id and date parsed out of the name. Unencrypted .recorder and .queue
 * logs go under .telemetry/, and a file named _dsmeta.json keeps its name as the path. Any other
 * file raises UploadQueueException.
 */
using System;
using System.Globalization;
using System.IO;
using UiPath.TaskMining.Uploader.Core;
using UiPath.TaskMining.Uploader.Core.Exceptions;
using UiPath.TaskMining.Uploader.Core.Helpers;
using UiPath.TaskMining.Uploader.Core.Model;
using UiPath.TaskMining.Uploader.Core.UploadQueue;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    internal class BlobPathResolver : IBlobPathResolver
    {
        public const string RecorderMetadataLogExtension = ".recorder";
        public const string QueueMetadataLogExtension = ".queue";
        public const string EncryptedBlobFileExtension = ".tmenc";
        public const string ArchiveExtension = ".zip";
        public const string ImageExtension = ".jpg";
        /// <summary>
        /// Length of a yyyy_MM_dd prefix such as 2021_11_10; one more character is skipped for the
        /// underscore after it.
        /// </summary>
        private const int DateSegmentLength = 10;
        private const string DateSegmentFormat = "yyyy_MM_dd";

        public string ResolveBlobPath(string blobName)
        {
            // Only the last extension is checked here. So a.zip.tmenc takes the encrypted path,
            // while a plain a.zip does not and is rejected.
            if (PathHelper.ExtensionsEquals(Path.GetExtension(blobName), EncryptedBlobFileExtension))
            {
                return EncryptedFileAiFabricFilePath(blobName);
            }

            return NotEncryptedFileAiFabricFilePath(blobName);
        }

        /// <param name="batchName">only batch name (eg. 2021_11_10_f6c9b30c-367b-4539-865e-7225ca03b6be_3190.zip) or image name within batch (eg. 2021_11_12_40d1799e-0208-446d-8feb-88873b583c72_0_3110.jpg)</param>
        /// <param name="dataType">["data"|"images"]</param>
        private static string GetAiFabricBatchOrImagePath(string batchName, string dataType)
        {
            UploadingFileInfo fileInfo = GetDataFromImageOrArchiveName(Path.GetFileNameWithoutExtension(batchName));
            // The full name, extensions included, stays as the last segment: for
            // 2021_11_10_u1_42.zip.tmenc with "data" the result is
            // u1/2021.11.10/data/2021_11_10_u1_42.zip.tmenc.
            return $"{fileInfo.UserId}/{fileInfo.Date}/{dataType}/{batchName}";
        }

        private static string GetAiFabricMetadataPath(string metadataName)
        {
            return $".telemetry/{metadataName}";
        }

        /// <summary>
        /// Receives the name with only .tmenc removed, e.g. 2021_11_10_u1_42.zip, and drops the
        /// inner extension again before splitting. A name shorter than the date prefix plus its
        /// underscore makes Substring throw ArgumentOutOfRangeException rather than
        /// UploadQueueException.
        /// </summary>
        private static UploadingFileInfo GetDataFromImageOrArchiveName(string fileName)
        {
            // Images & batch name structure: 2021_10_29_5e3e0839-c55e-49e7-9496-38501e2b446e_11
            string dateStr = fileName.Substring(0, DateSegmentLength);
            // To parse to pattern to have [userId_batchId] combination, or [userId_index_batchId] for an image within a batch
            string userIdAndBatchId = Path.GetFileNameWithoutExtension(fileName).Substring(DateSegmentLength + 1);

            // The date is parsed as UTC and kept in UTC, so the printed day never shifts with the
            // local time zone. A prefix that is not a valid date is passed through unchanged.
            bool validFormat = DateTime.TryParseExact(
                dateStr,DateSegmentFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTime dateTime);

            // Two parts are userId_batchId and three are userId_index_batchId for an image, e.g.
            // u1_0_3110 gives user u1 and id 3110. Any other count is rejected, including a user
            // id that itself contains an underscore.
            string[] parts = userIdAndBatchId.Split('_');
            if (parts.Length != 2 && parts.Length != 3)
            {
                throw new UploadQueueException("Not enough data in file name for batching architecture");
            }

            return new UploadingFileInfo
            {
                // To make expected date formatting (Settings format, yyyy.MM.dd, is defaulted to en-US)
                Date = validFormat 
                    ? dateTime.ToString("yyyy.MM.dd") 
                    : dateStr,
                UserId = parts[0],
                Id = parts[parts.Length - 1]
            };
        }

        /// <summary>
        /// The second-to-last extension picks the folder: 2021_11_12_u1_0_3110.jpg.tmenc has .jpg
        /// before .tmenc, so it goes to images.
        /// </summary>
        private static string EncryptedFileAiFabricFilePath(string encryptedFileName)
        {
            // Getting archive extensino for both encrypted archive (.zip.tmenc) and encrypted image (.jpg.tmenc)
            var beforeExtension = Path.GetExtension(Path.GetFileNameWithoutExtension(encryptedFileName));
            if (PathHelper.ExtensionsEquals(beforeExtension, ArchiveExtension))
            {
                return GetAiFabricBatchOrImagePath(encryptedFileName, "data");
            }

            if (PathHelper.ExtensionsEquals(beforeExtension, ImageExtension))
            {
                return GetAiFabricBatchOrImagePath(encryptedFileName, "images");
            }
            
            throw new UploadQueueException("Unsupported encrypted file");
        }

        private static string NotEncryptedFileAiFabricFilePath(string fileName)
        {
            string fileExt = Path.GetExtension(fileName);
            if (PathHelper.ExtensionsEquals(fileExt, RecorderMetadataLogExtension) || PathHelper.ExtensionsEquals(fileExt, QueueMetadataLogExtension))
            {
                return GetAiFabricMetadataPath(fileName);
            }

            // Matched on the file name alone, but the full argument is returned, so any directory
            // part in it stays in the blob path.
            if (PathHelper.FilenamesEquals(Path.GetFileName(fileName), "_dsmeta.json"))
            {
                return fileName;
            }

            throw new UploadQueueException("Unsupported file for uploading without encryption");
        }
        
    }
}
