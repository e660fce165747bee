using System.Diagnostics;

namespace Selriza.Windows.IO
{
    public static class Processes
    {
        /// <summary>
        /// Runs the program hidden and returns what it wrote to its standard output.
        /// </summary>
        public static string RunAndGetResults(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
