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
            if (!System.IO.Path.IsPathRooted(path))
                path = System.IO.Path.Combine(baseDirectory.FullName, path);
            return path;
        }

        public static string GetSafeFileName(this string originalFileName, char replace = '_')
        {
            if (originalFileName == null)
                throw new ArgumentNullException(nameof(originalFileName));
            ISet<char> invalids = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
            return new string(originalFileName.Select(c => invalids.Contains(c) ? replace : c).ToArray());
        }

        public static IFileInfo GetFile(this IDirectoryInfo directory, string relativePath)
        {
            if (System.IO.Path.IsPathRooted(relativePath))
                throw new ArgumentException("File path should be relative", nameof(relativePath));
            var absolutePath = System.IO.Path.Combine(directory.ToString(), relativePath);
            return directory.FileSystem.FileInfo.FromFileName(absolutePath);
        }

        public static IDirectoryInfo GetSubDirectory(this IDirectoryInfo directory, string relativePath)
        {
            if (System.IO.Path.IsPathRooted(relativePath))
                throw new ArgumentException("Sub directory path should be relative", nameof(relativePath));
            var absolutePath = System.IO.Path.Combine(directory.ToString(), relativePath);
            return directory.FileSystem.DirectoryInfo.FromDirectoryName(absolutePath);
        }
    }
}
