/*
 * Represents an HTTP body with no bytes and a known zero length, optionally tagged with a content
 * type.
 */
namespace TaskMining.Portal.Client.Core.Http
{
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    public class NullContent : HttpContent
    {
        private const string defaultMediaType = "application/octet-stream";

        public NullContent()
        {
        }

        public NullContent(string mediaType)
        {
            // A null media type falls back to application/octet-stream; the parameterless
            // constructor sets no Content-Type at all.
            this.Headers.ContentType = new MediaTypeHeaderValue(mediaType ?? defaultMediaType);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return Task.CompletedTask;
        }

        protected override bool TryComputeLength(out long length)
        {
            // Reporting a known length of 0 lets the request carry Content-Length: 0.
            length = 0;
            return true;
        }
    }
}
