using System;
using System.IO;
using System.Linq;

namespace Selriza.Windows.API
{
    public static class ComputerInformations
    {
        public static string GetOSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Physical memory in bytes; on this OS read from /proc/meminfo (0 when it can't be read).
        /// </summary>
        public static ulong GetTotalPhysicalMemory()
        {
            try
            {
                var line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
            catch
            {
                return 0;
            }
        }
    }
}
