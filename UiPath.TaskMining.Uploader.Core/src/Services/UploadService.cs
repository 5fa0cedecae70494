/*
 * Uploads one captured action zip: it checks the file can be opened, loads its entries, then
 * encrypts and uploads each entry in turn, stopping at the first entry that fails. Each failure is
 * turned into a TransportFileResult of its own kind (access, content, precondition, transport),
 * and cancellation through the token becomes a Cancelled result. Signed URLs come from the
 * function passed in, requested lazily per blob and reused across that blob's attempts. The number
 * of attempts per blob comes from the configuration, with a fixed pause between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TaskMining.Common.Helpers;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.TaskMining.Data.Abstractions;
using UiPath.TaskMining.Uploader.Core.Extensions;
using UiPath.TaskMining.Uploader.Core.Helpers;
using UiPath.TaskMining.Uploader.Core.Model;
using UiPath.TaskMining.Uploader.Core.UploadQueue;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// Uploads one captured action zip: splits it into its screenshot and its data zip, encrypts each with
/// the dataset key and puts each to its signed URL in the dataset, trying each blob several times.
/// </summary>
public class UploadService
{
    /// <summary>
    /// Pause between two attempts for the same blob; none follows the last attempt.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    private readonly IContext _context;
    private readonly Configuration _configuration;
    private readonly Func<string, Task<SignedUrl>> _requestSignedUrl;
    private readonly ILogger<UploadService> _logger;

    public UploadService(
        IContext context,
        Configuration configuration,
        Func<string, Task<SignedUrl>> requestSignedUrl,
        ILogger<UploadService> logger)
    {
        _context = context;
        _configuration = configuration;
        _requestSignedUrl = requestSignedUrl;
        _logger = logger;
    }

    public async Task<TransportFileResult> UploadAsync(string file, CancellationToken cancellation)
    {
        try
        {
            var zipFile = new CapturedActionZipFile(file);
            if (!await zipFile.TryAccessAsync())
            {
                _logger.LogWarning($"File '{file}' can not be accessed");
                return TransportFileResult.AccessFailed(file);
            }

            IList<CapturedActionUploadEntry> entries;
            try
            {
                // Reading can still fail after the access check, so the load has its own handling
                // below.
                entries = await zipFile.LoadUploadEntriesAsync(cancellation);
            }
            catch (FileNotFoundException)
            {
                return TransportFileResult.AccessFailed(file);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _logger.LogError(ex, $"File '{file}' is not a valid captured action zip");
                return TransportFileResult.ContentExpectationFailed(file, ex);
            }

            try
            {
                // Entries go one after another; the first unsuccessful result is returned and
                // later entries are not tried.
                foreach (var entry in entries)
                {
                    var result = await UploadEntryAsync(file, entry, cancellation);
                    if (!result.Successful)
                    {
                        return result;
                    }
                }

                return TransportFileResult.Success(file);
            }
            finally
            {
                // Runs on success, on a failed entry and on an exception alike, so every entry
                // stream is disposed once loading succeeded.
                entries.DisposeAll();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return TransportFileResult.Cancelled(file);
        }
    }

    private async Task<TransportFileResult> UploadEntryAsync(string file, CapturedActionUploadEntry entry, CancellationToken cancellation)
    {
        var isImage = entry.Kind == CapturedActionEntryKind.Screenshot;
        var blobPath = AiFabricFilePathHelper.GetAiFabricFilePathForQueueReadyFile(new ActionFile(file, entry.Identifier), isImage);

        byte[] data;
        try
        {
            // Encrypted once before the loop, so every attempt sends the same bytes without
            // reading the stream again.
            data = await EncryptionHelper.EncryptAsync(entry.Stream, _context.Aes, cancellation);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            _logger.LogError(ex, $"Failed to encrypt blob '{entry.Filename}'");
            return TransportFileResult.PreconditionFailed(file, ex);
        }

        // A configured value of 0 still gives one attempt.
        var attempts = Math.Max(1u, _configuration.MaxFileUploadAttempts);
        SignedUrl signedUrl = null;
        Exception lastError = null;
        for (var attempt = 1u; attempt <= attempts; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                // The URL is requested on the first attempt and kept; if that request throws, it
                // stays null and is asked for again on the next attempt.
                signedUrl ??= await _requestSignedUrl(blobPath);
                await _context.AifClient.DatasetFiles.UploadAsync(signedUrl, data);
                return TransportFileResult.Success(file);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                lastError = ex;
                var message = $"Failed to upload blob '{blobPath}' (attempt {attempt} of {attempts})";
                if (ex is ApiRequestException apiException)
                {
                    _logger.LogApiException(apiException, message, apiException.InnerException is HttpRequestException);
                }
                else
                {
                    _logger.LogWarning(ex, message);
                }
            }

            // With 3 attempts: attempt 1, delay, attempt 2, delay, attempt 3, then TransportFailed
            // with the error of attempt 3.
            if (attempt < attempts)
            {
                // Cancellation during the delay throws OperationCanceledException, which
                // UploadAsync turns into Cancelled.
                await Task.Delay(RetryDelay, cancellation);
            }
        }

        return TransportFileResult.TransportFailed(file, lastError);
    }
}
