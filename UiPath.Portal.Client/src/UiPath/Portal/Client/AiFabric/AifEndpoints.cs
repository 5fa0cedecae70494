/*
 * Checks and holds the AI Fabric base URI template and the API version that the client and its
 * resources build paths from.
 */
#region

using System;
using System.Collections.Generic;
using TaskMining.StudyUploader.Core.Extensions;

#endregion

namespace UiPath.Portal.Client.AiFabric
{
    public class AifEndpoints
    {
        public static readonly ISet<string> SupportedVersions = new SortedSet<string>
        {
            "v1"
        };

        public AifEndpoints(string baseUri) : this(baseUri, "v1")
        {
        }

        public AifEndpoints(string baseUri, string version)
        {
            if (string.IsNullOrWhiteSpace(baseUri) || !Uri.IsWellFormedUriString(baseUri.Replace("{", "").Replace("}", ""), UriKind.Absolute))
            {
                throw new ArgumentException(
                    $"Base uri '{baseUri}' is not supported, should be a valid absolute URI", nameof(baseUri));
            }

            // Only "v1" is in the set, so any other value throws.
            if (!SupportedVersions.Contains(version))
            {
                throw new ArgumentException($"Version '{version}' is not supported", nameof(version));
            }

            BaseUri = baseUri.EnsureEndsWith("/");
            Version = version;
        }

        public string BaseUri { get; }
        public string Version { get; }
    }
}
