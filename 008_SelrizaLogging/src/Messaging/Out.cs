/*
 * Console facade whose writes share one lock so that concurrent text is not interleaved, while
 * reads go to the console without the lock. Title, cursor-position and CursorTop calls swallow
 * console exceptions, as when output is redirected, and CursorTop then reads 0.
 */
using System;

namespace Selriza.Logging.Messaging
{
    /// <summary>
    /// Console facade of the executors: writes and reads through the process console, serialised.
    /// </summary>
    public static class Out
    {
        private static readonly object _lock = new object();

        public static void Initialize(string title)
        {
            try { Console.Title = title; } catch { }
        }

        public static void Write(string text) { lock (_lock) Console.Write(text); }

        public static void WriteLine(string text) { lock (_lock) Console.WriteLine(text); }

        public static string ReadLine() { return Console.ReadLine(); }

        public static ConsoleKeyInfo ReadKey() { return Console.ReadKey(); }

        public static int CursorTop { get { try { return Console.CursorTop; } catch { return 0; } } }

        public static void SetCursorPosition(int left, int top)
        {
            try { Console.SetCursorPosition(left, top); } catch { }
        }
    }
}
