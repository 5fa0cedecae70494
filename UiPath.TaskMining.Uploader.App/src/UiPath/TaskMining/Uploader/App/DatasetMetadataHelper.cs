/*
 * Makes sure a dataset carries its metadata and version marker files, and creates them only when
 * they are absent. EnsureHasMetadataAsync first asks TaskMiningClient for the study's metadata. If
 * there is none, it saves the dataset's existing _dsmeta.json there, or a freshly built model when
 * that file is missing. It then checks the dataset storage reached through AifClient for
 * _dsmeta.json and, if it is missing, uploads a generated file under that name plus a timestamped
 * copy. After a fixed wait it reads _dsmeta.json back, so the caller gets whatever file ended up
 * stored. EnsureHasVersionAsync separately writes a version marker file, and both public methods
 * return early when the context has no public key.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.Core.Helpers;

namespace UiPath.TaskMining.Uploader.App
{
    public static class DatasetMetadataHelper
    {
        /// <summary>
        /// Name of the metadata file at the dataset root; it is also the suffix of the timestamped
        /// copy built by GenerateUserMetaDataFileName.
        /// </summary>
        private const string DatasetMetadataFile = "_dsmeta.json";
        /// <summary>
        /// Used twice: as the content of the version marker and inside its name, giving
        /// "_1.0.0.dsversion".
        /// </summary>
        private const string Version = "1.0.0";

        /// <summary>
        /// The same camelCase settings serve for writing and reading, so a file this class uploads
        /// deserializes back into the same properties.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Wait before the final read of _dsmeta.json, so that uploads from concurrent instances
        /// settle and each instance reads back the same stored file.
        /// </summary>
        private static readonly TimeSpan MetadataDelay = TimeSpan.FromSeconds(4);

        private static readonly TimeSpan MetadataTmServiceDelay = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Returns null without any remote call when PublicKey is null. Otherwise it returns the
        /// model read from the stored _dsmeta.json, or null if that read gets a 404. Failures from
        /// TaskMiningClient propagate, but failed storage uploads are only logged.
        /// </summary>
        public static async Task<global::TaskMining.Portal.Client.TaskMining.Models.Dataset.DatasetMetadata> EnsureHasMetadataAsync(this UploadQueueContext context, ILogger logger)
        {
            logger?.LogInformation("Ensuring the dataset contains metadata file...");
            if (context.PublicKey == null)
            {
                logger?.LogInformation("Public key is not set, terminating check");
                return null;
            }

            AifClient aifClient = context.AifClient;

            // This step must run before the storage check below: UploadTaskMiningMetaData reads
            // any existing _dsmeta.json first, so an existing file's encryption settings are
            // reused rather than replaced by a newly generated model.
            if (await DownloadTaskMiningDsmetaAsync(context, logger) == null)
            {
                logger?.LogInformation("Metadata not stored in Task Mining service db");
                await UploadTaskMiningMetaData(context, logger);

                // NOTE: Before writing metadata to Storage Bucket we'll wait few seconds to sync with Task Mining db async process
                await Task.Delay(MetadataTmServiceDelay);
            }

            if (await DownloadDsmetaAsync(context, logger) == null)
            {
                logger?.LogInformation("Metadata file not located");
                // Generated once, so the root file and the timestamped copy get identical bytes.
                byte[] metadataFile = GenerateMetadataFile(context, logger);
                await UploadMetaData(DatasetMetadataFile, metadataFile, context, logger, aifClient);
                // The copy's name is a UTC timestamp followed by _dsmeta.json, mapped through
                // AiFabricFilePathHelper.GetAiFabricFilePath; the root file name is passed as is.
                await UploadMetaData(AiFabricFilePathHelper.GetAiFabricFilePath(GenerateUserMetaDataFileName()), metadataFile, context, logger, aifClient);
            }
            else
            {
                logger?.LogInformation("Metadata file exists, should not be overriden.");
            }

            // The read-back may return another instance's file rather than the one just generated,
            // which is what gives every concurrent caller one shared answer.
            await Task.Delay(MetadataDelay);

            logger?.LogInformation("Awaiting {0} to ensure race condition elimiated in case of concurrent usage of the app...", MetadataDelay);
            return await DownloadDsmetaAsync(context, logger);
        }

        /// <summary>
        /// Serializes the model from PrepareDsMetaModel with the camelCase settings and returns it
        /// as UTF-8 bytes.
        /// </summary>
        private static byte[] GenerateMetadataFile(UploadQueueContext context, ILogger logger)
        {
            if (logger != null) { logger.LogInformation("Generating metadata file"); }
            string content = JsonConvert.SerializeObject(PrepareDsMetaModel(context), JsonSettings);
            if (logger != null) { logger.LogInformation("Metadata file generated"); }
            return Encoding.UTF8.GetBytes(content);
        }

        /// <summary>
        /// Asks for a signed upload URL for the name in context.Dataset and uploads the bytes to
        /// the first URL returned. Every exception is logged and swallowed, so the caller carries
        /// on even when the upload failed.
        /// </summary>
        private static async Task UploadMetaData(string metadataName, byte[] metadataFile, UploadQueueContext context,
            ILogger logger,
            AifClient aifClient)
        {
            logger?.LogInformation("Uploading metadata file " + metadataName);
            try
            {
                var uploadSignedUrl = await aifClient.SignedUrl.GetSignedUrlForUploadAsync(metadataName, context.Dataset);
                await aifClient.DatasetFiles.UploadAsync(uploadSignedUrl.Data[0], metadataFile);
            }
            catch (ApiRequestException ex)
            {
                string message =
                    $"Fetching metadata {metadataName} file failed;\n" +
                    $"HTTP Code: {ex.Response.StatusCode};\n" +
                    $"Response: {ex.Response?.ContentString}";
                logger?.LogError(ex, message);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Fetching metadata " + metadataName + " file failed");
            }
        }

        /// <summary>
        /// Reads the root _dsmeta.json through a signed download URL and deserializes it. It
        /// returns null only when the service answers 404. Other API errors are logged and
        /// rethrown, and any other exception propagates without logging because nothing catches it.
        /// </summary>
        private static async Task<global::TaskMining.Portal.Client.TaskMining.Models.Dataset.DatasetMetadata> DownloadDsmetaAsync(UploadQueueContext context, ILogger logger)
        {
            try
            {
                var aifClient = context.AifClient;

                logger?.LogInformation("Fetching metadata file ...");
                var downloadSignedUrl = await aifClient.SignedUrl.GetSignedUrlForDownloadAsync(DatasetMetadataFile, context.Dataset);
                var metadataContent = await aifClient.DatasetFiles.DownloadAsync(downloadSignedUrl.Data[0]);

                return JsonConvert.DeserializeObject<global::TaskMining.Portal.Client.TaskMining.Models.Dataset.DatasetMetadata>(Encoding.UTF8.GetString(metadataContent),
                    JsonSettings);
            }
            catch (ApiRequestException ex)
            {
                string message =
                    "Fetching metadata file failed;\n" +
                    $"HTTP Code: {ex.Response.StatusCode};\n" +
                    $"Response: {ex.Response?.ContentString}";
                logger?.LogError(ex, message);

                // A 404 means the file does not exist yet, which callers take as the signal to
                // create it.
                if (ex.Response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true only when the marker downloads with non-empty content. Any failure, 404 or
        /// otherwise, yields false, so EnsureHasVersionAsync writes the marker in each of those
        /// cases.
        /// </summary>
        private static async Task<bool> DownloadDsVersionAsync(UploadQueueContext context, AifClient aifClient, ILogger logger)
        {
            try
            {
                logger?.LogInformation("Fetching dsversion");

                var dsVersionFilePath = GetDsVersionFilePath();
                var downloadSignedUrl =
                    await aifClient.SignedUrl.GetSignedUrlForDownloadAsync(dsVersionFilePath, context.Dataset);
                var dsVersionContent = await aifClient.DatasetFiles.DownloadAsync(downloadSignedUrl.Data[0]);

                return dsVersionContent.Length != 0;
            }
            catch (ApiRequestException ex)
            {
                string message =
                    $"Fetching dsversion file failed;\n" +
                    $"HTTP Code: {ex.Response.StatusCode};\n" +
                    $"Response: {ex.Response?.ContentString}";
                logger?.LogError(ex, message);
                return false;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Fetching dsversion file failed");
                return false;
            }
        }

        /// <summary>
        /// Returns without action when PublicKey is null. Unlike UploadMetaData, exceptions from
        /// the upload here are not caught and reach the caller.
        /// </summary>
        public static async Task EnsureHasVersionAsync(this UploadQueueContext context, ILogger logger)
        {
            logger?.LogInformation("Ensuring the dataset contains dsverion file...");
            if (context.PublicKey == null)
            {
                logger?.LogInformation("Public key is not set, terminating check");
                return;
            }

            AifClient aifClient = context.AifClient;

            if (!await DownloadDsVersionAsync(context, aifClient, logger))
            {
                logger?.LogInformation("dsversion file not located");
                // The marker's content is the Version string "1.0.0" encoded as UTF-8.
                byte[] data = Encoding.UTF8.GetBytes(Version);
                var uploadSignedUrl =
                    await context.AifClient.SignedUrl.GetSignedUrlForUploadAsync(GetDsVersionFilePath(), context.Dataset);
                await context.AifClient.DatasetFiles.UploadAsync(uploadSignedUrl.Data[0], data);
            }
            else
            {
                logger?.LogInformation("dsversion file exists, should not be overriden.");
            }
        }

        /// <summary>
        /// Builds the metadata from the identities held by the context. The encryption settings
        /// come from EncryptionHelper.InitSettings, given the dataset Id as its 16 GUID bytes and
        /// the public key.
        /// </summary>
        private static global::TaskMining.Portal.Client.TaskMining.Models.Dataset.DatasetMetadata PrepareDsMetaModel(UploadQueueContext context)
        {
            byte[] datasetId = context.Dataset.Id.ToByteArray();

            return new global::TaskMining.Portal.Client.TaskMining.Models.Dataset.DatasetMetadata()
            {
                CompanyId = context.CompanyId,
                TenantId = context.TenantId,
                ProjectId = context.TaskMiningProject.Id,
                StudyId = context.StudyId,
                DatasetId = context.Dataset.Id,
                DatasetName = context.Dataset.Name,
                UploaderVersion = AppVersionHelper.GetAppVersion(),
                Encryption = Uploader.Core.Helpers.EncryptionHelper.InitSettings(datasetId, context.PublicKey),
            };
        }

        private static string GenerateUserMetaDataFileName()
        {
            // The "s" format is the sortable pattern yyyy-MM-ddTHH:mm:ss with no offset, joined
            // directly to _dsmeta.json without a separator.
            return $"{DateTime.UtcNow.ToString("s")}{DatasetMetadataFile}";
        }

        private static string GetDsVersionFilePath()
        {
            return $"_{Version}.dsversion";
        }

        /// <summary>
        /// Fetches the stored metadata for StudyId; a null result means the service holds none.
        /// Every failure is logged and rethrown, which aborts EnsureHasMetadataAsync.
        /// </summary>
        private static async Task<global::TaskMining.Portal.Client.TaskMining.Models.Dataset.DatasetMetadata> DownloadTaskMiningDsmetaAsync(UploadQueueContext context, ILogger logger)
        {
            try
            {
                logger?.LogInformation("Fetching metadata file from Task Mining service ...");
                return await context.TaskMiningClient.Metadata.GetMetadata(context.StudyId);
            }
            catch (ApiRequestException ex)
            {
                string message =
                    "Fetching metadata file from Task Mining service failed;\n" +
                    $"HTTP Code: {ex.Response.StatusCode};\n" +
                    $"Response: {ex.Response?.ContentString}";

                logger?.LogError(ex, message);
                throw;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Fetching metadata file from Task Mining service failed");
                throw;
            }
        }

        /// <summary>
        /// Prefers the dataset's existing _dsmeta.json, so the service record matches what storage
        /// already holds, and builds a new model only when that file is absent. Any failure is
        /// logged and rethrown.
        /// </summary>
        private static async Task UploadTaskMiningMetaData(UploadQueueContext context, ILogger logger)
        {
            try
            {
                // NOTE: Make sure that this is the first call for downloading file
                var dsMetadata = await DownloadDsmetaAsync(context, logger);

                if (dsMetadata == null)
                {
                    logger?.LogInformation("Generating metadata content for Task Mining service");
                    dsMetadata = PrepareDsMetaModel(context);
                }
    
                await context.TaskMiningClient.Metadata.SaveMetadata(dsMetadata);
            }
            catch (ApiRequestException ex)
            {
                string message =
                    "Saving metadata failed;\n" +
                    $"HTTP Code: {ex.Response.StatusCode};\n" +
                    $"Response: {ex.Response?.ContentString}";

                logger?.LogError(ex, message);
                throw;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Saving metadata failed");
                throw;
            }
        }
    }
}
