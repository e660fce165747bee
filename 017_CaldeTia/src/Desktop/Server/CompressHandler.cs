/*
 * Wraps the content of each successfully produced response in CompressedContent, using the
 * encoding the request asked for. The continuation runs only when the inner task completes
 * normally, and otherwise the returned task ends cancelled.
 */
namespace CaldeTia.Desktop.Server {
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.IO.Compression;
    using LZ4;
    using System.Net.Http;

    public class CompressHandler : DelegatingHandler {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            return base.SendAsync(request, cancellationToken).ContinueWith((Task<HttpResponseMessage> responseToCompleteTask) => {
                HttpResponseMessage result = responseToCompleteTask.Result;
                string encoding = "gzip";

                // Only the first Accept-Encoding entry counts and quality values are ignored, so
                // "deflate, gzip" picks deflate and no header keeps gzip.
                if (result.RequestMessage.Headers.AcceptEncoding.Any()) {
                    encoding = result.RequestMessage.Headers.AcceptEncoding.First().Value;
                }

                // Responses without content pass through unchanged.
                if (result.Content != null) {
                    result.Content = new CompressedContent(result.Content, encoding);
                }

                return result;

            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }
}
