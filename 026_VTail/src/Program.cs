/*
 * Polls a log service forever, printing each returned entry as one line colored by its severity,
 * then sleeping for the given number of seconds. The first request asks for entries by the current
 * date; later requests pass the UniqueID of the last entry printed, which is the only state
 * carried between passes.
 */
using System;
using System.Threading;
using CaldeTia.DataServices.Client;

namespace VTail
{
    class Program
    {
        static void Main(string[] args)
        {

            Console.WriteLine("*****************************************************");
            Console.WriteLine(" CaldeTia Log Tail - (c) Contoso Ltd");
            Console.WriteLine("*****************************************************");
            if (args == null || args.Length < 2)
            {
                Console.WriteLine("vtail.exe <server url> <interval_in_seconds>");
                return;
            }

            string serverUrl = args[0];
            // Sign and fraction are dropped: "-2.7" becomes 2.7, then 2 seconds. Text that is not
            // a number throws before any polling starts.
            int interval = (int)Math.Abs(decimal.Parse(args[1]));

            // Zero means nothing has been printed yet, which selects the date-based request below.
            int lastDisplayedEntries = 0;
            CaldeTiaServiceClient.Instance.Configure(serverUrl);
            while (true)
            {
                System.Collections.Generic.List<CaldeTia.DataModel.LogEntry> entries = null;
                try
                {
                    if (lastDisplayedEntries == 0)
                        entries = CaldeTiaServiceClient.Instance.GetLogEntriesByDate(DateTime.Now);
                    else
                        entries = CaldeTiaServiceClient.Instance.GetLogEntries(lastDisplayedEntries);
                }
                catch (Exception e)
                {
                    
                    Console.WriteLine("**************************************");
                    Console.WriteLine(e.Message);
                    // A failed request leaves the last ID unchanged, so the next pass retries from
                    // the same point.
                    Thread.Sleep(new TimeSpan(0, 0, interval));
                    continue;
                }

                foreach (CaldeTia.DataModel.LogEntry entry in entries)
                {
                    // Lowercasing makes the match case-insensitive. Anything other than warning,
                    // error or criticalstop is gray, unless its text contains "exiting loop",
                    // which is white.
                    switch (entry.SeverityString.ToLower())
                    {
                        case "warning":
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            break;
                        case "error":
                        case "criticalstop":
                            Console.ForegroundColor = ConsoleColor.Red;
                            break;
                        default:
                            if (entry.Text.IndexOf("exiting loop") != -1)
                                Console.ForegroundColor = ConsoleColor.White;
                            else
                                Console.ForegroundColor = ConsoleColor.Gray;

                            break;
                    }

                    Console.WriteLine(entry.CreationDate.ToString() + ">>" + entry.SeverityString + ">>" + entry.Source + ">>" + entry.Text);
                    // This is overwritten for each entry, so the list's last entry sets the ID for
                    // the next request. An empty list leaves it unchanged.
                    lastDisplayedEntries = (int)entry.UniqueID;
                }


                Thread.Sleep(new TimeSpan(0, 0, interval));
            }



        }
    }
}
