/*
 * Fills placeholders in an argument template and runs an external converter program with that
 * command line, blocking until the process exits. The single-source overload only wraps its path
 * in an array and hands it to the list overload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Selriza.Windows.Serialization
{
    public class PDF
    {
        public static void HtmlToPdf(string creatorexe, string creatorbaseargs, string htmlsource, string outputfile)
        {
            HtmlToPdf(creatorexe, creatorbaseargs, new string[] { htmlsource }, outputfile);
        }
        public static void HtmlToPdf(string creatorexe, string creatorbaseargs, IEnumerable<string> htmlsources, string outputfile)
        {
            // Quote characters are stripped from the output path before it is wrapped in quotes,
            // so a\"b.pdf becomes "ab.pdf". Source paths are joined with single spaces and are not
            // quoted.
            string quotedoutput = (outputfile ?? string.Empty).Replace("\"", string.Empty);
            creatorbaseargs = creatorbaseargs
             .Replace("@htmlfiles", string.Join(" ", htmlsources))
             .Replace("@pdfoutput", @"""" + quotedoutput + @"""");
            Process p = new Process();
            p.StartInfo.FileName = creatorexe;
            p.StartInfo.Arguments = creatorbaseargs;
            p.Start();
            p.WaitForExit();
        }
    }
}
