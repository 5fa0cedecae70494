/*
 * Ensures that a dataset holds its "_dsmeta.json" metadata and a version marker file, and that the
 * Task Mining service has a metadata record. Dataset files are always reached through signed URLs:
 * the AifClient is asked for a URL, and the first URL returned is used to upload or download.
 * EnsureHasMetadataAsync first syncs the service record, then creates the dataset file if it is
 * absent. After that it waits and downloads the file again, so its result is whatever copy ended
 * up stored. Both public methods do nothing without a public key.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TaskMining.Common.Helpers;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.Core;

namespace UiPath.TaskMining.Uploader.Core.Helpers
{
    public static class DatasetMetadataHelper
    {
        private const        string   DatasetMetadataFile = "_dsmeta.json";
        /// <summary>
        /// Serves both as the content of the version file and as part of its name.
        /// </summary>
        private const        string   Version             = "1.0.0";
        private static readonly TimeSpan MetadataDelay       = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan MetadataTmServiceDelay       = TimeSpan.FromSeconds(3);

        /// <summary>
        /// camelCase names are used both when writing and when reading metadata, so the two must
        /// agree for a round trip.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings =
            new JsonSerializerSettings {ContractResolver = new CamelCasePropertyNamesContractResolver()};

        /// <summary>
        ///     Try to fetch "_dsmeta.json" metadata file from dataset.
        /// </summary>
        /// <param name="context">Uploader context.</param>
        /// <param name="logger">Logger to provide meaningfull logs.</param>
        /// <returns>Instance of metadata file or <code>NULL</code> when it is not available.</returns>
        public static async Task<DatasetMetadata> EnsureHasMetadataAsync(this UploadQueue.Context context,
            ILogger logger)
        {
            logger?.LogInformation("Ensuring the dataset contains metadata file...");
            // Without a public key, nothing is fetched or uploaded and the caller gets null.
            if (context.PublicKey == null)
            {
                logger?.LogInformation("Public key is not set, terminating check");
                return null;
            }

            var aifClient = context.AifClient;

            // The service call rethrows every failure, so a service error aborts the whole method
            // before the dataset is touched.
            var metadata = await DownloadTaskMiningDsmetaAsync(context, logger);
            if(metadata == null)
            {
                logger?.LogInformation("Metadata not stored in Task Mining service db");
                await UploadTaskMiningMetaData(context, logger);

                //wait a bit to let the TM service do the changed in CW
                await Task.Delay(MetadataTmServiceDelay);
            }

            // Null here means only a 404; any other API error propagates.
            var dsMeta = await DownloadDsmetaAsync(context, logger);
            if (dsMeta == null)
            {
                logger?.LogInformation("Metadata file not located");
                logger?.LogInformation("Generating metadata file");
                // The same serialized bytes are uploaded twice: once as the dataset-level file and
                // once as a timestamped copy.
                var metadataFileContent = JsonConvert.SerializeObject(PrepareDsMetaModel(context), JsonSettings);
                logger?.LogInformation("Metadata file generated");
                var metadataFile = Encoding.UTF8.GetBytes(metadataFileContent);
                
                await UploadMetaData(DatasetMetadataFile, metadataFile, context, logger, aifClient);
                
                // The timestamped name ends in "_dsmeta.json", so the path helper places it under
                // "metadata/".
                var userMetaDataFileName = AiFabricFilePathHelper.GetAiFabricFilePath(GenerateUserMetaDataFileName());
                await UploadMetaData(userMetaDataFileName, metadataFile, context, logger, aifClient);
            }
            else
            {
                logger?.LogInformation("Metadata file exists, should not be overriden.");
            }

            // Waiting before the final read lets a concurrent instance's upload land, so every
            // caller reads back the copy that was actually stored.
            await Task.Delay(MetadataDelay);
            logger?.LogInformation($"Awaiting {MetadataDelay} to ensure race condition elimiated in case of concurrent usage of the app...");

            return await DownloadDsmetaAsync(context, logger);
        }

        /// <summary>
        /// Failures are logged and swallowed, so a failed upload does not stop the caller. The
        /// final download then decides the result.
        /// </summary>
        private static async Task UploadMetaData(string metadataName, byte[] metadataFile, UploadQueue.Context context,
            ILogger logger, IAifClient aifClient)
        {
            logger?.LogInformation($"Uploading metadata file {metadataName}");
            try
            {
                var signedUrl =
                    await aifClient.SignedUrl.GetSignedUrlForUploadAsync(metadataName, context.Metadata.Dataset);
                await aifClient.DatasetFiles.UploadAsync(signedUrl.Data[0], metadataFile);
            }
            catch (ApiRequestException ex)
            {
                LogHelper.LogApiException(logger, ex, $"Fetching metadata {metadataName} file failed");
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Fetching metadata {metadataName} file failed");
            }
        }

        /// <summary>
        /// Only ApiRequestException is handled. A 404 yields null and other status codes rethrow,
        /// while deserialization and other errors propagate unchanged.
        /// </summary>
        private static async Task<DatasetMetadata> DownloadDsmetaAsync(UploadQueue.Context context, ILogger logger)
        {
            try
            {
                var aifClient = context.AifClient;

                logger?.LogInformation("Fetching metadata file ...");
                logger?.LogTrace("CONTEXT is ", context);   
                logger?.LogTrace("client is ", context.TaskMiningClient);
            

                var signedUrl = await aifClient.SignedUrl.GetSignedUrlForDownloadAsync(DatasetMetadataFile, context.Metadata.Dataset);
                var metadataFile = await aifClient.DatasetFiles.DownloadAsync(signedUrl.Data[0]);
                return JsonConvert.DeserializeObject<DatasetMetadata>(Encoding.UTF8.GetString(metadataFile), JsonSettings);
            }
            catch (ApiRequestException ex)
            {
                LogHelper.LogApiException(logger, ex, $"Fetching metadata file failed");
                if (ex.Response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                throw;
            }

        }

        /// <summary>
        /// Returns true only when the file downloads and is non-empty. Every error, including
        /// transient ones, returns false, which makes EnsureHasVersionAsync upload the file again.
        /// </summary>
        private static async Task<bool> DownloadDsVersionAsync(UploadQueue.Context context, IAifClient aifClient, ILogger logger)
        {
            try
            {
                logger?.LogInformation("Fetching dsversion");
                var dsversionFilePath = GetDsVersionFilePath();
                var signedUrl = await aifClient.SignedUrl.GetSignedUrlForDownloadAsync(dsversionFilePath, context.Metadata.Dataset);
                var dsversionFile = await aifClient.DatasetFiles.DownloadAsync(signedUrl.Data[0]);
                return dsversionFile.Length > 0;
            }
            catch (ApiRequestException ex)
            {
                LogHelper.LogApiException(logger, ex, $"Fetching metadata file failed");
                return false;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Fetching metadata file failed");
                return false;
            }

        }

        /// <summary>
        /// Unlike UploadMetaData, the upload here is not wrapped, so its failures reach the caller.
        /// </summary>
        public static async Task EnsureHasVersionAsync(this UploadQueue.Context context, ILogger logger)
        {
            logger?.LogInformation("Ensuring the dataset contains dsmeta file...");
            if (context.PublicKey == null)
            {
                logger?.LogInformation("Public key is not set, terminating check");
                return;
            }

            var dsVersion = await DownloadDsVersionAsync(context, context.AifClient, logger);
            if (!dsVersion)
            {
                logger?.LogInformation("dsversion file not located");
                var dsversionFile = Encoding.UTF8.GetBytes(Version);

                var signedUrl = await context.AifClient.SignedUrl.GetSignedUrlForUploadAsync(GetDsVersionFilePath(), context.Metadata.Dataset);
                await context.AifClient.DatasetFiles.UploadAsync(signedUrl.Data[0], dsversionFile);
            }
            else
            {
                logger?.LogInformation("dsversion file exists, should not be overriden.");
            }
        }

        /// <summary>
        /// Only the length of the Id's byte array matters, because InitSettings overwrites the
        /// array with random salt. Each call therefore produces a new key, salt and IV.
        /// </summary>
        private static DatasetMetadata PrepareDsMetaModel(UploadQueue.Context context)
        {
            var saltBytes = context.Metadata.Dataset.Id.ToByteArray();
            return new DatasetMetadata
            {
                CompanyId = context.Metadata.CompanyId,
                TenantId = context.Metadata.TenantId,
                ProjectId = context.Metadata.TaskMiningProject.Id,
                StudyId = context.Metadata.StudyId,
                DatasetId = context.Metadata.Dataset.Id,
                DatasetName = context.Metadata.Dataset.Name,
                UploaderVersion = "1.21.3.082",
                Encryption = EncryptionHelper.InitSettings(saltBytes, context.PublicKey)
            };
        }

        private static string GenerateUserMetaDataFileName()
        {
            // The "s" format gives a sortable UTC timestamp, yyyy-MM-ddTHH:mm:ss, followed
            // directly by "_dsmeta.json".
            return DateTime.UtcNow.ToString("s") + DatasetMetadataFile;
        }

        private static string GetDsVersionFilePath()
        {
            // With Version "1.0.0" this gives "_1.0.0.dsversion".
            return "_" + Version + ".dsversion";
        }

        /// <summary>
        /// Every failure is logged and rethrown. The caller treats a null result as the service
        /// having no record.
        /// </summary>
        private static async Task<DatasetMetadata> DownloadTaskMiningDsmetaAsync(UploadQueue.Context context, ILogger logger)
        {
            try
            {
                logger?.LogInformation("Fetching metadata file from Task Mining service ...");
                return await context.TaskMiningClient.Metadata.GetMetadata(context.Metadata.StudyId);
            }
            catch (ApiRequestException ex)
            {
                LogHelper.LogApiException(logger, ex, $"Fetching metadata file from Task Mining service failed");
                throw;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Fetching metadata file from Task Mining service failed");
                throw;
            }
        }

        private static async Task UploadTaskMiningMetaData(UploadQueue.Context context, ILogger logger)
        {
            try
            {
                // The service record reuses the dataset's existing file when there is one, and
                // builds a fresh model only on a 404.
                var metadata = await DownloadDsmetaAsync(context, logger);
                if (metadata == null)
                {
                    logger?.LogInformation("Generating metadata content for Task Mining service");
                    metadata = PrepareDsMetaModel(context);
                }
                await context.TaskMiningClient.Metadata.SaveMetadata(metadata);
            }
            catch (ApiRequestException ex)
            {
                LogHelper.LogApiException(logger, ex, $"Saving metadata failed");
                throw;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Saving metadata failed");
                throw;
            }
        }
    }
}
