/*
 * WebClient whose requests in practice wait indefinitely and unpack gzip or deflate replies
 * automatically.
 */
using System;
using System.Net;

namespace CaldeTia.DataServices.Client
{
    public class ProxyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // Timeout is in milliseconds, so this allows about 24.8 days.
            w.Timeout = Int32.MaxValue;
            // The agent's CompressHandler gzips every reply.
            ((HttpWebRequest)w).AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return w;
        }
    }
}
