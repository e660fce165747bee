/*
 * Tells whether the operating system, not this process, is 64-bit.
 */
using System;

namespace Selriza.Windows.IO
{
    public static class Platform
    {
        public static bool Is64BitPlatform()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
