using System;
using System.Security.Cryptography;
using UiPath.Portal.Client.AiFabric;
using UiPath.TaskMining.Uploader.Core.UploadQueue;

namespace UiPath.TaskMining.Uploader.Core.Services;

/// <summary>
/// The state one upload run shares: clients, dataset, key, files and counters.
/// </summary>
public interface IContext
{
    IAifClient AifClient { get; }

    UploadMetadata Metadata { get; }

    IFilesSource FilesSource { get; }

    /// <summary>The dataset's key the blobs are encrypted with.</summary>
    Aes Aes { get; }

    int FailedFilesCount { get; }

    int UploadedFilesCount { get; }

    TimeSpan Elapsed { get; }

    void PinUploadingStartTime();

    int IncrementFailedFiles();

    void ResetFailedFilesCounter();

    int IncrementUploadedCount();
}
