using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using CaldeTia.DataModel;
using LZ4;
using Newtonsoft.Json;
using Selriza.Plugins;

namespace CaldeTia.Desktop.Server
{
    /// <summary>
    /// /api/RawData: GET reads a range through the named plugin (ReadRaw), POST writes a chunk into
    /// a file (WriteRaw, which names no plugin).
    /// </summary>
    public class RawDataController : ApiController
    {
        public HttpResponseMessage Get(string id)
        {
            // "class=..&path=..&pos=..&len=..", LZ4-wrapped, in Base64 made URL-safe by the client.
            string query = Encoding.ASCII.GetString(LZ4Codec.Unwrap(Convert.FromBase64String(id.Replace("-", "+").Replace("_", "/").Replace("$", "="))));
            int path = query.IndexOf("&path="), pos = query.LastIndexOf("&pos="), len = query.LastIndexOf("&len=");
            IPlugin plugin = ExecutionEnvironment.Plugins[query.Substring(6, path - 6)];
            byte[] data;
            lock (plugin)
                data = plugin.Read(query.Substring(path + 6, pos - path - 6), long.Parse(query.Substring(pos + 5, len - pos - 5)), long.Parse(query.Substring(len + 5)));
            return AgentServer.Reply(data == null || data.Length == 0 ? new byte[0] : LZ4Codec.Wrap(data));
        }

        public HttpResponseMessage Post()
        {
            Write(JsonConvert.DeserializeObject<FileChunck>(Request.Content.ReadAsStringAsync().Result));
            return AgentServer.Reply(string.Empty);
        }

        public static void Write(FileChunck chunk)
        {
            byte[] data = LZ4Codec.Unwrap(chunk.Content);
            using (FileStream file = new FileStream(chunk.FileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                file.Position = chunk.Start;
                file.Write(data, 0, data.Length);
            }
        }
    }
}
