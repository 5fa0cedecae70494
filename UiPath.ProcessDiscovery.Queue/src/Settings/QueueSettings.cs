/*
 * Holds the queue's runtime configuration, which is normally filled in by the JSON parser. It also
 * resolves the per-stage retry limit and the folder layout the queue works in. The folder getters
 * build fixed-name subdirectories of BaseDirectory. The per-item overloads add one more level,
 * named by the item's ScreenshotId. Most getters dereference BaseDirectory with the null-forgiving
 * operator, so it must be assigned before any path is requested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UiPath.ProcessDiscovery.Queue.Extensions;
using IDirectoryInfo = System.IO.Abstractions.IDirectoryInfo;
using IFileInfo = System.IO.Abstractions.IFileInfo;
using IFileSystem = System.IO.Abstractions.IFileSystem;

namespace UiPath.ProcessDiscovery.Queue.Settings;

[ExcludeFromCodeCoverage]
public class QueueSettings : IQueueSettings
{
    /// <summary>
    /// The parser's JSON models default this to 3 and always overwrite it, so 5 only applies to
    /// instances built directly in code.
    /// </summary>
    public int MaxRetryAttemptsOnStep { get; set; } = 5;

    public int MaxNumberOfConsecutiveFailedSteps { get; set; } = 3;

    public bool DeleteProcessedData { get; set; } = true;

    public QueueSettings(IFileSystem fileSystem)
    {
        // Every directory object is created through this abstraction, so a mock file system can
        // replace the real disk.
        FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <summary>
    /// Excluded from Newtonsoft serialization because it is injected through the constructor and is
    /// not part of the config file.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public IFileSystem FileSystem { get; }

    public string? ProjectId { get; set; }

    public string? UserId { get; set; }

    public List<QueueStage>? Stages { get; set; }

    /// <summary>
    /// Declared non-nullable but stays null until a parser's FillSettings assigns a dictionary.
    /// </summary>
    public Dictionary<string, string> CommonParameters { get; set; } = null!;

    /// <summary>
    /// The directory properties are not read from JSON; the parser builds them from folder strings.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public IDirectoryInfo? WorkingDirectory { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public IDirectoryInfo? BaseDirectory { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public IDirectoryInfo? LogsDirectory { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public IFileInfo? RecorderSettings { get; set; }

    public bool ScanScreenshotsFolder { get; set; }

    public bool AllowMultiInstances { get; set; }

    public bool DeleteOriginalImage { get; set; }

    public bool DeleteSkippedData { get; set; }

    public TimeSpan TimeBeforeStartProcessing { get; set; }

    public DataUpload? DataUpload { get; set; }

    /// <summary>
    /// Looks up the stage by name, reads the executor property named by
    /// MaxRetryAttemptsOnStepProperty, and falls back to the queue-wide limit. Example:
    /// MaxRetryAttemptsOnStep = 5 and stage "A" has the property set to "2": the result is 2. If
    /// the property is missing or blank, or the stage is not found, the result is 5. A value of
    /// "-1" or "x" throws.
    /// </summary>
    public int GetStageMaxRetryAttempts(string stage)
    {
        if (stage == null)
        {
            throw new ArgumentNullException(nameof(stage));
        }

        var queueGeneralMaxRetries = MaxRetryAttemptsOnStep;

        if (Stages == null)
        {
            return queueGeneralMaxRetries;
        }

        // Uses exact, case-sensitive name matching and takes the first match, so later stages with
        // the same name are ignored. When nothing matches, executor is null and the method falls
        // through to the general limit.
        var executor = Stages.FirstOrDefault(x => x.Name == stage)?.Executor;
        var stepMaxRetriesString = executor?.GetProperty(QueueConstants.MaxRetryAttemptsOnStepProperty);

        if (string.IsNullOrWhiteSpace(stepMaxRetriesString))
        {
            return queueGeneralMaxRetries;
        }

        // Zero is accepted and returned as is; only unparsable or negative values are rejected.
        if (!int.TryParse(stepMaxRetriesString, out var stepMaxRetries) || stepMaxRetries < 0)
        {
            throw new ArgumentException();
        }

        return stepMaxRetries;
    }

    /// <summary>
    /// Falls back to UserId when ProjectId is null; the result is null if both are unset.
    /// </summary>
    public string GetProjectId() => ProjectId ?? UserId!;

    /// <summary>
    /// Gives &lt;captured&gt;/&lt;ScreenshotId&gt;/&lt;ScreenshotId&gt;.jpg, so each item's image
    /// sits in a folder named after itself.
    /// </summary>
    public IFileInfo GetScreenshotPath(QueueItem queueItem) => GetCapturedDirectory(queueItem).GetFile(queueItem.GetFilename(".jpg"));

    public IDirectoryInfo GetCapturedDirectory(QueueItem queueItem) => GetCapturedDirectory().GetSubDirectory(queueItem.Screenshot.ScreenshotId);

    public IDirectoryInfo GetProcessingDirectory(QueueItem queueItem) => GetProcessingDirectory().GetSubDirectory(queueItem.Screenshot.ScreenshotId);

    public IDirectoryInfo GetTempDirectory(QueueItem queueItem) => GetTempDirectory().GetSubDirectory(queueItem.Screenshot.ScreenshotId);

    public IDirectoryInfo GetSkippedDirectory(QueueItem queueItem) => GetSkippedDirectory().GetSubDirectory(queueItem.Screenshot.ScreenshotId);

    /// <summary>
    /// An explicitly configured WorkingDirectory wins; otherwise a fixed-name subfolder of
    /// BaseDirectory is used.
    /// </summary>
    public IDirectoryInfo GetWorkingDirectory() => WorkingDirectory ?? BaseDirectory!.GetSubDirectory(QueueConstants.QueueWorkingDirectoryName);

    public IDirectoryInfo GetCapturedDirectory() => BaseDirectory!.GetSubDirectory(QueueConstants.CapturedDirectoryName);

    public IDirectoryInfo GetProcessingDirectory() => BaseDirectory!.GetSubDirectory(QueueConstants.ProcessedDirectoryName);

    public IDirectoryInfo GetReadyDirectory() => BaseDirectory!.GetSubDirectory(QueueConstants.ReadyDirectoryName);

    public IDirectoryInfo GetSkippedDirectory() => BaseDirectory is null
        ? GetCapturedDirectory().Parent!.GetSubDirectory(QueueConstants.SkippedDirectoryName)
        : BaseDirectory.GetSubDirectory(QueueConstants.SkippedDirectoryName);

    public IDirectoryInfo GetTempDirectory() => BaseDirectory is null
        ? GetCapturedDirectory().Parent!.GetSubDirectory(QueueConstants.TempDirectoryName)
        : BaseDirectory.GetSubDirectory(QueueConstants.TempDirectoryName);

    public IDirectoryInfo GetTelemetryDirectory() => BaseDirectory is null
        ? GetCapturedDirectory().Parent!.GetSubDirectory(QueueConstants.TelemetryDirectoryName)
        : BaseDirectory.GetSubDirectory(QueueConstants.TelemetryDirectoryName);
}
