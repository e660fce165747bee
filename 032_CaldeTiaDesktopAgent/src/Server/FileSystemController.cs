using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CaldeTia.DataModel;
using Newtonsoft.Json;

namespace CaldeTia.Desktop.Server
{
    /// <summary>
    /// /api/filesystem/: the drive roots; /{folder}: its child folder names; /{folder}/create and
    /// /{file}/deletefile. '$' in a path stands for '\'.
    /// </summary>
    public class FileSystemController : ApiController
    {
        public HttpResponseMessage Get(string folder = null, string command = null)
        {
            if (folder == null)
                return AgentServer.Reply(JsonConvert.SerializeObject(DriveInfo.GetDrives()
                    .Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Network || d.DriveType == DriveType.Removable))
                    .Select(d => new Drive() { Letter = d.Name, Name = d.Name, Size = d.TotalSize, UsedSpace = d.TotalSize - d.TotalFreeSpace }).ToList()));
            folder = folder.Replace("$", @"\");
            if (command == "create")
                Directory.CreateDirectory(folder);
            else if (command == "deletefile")
                File.Delete(folder);
            else
                return AgentServer.Reply(JsonConvert.SerializeObject(Directory.GetDirectories(folder)
                    .Where(d => d.IndexOf("$") == -1).Select(d => Path.GetFileName(d)).ToList()));
            return AgentServer.Reply(JsonConvert.SerializeObject(folder));
        }
    }
}
