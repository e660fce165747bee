/*
 * A Patch is one version's set of files with their total byte size. It is read from the server's
 * JSON list or built from a local folder named after its four-part version, and ToSignature turns
 * it back into that dotted name for download addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Selriza.ApplicationUpdate.Helpers;

namespace Selriza.ApplicationUpdate
{
    public class Patch
    {
        public int Major;
        public int Minor;
        public int Build;
        public int Revision;

        public List<string> Files = new List<string>();
        public long Size;

        public static bool IsGreater(string checkversion, int major, int minor, int build, int revision)
        {
            var parts = checkversion.Split('.');
            var jcheck = int.Parse(parts[0]);
            var mcheck = int.Parse(parts[1]);
            var bcheck = int.Parse(parts[2]);
            var rcheck = int.Parse(parts[3]);

            return jcheck != major ? jcheck > major
                : mcheck != minor ? mcheck > minor
                : bcheck != build ? bcheck > build
                : rcheck > revision;
        }

        public static Patch ToPatch(string folder)
        {
            var signature = Path.GetFileName(folder).Split('.');

            var patch = new Patch()
            {
                Major = int.Parse(signature[0]),
                Minor = int.Parse(signature[1]),
                Build = int.Parse(signature[2]),
                Revision = int.Parse(signature[3]),
                Files = Directory.GetFiles(folder).Select(x => Path.GetFileName(x)).ToList(),
                Size = Directory.GetFiles(folder).Sum(x => new FileInfo(x).Length)
            };

            return patch;
        }

        public string ToSignature()
        {
            return
                this.Major.ToString() + "." +
                this.Minor.ToString() + "." +
                this.Build.ToString() + "." +
                this.Revision.ToString();
        }
    }
}
