/*
 * Adds helpers to read an executor property by name and to build a screenshot file name.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace UiPath.ProcessDiscovery.Queue.Settings;

[ExcludeFromCodeCoverage]
public static class SettingsExtensions
{
    /// <summary>
    /// Returns null when the executor has no property dictionary or lacks the key. Throws only when
    /// an argument is null.
    /// </summary>
    public static string? GetProperty(this QueueExecutor source, string property)
    {
        string? value = null;
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (property == null)
            throw new ArgumentNullException(nameof(property));
        source.Properties?.TryGetValue(property, out value);
        return value;
    }

    /// <summary>
    /// Example: ScreenshotId "abc" with ".jpg" gives "abc.jpg". The extension must include its own
    /// dot.
    /// </summary>
    public static string GetFilename(this QueueItem queueItem, string extension) => queueItem.Screenshot.ScreenshotId + extension;
}
