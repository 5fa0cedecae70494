/*
 * Maps the names of local files queued for upload to their paths inside an AI Fabric dataset.
 * Names ending in ".tmenc" are split by their inner extension: ".zip" goes to a "data" folder and
 * ".jpg" to an "images" folder. The date and user segments of those names become a
 * "user/date/type/name" path. Names without encryption must be dataset metadata files, which go to
 * the root, ".telemetry/" or "metadata/". Queue-ready files build the same kind of path from their
 * Id rather than their name, and any other name throws UploadQueueException.
 */
using System;
using System.IO;
using UiPath.TaskMining.Data.Abstractions;
using UiPath.TaskMining.Uploader.Core.Exceptions;
using UiPath.TaskMining.Uploader.Core.Model;

namespace UiPath.TaskMining.Uploader.Core.Helpers
{
    public class AiFabricFilePathHelper
    {
        /// <summary>
        /// Length of the date prefix at the start of a batch or image name. For example,
        /// "2021_03_05_u1_42.zip.tmenc" yields the date "2021_03_05", which becomes "2021.03.05",
        /// and the path "u1/2021.03.05/data/2021_03_05_u1_42.zip.tmenc".
        /// </summary>
        private const int DateSegmentLength = 10;

        public static string GetAiFabricFilePath(string fileName)
        {
            // The extension is lowercased, so ".TMENC" also counts as encrypted.
            return Path.GetExtension(fileName).ToLower() != ".tmenc"
                ? NotEncryptedFileAiFabricFilePath(fileName)
                : EncryptedFileAiFabricFilePath(fileName);
        }


        /// <summary>
        /// Returns null for a null file. Otherwise the path comes only from the file's Id and the
        /// isImage flag, so the encrypted ".jpg.tmenc" or ".zip.tmenc" name is produced whatever
        /// the local file is called.
        /// </summary>
        public static string GetAiFabricFilePathForQueueReadyFile(IActionFile file, bool isImage)
        {
            if (file == null)
            {
                return null;
            }
            string fileId = Path.GetFileNameWithoutExtension(file.Path);

            // Throws only when both checks fail, so a 9-character name passes even outside a
            // "ready" folder, and a file in "ready" passes with any name length.
            if (fileId?.Length != 9 &&
                !"ready".Equals(Path.GetFileName(Path.GetDirectoryName(file.Path))?.ToLower()))
            {
                throw new UploadQueueException("File " + fileId  + " is not in Ready folder");
            }


            var fileType =   isImage ?  "images":"data" ;

            var fileExt = isImage ?  ".jpg":".zip";
            var name = file.Id.ToStringRepresentation() + fileExt + ".tmenc";
            // The "yyyy.MM.dd" date matches the dotted date that GetDataFromImageOrArchiveName
            // builds, so both routes file the same day under the same folder.
            return $"{file.Id.UserId}/{file.Id.Date.ToString("yyyy.MM.dd")}/{fileType}/{name}";
        } 

        private static string GetAiFabricBatchOrImagePath(string batchName, string dataType)
        {
            UploadingFileInfo fileInfo = GetDataFromImageOrArchiveName(Path.GetFileNameWithoutExtension(batchName));

            return fileInfo.UserId + "/" +
                   fileInfo.Date + "/" +
                   dataType + "/" +
                   batchName;
        }

        private static string GetAiFabricMetadataPath(string metadataName)
        {
            return $".telemetry/{metadataName}";
        }

        private static UploadingFileInfo GetDataFromImageOrArchiveName(string fileName)
        {
            var fileInfo = new UploadingFileInfo();
            // Names shorter than 10 characters make Substring throw ArgumentOutOfRangeException
            // rather than UploadQueueException.
            string dateString = fileName.Substring(0, DateSegmentLength);

            // This strips the remaining ".zip" or ".jpg" and skips the date plus one separator
            // character, leaving "user_id".
            string nameWithoutDate = Path.GetFileNameWithoutExtension(fileName).Substring(DateSegmentLength+1);

            var metadata = nameWithoutDate.Split('_');
            // Exactly one underscore must remain, so an id or user that contains "_" is rejected.
            if (metadata.Length != 2)
            {
                throw new UploadQueueException("Not enough data in file name for batching architecture: " + fileName);
            }

            fileInfo.Date = dateString.Replace("_", ".");
            fileInfo.UserId = metadata[0];
            fileInfo.Id = metadata[1];
            return fileInfo;
        }

        private static string EncryptedFileAiFabricFilePath(string encryptedFileName)
        {
            var encryptedFileExtension = Path.GetExtension(Path.GetFileNameWithoutExtension(encryptedFileName))?.ToLower();
            switch (encryptedFileExtension)
            {
                case ".zip":
                    return GetAiFabricBatchOrImagePath(encryptedFileName, "data");
                case ".jpg":
                    return GetAiFabricBatchOrImagePath(encryptedFileName, "images");
                default:
                    throw new UploadQueueException("Unsupported encrypted file");
            }
        }

        private static string NotEncryptedFileAiFabricFilePath(string fileName)
        {
            var extension = Path.GetExtension(fileName).ToLower();
            switch (extension)
            {
                // Recorder and queue files go under ".telemetry/".
                case ".recorder":
                case ".queue":
                    return GetAiFabricMetadataPath(fileName);
                case ".dsversion":
                    return fileName;
                default:
                {
                    // The dataset-level metadata file stays at the root, while timestamped copies
                    // ending in "_dsmeta.json" go under "metadata/". Such a ".json" name only
                    // reaches this check through the default branch.
                    if (fileName == "_dsmeta.json")
                    {
                        return fileName;
                    }
                    if (fileName.EndsWith("_dsmeta.json"))
                    {
                        return "metadata/" + fileName;
                    }
                    throw new UploadQueueException("Unsupported file for uploading without encryption: " + fileName);
                }
            }
        }
    }
}
