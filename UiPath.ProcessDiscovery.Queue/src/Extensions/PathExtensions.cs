/*
 * Extension helpers that turn paths relative to a directory into absolute paths, files or
 * subdirectories through System.IO.Abstractions, and that make file names usable. GetFile and
 * GetSubDirectory send the combined path through MatchExistingCase, so a name that differs only in
 * letter case from an existing entry resolves to that entry.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace UiPath.ProcessDiscovery.Queue.Extensions
{
    [ExcludeFromCodeCoverage]
    public static class PathExtensions
    {
        public static string MakeAbsolutePath(this IDirectoryInfo baseDirectory, string path)
        {
            // A rooted path is returned unchanged. For example, base "/data" with "in/a.txt" gives
            // "/data/in/a.txt".
            if (!System.IO.Path.IsPathRooted(path))
                path = System.IO.Path.Combine(baseDirectory.FullName, path);
            return path;
        }

        public static string GetSafeFileName(this string originalFileName, char replace = '_')
        {
            if (originalFileName == null)
                throw new ArgumentNullException(nameof(originalFileName));
            ISet<char> invalids = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
            // Each invalid character is replaced one for one, so the length never changes. For
            // example, "a/b" becomes "a_b".
            return new string(originalFileName.Select(c => invalids.Contains(c) ? replace : c).ToArray());
        }

        public static IFileInfo GetFile(this IDirectoryInfo directory, string relativePath)
        {
            // Path.Combine drops the base when the second part is rooted, so a rooted argument
            // would escape the directory; it is rejected instead.
            if (System.IO.Path.IsPathRooted(relativePath))
                throw new ArgumentException("File path should be relative", nameof(relativePath));
            var absolutePath = System.IO.Path.Combine(directory.ToString(), relativePath);
            return directory.FileSystem.FileInfo.FromFileName(MatchExistingCase(directory.FileSystem, absolutePath));
        }

        public static IDirectoryInfo GetSubDirectory(this IDirectoryInfo directory, string relativePath)
        {
            if (System.IO.Path.IsPathRooted(relativePath))
                throw new ArgumentException("Sub directory path should be relative", nameof(relativePath));
            var absolutePath = System.IO.Path.Combine(directory.ToString(), relativePath);
            return directory.FileSystem.DirectoryInfo.FromDirectoryName(MatchExistingCase(directory.FileSystem, absolutePath));
        }

        // ids are lower-cased for the database; on a case-sensitive file system take the entry that differs only in case
        private static string MatchExistingCase(IFileSystem fs, string path)
        {
            var parent = System.IO.Path.GetDirectoryName(path);
            // The path is kept as given if it already exists exactly, or if there is no parent
            // directory to search.
            if (fs.File.Exists(path) || fs.Directory.Exists(path) || parent == null || !fs.Directory.Exists(parent))
                return path;
            var name = System.IO.Path.GetFileName(path);
            // Only the last segment is corrected. For example, "/data/ab12" becomes "/data/Ab12"
            // when that entry exists. If several entries match, the first one enumerated wins, and
            // the path is kept if none match.
            return fs.Directory.EnumerateFileSystemEntries(parent)
                .FirstOrDefault(x => string.Equals(System.IO.Path.GetFileName(x), name, StringComparison.OrdinalIgnoreCase)) ?? path;
        }
    }
}
