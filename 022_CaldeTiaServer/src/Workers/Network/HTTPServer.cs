/*
 * Runs a small HTTP listener that accepts posted uploads and saves the first file found in each
 * body to the current directory. Start registers the URL prefix, starts listening and returns at
 * once, while a thread-pool item blocks on GetContext in a loop and hands each request to its own
 * pool item. That item reads the whole body into one array and passes it to ParsePost, which
 * locates the file name and file bytes with the IndexOf byte search; the request is then answered
 * with a fixed text. The token and filename patterns are encoded once in Start and shared by every
 * request.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Selriza.Logging.Messaging;

namespace CaldeTia.Server.Workers.Network
{
    /// <summary>
    /// Has only static members and keeps no fields; each call to Start creates its own
    /// HttpListener.
    /// </summary>
    public class HTTPServer
    {
        public static void Start(string url)
        {
            url = url.Replace("0.0.0.0", "*");
            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            // Listening starts before the accept loop is queued, so server.IsListening is already
            // true when the loop first checks it.
            server.Start();

            // Both patterns are built once and captured by every request handler. ParsePost only
            // reads them, so sharing them across pool threads involves no writes.
            var tokensearch = Encoding.ASCII.GetBytes("---CALDETIA5772");
            var filenamesearch = Encoding.ASCII.GetBytes("filename=\"");

            // The accept loop runs on a pool thread so that Start can return right after the
            // listener is up.
            ThreadPool.QueueUserWorkItem(o =>
                                             {
                                                 try
                                                 {
                                                     // GetContext blocks until a request arrives. It is
                                                     // called on this loop's thread, and its result
                                                     // becomes the state object of the next queued item,
                                                     // so a slow request does not hold up accepting the
                                                     // next one. Any exception here, such as GetContext
                                                     // failing once the listener is stopped, falls into
                                                     // the empty catch below and ends accepting without a
                                                     // log line.
                                                     while (server.IsListening)
                                                     {
                                                         ThreadPool.QueueUserWorkItem(c =>
                                                                                          {
                                                                                              // Start time for the "Done in" line that is logged
                                                                                              // after the response.
                                                                                              var st =
                                                                                                  DateTime.Now;
                                                                                              var ctx =
                                                                                                  c as
                                                                                                  HttpListenerContext;
                                                                                              try
                                                                                              {
                                                                                                  // The whole body is held in memory in one array
                                                                                                  // sized from the request's Content-Length, so a 10
                                                                                                  // MB upload needs a 10 MB array.
                                                                                                  byte[] data =
                                                                                                      new byte[
                                                                                                          ctx.Request
                                                                                                              .
                                                                                                              ContentLength64
                                                                                                          ];
                                                                                                  int offset =
                                                                                                      0;
                                                                                                  // One Read may return fewer bytes than requested.
                                                                                                  // offset marks where the next Read writes, and each
                                                                                                  // Read asks only for the space still left in the
                                                                                                  // array.
                                                                                                  int didRead =
                                                                                                      ctx.Request
                                                                                                          .
                                                                                                          InputStream
                                                                                                          .Read(
                                                                                                              data,
                                                                                                              0,
                                                                                                              data.
                                                                                                                  Length);
                                                                                                  // Keeps reading while the last Read returned some
                                                                                                  // bytes and that count was below the declared
                                                                                                  // length; a zero return means the input stream has
                                                                                                  // ended.
                                                                                                  while
                                                                                                      (didRead !=
                                                                                                       0 &&
                                                                                                       didRead
                                                                                                       <
                                                                                                       ctx.Request
                                                                                                           .
                                                                                                           ContentLength64)
                                                                                                  {
                                                                                                      offset +=
                                                                                                          didRead;
                                                                                                      didRead =
                                                                                                          ctx.
                                                                                                              Request
                                                                                                              .
                                                                                                              InputStream
                                                                                                              .Read(
                                                                                                                  data
                                                                                                                  ,
                                                                                                                  offset
                                                                                                                  ,
                                                                                                                  data
                                                                                                                      .
                                                                                                                      Length
                                                                                                                  -
                                                                                                                  offset
                                                                                                                  );
                                                                                                      // Logs the running offset with group separators, for
                                                                                                      // example 1234567 as 1,234,567, once per extra Read.
                                                                                                      Out
                                                                                                          .
                                                                                                          WriteLine
                                                                                                          (
                                                                                                          offset
                                                                                                              .
                                                                                                              ToString
                                                                                                              (
                                                                                                              "#,###"
                                                                                                              ));
                                                                                                  }
                                                                                                  // Parsing runs on the full buffer once reading
                                                                                                  // stops. It writes a file as a side effect and
                                                                                                  // returns nothing, so the reply below is the same
                                                                                                  // whatever it found.
                                                                                                  ParsePost
                                                                                                      (data,
                                                                                                       tokensearch
                                                                                                       ,
                                                                                                       filenamesearch
                                                                                                       );
                                                                                                  // The reply body is a fixed text, encoded as UTF-8
                                                                                                  // on each request.
                                                                                                  byte[] buffer =
                                                                                                      Encoding
                                                                                                          .UTF8
                                                                                                          .
                                                                                                          GetBytes
                                                                                                          (
                                                                                                          "CaldeTia WWW - (c) Contoso");
                                                                                                  // The length is set before anything is written,
                                                                                                  // because HttpListener sends the response headers
                                                                                                  // with the first write to OutputStream.
                                                                                                  ctx.Response
                                                                                                      .
                                                                                                      ContentLength64 =
                                                                                                      buffer
                                                                                                          .
                                                                                                          Length;
                                                                                                  ctx.Response
                                                                                                      .
                                                                                                      OutputStream
                                                                                                      .Write(
                                                                                                          buffer
                                                                                                          , 0
                                                                                                          ,
                                                                                                          buffer
                                                                                                              .
                                                                                                              Length);
                                                                                                  // Closing the output stream completes the response
                                                                                                  // for the client.
                                                                                                  ctx.Response
                                                                                                      .
                                                                                                      OutputStream
                                                                                                      .Close();
                                                                                              }
                                                                                              catch
                                                                                                  (Exception e)
                                                                                              {
                                                                                                  // Failures while reading, parsing, writing the file
                                                                                                  // or replying are logged here and do not reach the
                                                                                                  // accept loop, so one bad request does not stop the
                                                                                                  // listener.
                                                                                                  Out
                                                                                                      .
                                                                                                      WriteLine
                                                                                                      (e
                                                                                                       .
                                                                                                       ToString
                                                                                                       ());
                                                                                              }
                                                                                              // Runs after the try/catch, both on success and
                                                                                              // after a logged failure. It prints the elapsed
                                                                                              // seconds with two decimals, for example 1.237
                                                                                              // seconds as "Done in 1.24.".
                                                                                              Out
                                                                                                  .
                                                                                                  WriteLine(
                                                                                                      "Done in " +
                                                                                                      DateTime.Now
                                                                                                          .Subtract(
                                                                                                              st
                                                                                                              )
                                                                                                          .
                                                                                                          TotalSeconds
                                                                                                          .ToString
                                                                                                          (
                                                                                                          "0.00") +
                                                                                                      ".");
                                                                                          }, server.GetContext());
                                                     }
                                                 }
                                                 catch
                                                 {
                                                 }
                                             });
        }

        /// <summary>
        /// Finds the first filename=" in the body and reads the name up to the closing quote. It
        /// then saves the bytes between the end of that part's headers and the next token as a file
        /// in the current directory. It returns after the first match, so at most one file per body
        /// is written.
        /// </summary>
        private static void ParsePost(byte[] posteddata, byte[] tokensearch, byte[] filenamesearch)
        {
            // Each position i is tried as the start of the filename pattern, and the inner loop
            // compares the pattern byte by byte from there.
            for (int i = 0; i < posteddata.Length; i++)
            {
                // x counts pattern bytes matched so far and becomes -1 on the first mismatch.
                int x = 0;
                for (int z = i; z < posteddata.Length; z++)
                {
                    if (posteddata[z] != filenamesearch[x])
                    {
                        x = -1;
                        break;
                    }
                    x++;
                    // Stops as soon as the whole pattern has matched, so x then equals its length.
                    if (x == filenamesearch.Length)
                        break;
                }
                // x is not -1 when the scan hit no mismatch; after a full match it is 10, the byte
                // length of filename=".
                if (x != -1)
                {
                    // Skipping x bytes places i on the first character of the file name.
                    i += x;
                    var sb = new StringBuilder();
                    // The name is built one byte per char until the closing quote, and i is left
                    // on that quote; filename="a.txt" yields a.txt.
                    for (; posteddata[i] != '"'; i++)
                    {
                        sb.Append((char)posteddata[i]);
                    }
                    // The part's headers end at the first blank line (CR LF CR LF) after the name,
                    // and the file content begins right after it.
                    int hdr = IndexOf(posteddata, Encoding.ASCII.GetBytes("\r\n\r\n"), i);
                    // With the blank line found at 100, the content starts at 104. If there is
                    // none, the content is taken to start 5 bytes past the closing quote.
                    i = hdr < 0 ? i + 5 : hdr + 4;
                    // The content runs up to the next occurrence of the token, or to the end of
                    // the body when the token is absent.
                    int end = IndexOf(posteddata, tokensearch, i);
                    if (end < 0)
                        end = posteddata.Length;
                    else
                    {
                        // Dashes directly before the token are dropped, then one CR LF. For
                        // example, content ABC followed by CR LF, two dashes and the token is cut
                        // back to just ABC.
                        while (end > i && posteddata[end - 1] == '-')
                            end--;
                        // The end - 2 >= i test keeps the CR LF check inside the content range.
                        if (end - 2 >= i && posteddata[end - 2] == '\r' && posteddata[end - 1] == '\n')
                            end -= 2;
                    }
                    // end - i is the content length; a start of 104 and an end of 107 copy three
                    // bytes.
                    var outdata = new byte[end - i];
                    Buffer.BlockCopy(posteddata, i, outdata, 0, outdata.Length);
                    // Path.GetFileName keeps only the last segment of the posted name, so
                    // uploads/a.txt is saved as a.txt under the working directory, and
                    // WriteAllBytes replaces any existing file of that name.
                    System.IO.File.WriteAllBytes(".\\" + System.IO.Path.GetFileName(sb.ToString()), outdata);
                    // Returning here ends the outer scan, so later parts of the same body are not
                    // looked at.
                    return;
                }
            }
        }

        /// <summary>
        /// Forward byte search that returns the first index at or after start where the whole
        /// pattern matches, or -1 when there is none.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            // The bound data.Length - pattern.Length keeps i + k inside data. When the pattern is
            // longer than what remains after start, the loop does not run and -1 is returned.
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int k = 0;
                // k counts matching bytes at position i and stops at the first difference or at
                // the pattern's end.
                while (k < pattern.Length && data[i + k] == pattern[k])
                    k++;
                if (k == pattern.Length)
                    return i;
            }
            return -1;
        }
    }

}
