/*
 * Text helpers for names, paths and URLs; the skip and folder checks only forward to
 * CaldeTia.IO.Helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Selriza.Portable.Extensions
{
    public static class Strings
    {
        /// <summary>
        /// Lowercase letters and digits, any other run of characters becomes one '-'.
        /// </summary>
        public static string ToSlug(this string text)
        {
            var slug = new StringBuilder();
            foreach (char c in text.ToLowerInvariant())
            {
                // E.g. "Hello, World!": ',' adds '-', the space is dropped because '-' already
                // ends the slug, '!' adds one more, and Trim gives "hello-world". Leading
                // separators add nothing while the slug is empty.
                if (char.IsLetterOrDigit(c))
                    slug.Append(c);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '-')
                    slug.Append('-');
            }
            return slug.ToString().Trim('-');
        }

        /// <summary>
        /// Keeps the last characters of a text longer than max, with the ellipsis in front.
        /// </summary>
        public static string StartEllipsis(this string text, int max, string ellipsis)
        {
            if (text == null || text.Length <= max)
                return text;
            // Keeps max minus the ellipsis length from the end, so "abcdefghij", 6, "..." gives
            // "...hij". If the ellipsis is longer than max, nothing is kept and the ellipsis alone
            // is returned.
            return ellipsis + text.Substring(text.Length - Math.Max(0, max - ellipsis.Length));
        }

        public static string GetAddressFromUrl(this string url)
        {
            // Uri throws on a relative or malformed URL.
            return new Uri(url).Host;
        }

        public static string GetPortFromUrl(this string url)
        {
            // Without a port in the URL, Uri gives the scheme's default, e.g. 443 for https.
            return new Uri(url).Port.ToString();
        }

        public static bool IsAVirtualDisk(this string file)
        {
            // Case is ignored, so "Disk.VMDK" counts.
            return new[] { ".vmdk", ".vhd", ".vhdx" }.Contains(Path.GetExtension(file).ToLowerInvariant());
        }

        public static bool CanBeSkipped(this string file)
        {
            return CaldeTia.IO.Helpers.CanBeSkipped(file);
        }

        public static bool DropFolder(this string folder)
        {
            return CaldeTia.IO.Helpers.DropFolder(folder);
        }

        public static void UnLockFolder(this string folder)
        {
            CaldeTia.IO.Helpers.UnLockFolder(folder);
        }
    }
}
