namespace CaldeTia.Desktop.Server {
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// Content that CompressHandler hands back: the original content written through a gzip
    /// stream, or a deflate stream when the encoding asked for is "deflate".
    /// </summary>
    public class CompressedContent : HttpContent {
        private readonly HttpContent originalContent;
        private readonly string encodingType;

        public CompressedContent(HttpContent content, string encodingType) {
            this.originalContent = content;
            this.encodingType = encodingType.ToLowerInvariant() == "deflate" ? "deflate" : "gzip";

            // The original length no longer holds once compressed, so it is not carried over.
            foreach (var header in content.Headers) {
                if (header.Key == "Content-Length") {
                    continue;
                }
                this.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            this.Headers.ContentEncoding.Add(this.encodingType);
        }

        protected override bool TryComputeLength(out long length) {
            length = -1;
            return false;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) {
            Stream compressedStream = this.encodingType == "deflate"
                ? (Stream)new DeflateStream(stream, CompressionMode.Compress, true)
                : new GZipStream(stream, CompressionMode.Compress, true);

            return this.originalContent.CopyToAsync(compressedStream).ContinueWith(tsk => {
                compressedStream.Dispose();
            });
        }
    }
}
