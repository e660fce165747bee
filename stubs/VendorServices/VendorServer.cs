// Stand-in for the vendor's web services, which can't be had: the update server that 005
// (Selriza.ApplicationUpdate) asks for patch lists and patch files, and the error and data portal
// that 010 (Selriza.Windows.Errors) posts reports to. The code names fixed host names; clients reach
// this server through the http_proxy setting, so requests are routed by path alone.
//   [beta]patchlist/<app>/<arch>/<major>/<minor>/<build>/<revision>  -> JSON list of the newer patches
//   [beta]patchdownload/<app>/<arch>/<major.minor.build.revision>/<file> -> the file
//   POST .../exceptions/errordumper, .../appdata/datadumper -> body stored in <reports>/<kind>/
// Patches are served from <patches>/[beta/]<app in lower case>/<arch>/<major.minor.build.revision>/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Selriza.ApplicationUpdate;

namespace VendorServices
{
    public class VendorServer
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _patches;
        readonly string _reports;

        public VendorServer(int port, string patches, string reports)
        {
            _patches = patches;
            _reports = reports;
            _listener.Prefixes.Add("http://+:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            _listener.Close();
        }

        void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                Serve(context);
            }
            catch (Exception e)
            {
                Console.WriteLine(context.Request.Url + ": " + e.Message);
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        void Serve(HttpListenerContext context)
        {
            var parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url);
            byte[] body;
            if (context.Request.HttpMethod == "POST" && parts.Length >= 2 && parts[parts.Length - 1].EndsWith("dumper"))
            {
                var folder = Path.Combine(_reports, parts[parts.Length - 2]);
                Directory.CreateDirectory(folder);
                using (var reader = new StreamReader(context.Request.InputStream))
                    File.WriteAllText(Path.Combine(folder, DateTime.Now.Ticks + ".json"), reader.ReadToEnd());
                body = Encoding.UTF8.GetBytes("OK");
            }
            else if (parts.Length == 7 && parts[0].EndsWith("patchlist"))
            {
                var folder = Path.Combine(AppFolder(parts), parts[2]);
                var patches = Directory.Exists(folder) ? Directory.GetDirectories(folder)
                    .Where(d => Patch.IsGreater(Path.GetFileName(d), int.Parse(parts[3]), int.Parse(parts[4]), int.Parse(parts[5]), int.Parse(parts[6])))
                    .Select(Patch.ToPatch).OrderBy(p => new Version(p.ToSignature())).ToList() : new System.Collections.Generic.List<Patch>();
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(patches));
                context.Response.ContentType = "application/json";
            }
            else if (parts.Length == 5 && parts[0].EndsWith("patchdownload"))
            {
                body = File.ReadAllBytes(Path.Combine(AppFolder(parts), parts[2], Path.GetFileName(parts[3]), Path.GetFileName(parts[4])));
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        string AppFolder(string[] parts)
        {
            return Path.Combine(parts[0].StartsWith("beta") ? Path.Combine(_patches, "beta") : _patches, Path.GetFileName(parts[1]));
        }
    }
}
