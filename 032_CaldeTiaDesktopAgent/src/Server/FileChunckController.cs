/*
 * Reads a slice of a file into an LZ4-wrapped chunk sent back as JSON, or decodes an uploaded
 * chunk and hands it to RawDataController.Write.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using CaldeTia.DataModel;
using LZ4;
using Newtonsoft.Json;

namespace CaldeTia.Desktop.Server
{
    /// <summary>
    /// /api/FileChunck (Upload) and /api/fs/FileChunck/{file}/{start}/{count} (Download); '$' in a
    /// path stands for '\'.
    /// </summary>
    public class FileChunckController : ApiController
    {
        public HttpResponseMessage Get(string file, long start, int count)
        {
            file = file.Replace("$", @"\");
            byte[] data = new byte[count];
            FileChunck chunk = new FileChunck() { FileName = file, Start = start };
            // ReadWrite sharing lets the slice be read while another process holds the file open
            // for writing.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                // Read can return fewer bytes than count near the end of the file, and the buffer
                // is then cut to the number read: start 900 and count 200 on a 1000-byte file give
                // Count 100, while Size reports the full length.
                chunk.Count = stream.Read(data, 0, count);
                chunk.Size = stream.Length;
            }
            Array.Resize(ref data, chunk.Count);
            chunk.Content = LZ4Codec.Wrap(data);
            return AgentServer.Reply(JsonConvert.SerializeObject(chunk));
        }

        public HttpResponseMessage Post()
        {
            RawDataController.Write(JsonConvert.DeserializeObject<FileChunck>(Request.Content.ReadAsStringAsync().Result));
            return AgentServer.Reply(string.Empty);
        }
    }
}
