using System;
using System.Collections.Generic;

namespace UiPath.TaskMining.Uploader.Core.Extensions;

public static class DisposableExtensions
{
    /// <summary>
    /// Null items are skipped. An exception from one Dispose stops the remaining items.
    /// </summary>
    public static void DisposeAll(this IEnumerable<IDisposable> items)
    {
        foreach (var item in items)
        {
            item?.Dispose();
        }
    }
}
