/*
 * Turns a list of diff file names into DiffGram records and returns them sorted by Index. Start
 * and Count come from the last two dot-separated segments of each name. Index comes from the text
 * after "RESTORE_" when the name starts with that prefix, otherwise from the third-from-last
 * segment with "ctx-" removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataModel.Exchange;

namespace CaldeTia.DataModel
{
    public class DiffGram
    {
        public ulong Start;
        public ulong Count;
        public string FileName = string.Empty;
        public long Index;

        public static List<DiffGram> ParseList(string[] files)
        {
            List<DiffGram> result = new List<DiffGram>();

            string[] splitted;
            foreach (string file in files)
            {
                splitted = file.Split('.');

                // For "vol.ctx-7.100.50" this gives Start 100 and Count 50. A name with fewer than
                // two dot segments, or a non-numeric segment, throws and aborts the whole parse.
                DiffGram diff = new DiffGram() { Start = ulong.Parse(splitted[splitted.Length - 2]), Count = ulong.Parse(splitted[splitted.Length - 1]), FileName = file };
                // The prefix must be at position 0. For "RESTORE_3_x.10.20" the Index is "3", the
                // second '_' segment. For "vol.CTX-7.100.50" it is 7, since the segment is
                // lower-cased before "ctx-" is removed.
                if (file.IndexOf("RESTORE_") == 0)
                    diff.Index = long.Parse(file.Split('_')[1]);
                else
                    diff.Index = long.Parse(splitted[splitted.Length - 3].ToLower().Replace("ctx-", string.Empty));
                result.Add(diff);
            }

            // OrderBy is stable, so names that share an Index keep their input order.
            return result.OrderBy(x => x.Index).ToList();
        }
    }
}
