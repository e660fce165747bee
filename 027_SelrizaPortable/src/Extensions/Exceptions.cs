/*
 * Flattens an exception chain into text, outermost first, with one "FullName: Message" line per
 * exception, following only InnerException links.
 */
using System;
using System.Text;

namespace Selriza.Portable.Extensions
{
    public static class Exceptions
    {
        /// <summary>
        /// The exception's text with every inner exception; with stack, each one's stack trace too.
        /// </summary>
        public static string ToStringComplete(this Exception exception, bool stack)
        {
            var text = new StringBuilder();
            // A null exception never enters the loop and gives an empty string.
            for (var current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.GetType().FullName + ": " + current.Message);
                // A stack trace is added only when asked for and when the exception has one; an
                // exception that was never thrown has none.
                if (stack && current.StackTrace != null)
                    text.AppendLine(current.StackTrace);
            }
            return text.ToString();
        }

        public static string ToStringComplete(this Exception exception)
        {
            return ToStringComplete(exception, false);
        }
    }
}
