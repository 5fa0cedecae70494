/*
 * Result of one processing step: files keyed by kind, plus metadata, both exposed through
 * read-only views. The private constructor leaves Builder as the only way to make one. Outputs
 * from the builder always have empty metadata.
 */
using System;
using System.Collections.Generic;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    [Serializable]
    public class ProcessingOutput
    {
        private readonly Dictionary<KnownFiles, IFileStreamHandle> _files;
        private readonly Dictionary<KnownMetadata, object> _metadata;

        private ProcessingOutput(Dictionary<KnownFiles, IFileStreamHandle> files, Dictionary<KnownMetadata, object> metadata)
        {
            _files = files;
            _metadata = metadata;
        }

        public IReadOnlyDictionary<KnownFiles, IFileStreamHandle> Files => _files;

        public IReadOnlyDictionary<KnownMetadata, object> Metadata => _metadata;

        public class Builder
        {
            private readonly Dictionary<KnownFiles, IFileStreamHandle> _files = new Dictionary<KnownFiles, IFileStreamHandle>();

            private Builder()
            {
            }

            public static Builder Create() => new Builder();

            public Builder AttachFile(KnownFiles key, IFileStreamHandle handle)
            {
                // Plain indexer assignment, so attaching the same kind twice keeps the later
                // handle instead of throwing.
                _files[key] = handle;
                return this;
            }

            /// <summary>
            /// Copies the collected files, so later AttachFile calls do not reach outputs that are
            /// already built.
            /// </summary>
            public ProcessingOutput Build()
                => new ProcessingOutput(new Dictionary<KnownFiles, IFileStreamHandle>(_files), new Dictionary<KnownMetadata, object>());
        }
    }
}
