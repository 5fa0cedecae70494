/*
 * Holds the shared state of one upload run. That state is the portal clients, the dataset
 * identifiers, the AES instance used for encryption, and the uploaded and failed counters.
 * Concurrent upload tasks update those counters through Interlocked. UseKey must run before Aes is
 * read, and PinUploadingStartTime must run before Elapsed is meaningful.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Uploader.Core.Services;

namespace UiPath.TaskMining.Uploader.Core.UploadQueue;

public class Context : IContext
{
    private int _failedFilesCounter;

    private int _uploadedFilesCounter;

    public Context(IFilesSource filesSource, IAifClient aifClient, ITaskMiningClient taskMiningClient, UploadMetadata metadata, OrganizationPublicKey publicKey)
    {
        FilesSource = filesSource;
        AifClient = aifClient;
        Metadata = metadata;
        PublicKey = publicKey;
        TaskMiningClient = taskMiningClient;
    }

    public IAifClient AifClient { get; }
    public ITaskMiningClient TaskMiningClient { get; }

    public UploadMetadata Metadata { get; }

    public IFilesSource FilesSource { get; }

    public OrganizationPublicKey PublicKey { get; }

    public Aes Aes { get; private set; }

    public int FailedFilesCount => _failedFilesCounter;

    public int UploadedFilesCount => _uploadedFilesCounter;

    public DateTime UploadStarted { get; private set; }

    /// <summary>
    /// Before PinUploadingStartTime, UploadStarted is DateTime.MinValue, so this returns the whole
    /// span since year one.
    /// </summary>
    public TimeSpan Elapsed => DateTime.UtcNow - UploadStarted;

    public void PinUploadingStartTime() => UploadStarted = DateTime.UtcNow;

    public int IncrementFailedFiles() => Interlocked.Increment(ref _failedFilesCounter);

    /// <summary>
    /// Zeroes the counter atomically so a concurrent IncrementFailedFiles is not torn by the reset.
    /// </summary>
    public void ResetFailedFilesCounter() => Interlocked.Exchange(ref _failedFilesCounter, 0);

    public int IncrementUploadedCount() => Interlocked.Increment(ref _uploadedFilesCounter);

    /// <summary>
    /// Replaces Aes on each call, taking the key from the public-key response and the IV from the
    /// dataset encryption settings, both base64. Bad base64 throws FormatException, and a decoded
    /// key that is not 16, 24 or 32 bytes throws on assignment.
    /// </summary>
    public void UseKey(DatasetEncryptionSettings datasetMetadataEncryption, StudyPublicKeyResponse key)
    {
        Aes = Aes.Create();
        Aes.Key = Convert.FromBase64String(key.Key);
        Aes.IV = Convert.FromBase64String(datasetMetadataEncryption.Iv);
    }
}

public class UploadMetadata
{
    public UiPath.Portal.Client.AiFabric.Models.Project AifProject;

    public Guid CompanyId;

    public Dataset Dataset;

    public Guid StudyId;

    public UiPath.Portal.Client.TaskMining.Models.Project TaskMiningProject;

    public Guid TenantId;
}
