/*
 * Walks a directory tree lazily, handing out one filter-matching file at a time and caching each
 * handed-out full path along with a running total of their sizes. ResetAsync must run before the
 * first fetch because it creates the file-system iterator; each call restarts the walk with an
 * empty cache. Enumerators replay the cached paths by index and pull from the shared iterator only
 * after reaching the end of the cache, so several enumerations over one source see the same files
 * in the same order. A lock serializes access to the iterator between concurrent fetches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public class FileSystemDirectorySource : IDirectorySource, IAsyncEnumerable<string>
    {
        /// <summary>
        /// Filled in fetch order. Enumerators index into it, so entries are removed only by
        /// ResetAsync.
        /// </summary>
        private readonly List<string> _fetchedFiles = new List<string>();
        private readonly object _fetchLock = new object();
        private readonly Predicate<FileInfo> _fileFilter;

        private IEnumerator<FileInfo> _fsIterator;
        private long _totalSize;
        /// <summary>
        /// Set once the iterator is exhausted, so later fetches return null without touching the
        /// iterator again.
        /// </summary>
        private bool _iterated;

        public string Path { get; }

        public FileSystemDirectorySource(string path, Predicate<FileInfo> fileFilter)
        {
            Path = path;
            _fileFilter = fileFilter;
        }

        public IReadOnlyList<string> FetchedFiles => _fetchedFiles;

        public long TotalSize => _totalSize;

        public Task ResetAsync()
        {
            _fsIterator?.Dispose();
            _fetchedFiles.Clear();
            _totalSize = 0;
            // EnumerateFiles is lazy and AllDirectories includes subfolders, so files are read
            // from disk only as MoveNext advances.
            _fsIterator = new DirectoryInfo(Path).EnumerateFiles("*.*", SearchOption.AllDirectories).GetEnumerator();
            _iterated = false;

            return Task.CompletedTask;
        }

        public Task<string> FetchNextFileAsync(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult<string>(null);
            }

            lock (_fetchLock)
            {
                // The outer MoveNext reaches a candidate file; the inner loop skips files that
                // fail the filter and marks the walk finished if it runs out while skipping.
                if (!_iterated && _fsIterator.MoveNext())
                {
                    while (!_fileFilter(_fsIterator.Current))
                    {
                        if (!_fsIterator.MoveNext())
                        {
                            _iterated = true;
                            return Task.FromResult<string>(null);
                        }
                    }

                    FileInfo file = _fsIterator.Current;
                    _fetchedFiles.Add(file.FullName);
                    // The file is recorded before the second cancellation check, so a fetch
                    // cancelled at that point still leaves its path in the cache and its size in
                    // TotalSize.
                    _totalSize += file.Length;

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return Task.FromResult<string>(null);
                    }

                    return Task.FromResult(file.FullName);
                }

                _iterated = true;

                return Task.FromResult<string>(null);
            }
        }

        #region IAsyncEnumerable

        /// <summary>
        /// Each call starts a new enumerator at index 0, so it first replays every cached path.
        /// </summary>
        public Enumerator GetAsyncEnumerator(CancellationToken cancellationToken = new CancellationToken())
        {
            return new Enumerator(this, cancellationToken);
        }

        public class Enumerator : IAsyncEnumerator<string>
        {
            private readonly FileSystemDirectorySource _source;
            private readonly CancellationToken _cancellationToken;

            /// <summary>
            /// Number of items yielded so far. Current reads the entry just before this index, so
            /// it is valid only after MoveNextAsync has returned true.
            /// </summary>
            private           int _idx;

            public Enumerator(FileSystemDirectorySource source, CancellationToken cancellationToken)
            {
                _source = source;
                _cancellationToken = cancellationToken;
                _idx = 0;
            }

            /// <summary>
            /// Nothing to release here; the iterator belongs to the source and is disposed by
            /// ResetAsync.
            /// </summary>
            public ValueTask DisposeAsync()
            {
                return default;
            }

            public async ValueTask<bool> MoveNextAsync()
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                if (_source.FetchedFiles.Count > _idx)
                {
                    _idx++;
                    return true;
                }

                // A null here means either cancellation or the end of the walk.
                if (await _source.FetchNextFileAsync(_cancellationToken) != null)
                {
                    _idx++;
                    return true;
                }

                // below site regarding last file to fetch
                // https://stackoverflow.com/questions/54293640/how-to-correctly-implement-an-ienumerator-i-e-getting-the-current-item-before-m/54293641?stw=2#54293641
                if (_source.FetchedFiles.Count > _idx)
                {
                    // Reached when the fetch returned null but the cache still grew, as when
                    // cancellation was seen after the file was recorded; that file is still
                    // yielded.
                    _idx++;
                    return true;
                }

                return false;
            }

            public string Current => _source.FetchedFiles[_idx - 1];
        }

        IAsyncEnumerator<string> IAsyncEnumerable<string>.GetAsyncEnumerator(CancellationToken cancellationToken)
        {
            return new Enumerator(this, cancellationToken);
        }

        #endregion
    }
}
