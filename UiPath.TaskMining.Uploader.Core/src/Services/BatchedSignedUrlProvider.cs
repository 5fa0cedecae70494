using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.TaskMining.Uploader.Core.Exceptions;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// Gathers the upload URLs asked for at about the same time and fetches them with one batch request.
/// Each caller gets the URL at its blob's index in the reply.
/// </summary>
public class BatchedSignedUrlProvider : ISignedUrlProvider
{
    /// <summary>
    /// A batch that never reaches BatchSizeLimit is sent this long after its first request joined
    /// it.
    /// </summary>
    private static readonly TimeSpan BatchFillingTime = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Reaching this many requests sends the batch at once, without waiting for the timer. Example:
    /// 250 requests within 200 ms go as 100, 100, then 50 when the last list's timer fires.
    /// </summary>
    private const int BatchSizeLimit = 100;

    private readonly ISignedUrlApiResource _signedUrlApi;
    private readonly Dataset _dataset;
    private readonly ILogger<BatchedSignedUrlProvider> _logger;

    private readonly object _sync = new();
    private List<PendingRequest> _pending = new();

    public BatchedSignedUrlProvider(ISignedUrlApiResource signedUrlApi, Dataset dataset, ILogger<BatchedSignedUrlProvider> logger)
    {
        _signedUrlApi = signedUrlApi;
        _dataset = dataset;
        _logger = logger;
    }

    public Task<SignedUrl> RequestSignedUrlAsync(string blobPath)
    {
        var request = new PendingRequest(blobPath);
        List<PendingRequest> fullBatch = null;
        List<PendingRequest> newBatch = null;

        // The list is swapped under the lock, so each request lands in exactly one batch; sending
        // happens outside the lock.
        lock (_sync)
        {
            _pending.Add(request);
            if (_pending.Count >= BatchSizeLimit)
            {
                fullBatch = _pending;
                _pending = new List<PendingRequest>();
            }
            else if (_pending.Count == 1)
            {
                // Only the first request of a list starts a timer; later requests ride on it.
                newBatch = _pending;
            }
        }

        if (fullBatch != null)
        {
            _ = SendBatchAsync(fullBatch);
        }
        else if (newBatch != null)
        {
            _ = SendAfterFillingTimeAsync(newBatch);
        }

        return request.Completion.Task;
    }

    private async Task SendAfterFillingTimeAsync(List<PendingRequest> batch)
    {
        await Task.Delay(BatchFillingTime).ConfigureAwait(false);

        // Comparing the list instance tells this timer's batch apart from a newer list started
        // after a full swap.
        lock (_sync)
        {
            if (!ReferenceEquals(_pending, batch))
            {
                // Already sent when it became full.
                return;
            }

            _pending = new List<PendingRequest>();
        }

        await SendBatchAsync(batch).ConfigureAwait(false);
    }

    private async Task SendBatchAsync(List<PendingRequest> batch)
    {
        try
        {
            _logger?.LogDebug($"Requesting {batch.Count} signed URLs");

            var response = await _signedUrlApi.GetSignedUrlBatchAsync(new BatchSignedUrlRequest
            {
                Dataset = _dataset,
                BlobPaths = batch.Select(x => x.BlobPath).ToArray(),
                Method = SignedUrlMethod.Put
            }).ConfigureAwait(false);

            var urls = response?.Data ?? new SignedUrl[0];
            // Replies match requests by index; a missing or null entry fails only that blob.
            for (var i = 0; i < batch.Count; i++)
            {
                if (i < urls.Length && urls[i] != null)
                {
                    batch[i].Completion.TrySetResult(urls[i]);
                }
                else
                {
                    batch[i].Completion.TrySetException(
                        new UploadQueueException($"No signed URL was returned for '{batch[i].BlobPath}'"));
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, $"Signed URL batch of {batch.Count} failed");
            // TrySetException leaves requests already completed in the loop above with their
            // result.
            foreach (var request in batch)
            {
                request.Completion.TrySetException(ex);
            }
        }
    }

    private class PendingRequest
    {
        public PendingRequest(string blobPath)
        {
            BlobPath = blobPath;
        }

        public string BlobPath { get; }

        /// <summary>
        /// Asynchronous continuations keep callers' code from running inside the completion loop
        /// and delaying the rest of the batch.
        /// </summary>
        public TaskCompletionSource<SignedUrl> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
