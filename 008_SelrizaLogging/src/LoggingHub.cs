/*
 * Sends each log entry to every provider in Providers. A shared hub is created lazily through
 * Instance. Every Log overload ends in the three-argument form, which picks the source, the text
 * and the entry type. The generic overloads use the type's name as the source, and an exception is
 * logged as Error using its ToStringComplete(true) text.
 */
using System;
using System.Collections.Generic;
using Selriza.Portable.Extensions;

namespace Selriza.Logging
{
    public class LoggingHub : IDisposable
    {
        static private LoggingHub _Instance = null;
        /// <summary>
        /// Creates the hub on first access and returns that same hub afterwards; a hub made with
        /// new has its own separate provider list.
        /// </summary>
        static public LoggingHub Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new LoggingHub();
                }

                return _Instance;
            }
        }



        public LoggingHub()
        {
            Providers = new List<ILoggingProvider>();
        }

        public void Dispose()
        {
            // Disposes each provider but leaves them in the list.
            foreach(var provider in Providers)
                provider.Dispose();
        }

        public List<ILoggingProvider> Providers { get; set; }


        public void Log<T>(string text) { this.Log(typeof(T).ToString(), text, LogEntryType.Message); }
        public void Log<T>(string text, LogEntryType type) { this.Log(typeof(T).ToString(), text, type); }


        public void Log(object source, Exception excp)
        { this.Log(source, excp.ToStringComplete(true), LogEntryType.Error); }

        public void Log(object source, string message)
        { this.Log(source, message, LogEntryType.Message); }
        
        /// <summary>
        /// Providers are called in list order with identical arguments; an empty list makes this do
        /// nothing.
        /// </summary>
        public void Log(object source, string message, LogEntryType type)
        {
            foreach (var provider in Providers)
            {
                provider.Log(source, message, type);
            }
        }
    }
}
