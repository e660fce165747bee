using System;
using System.Collections.Generic;
using System.Linq;

namespace CaldeTia.DataModel.Extensions
{
    /// <summary>
    /// Extension helpers used over model lists and storage paths.
    /// </summary>
    public static class Enumerables
    {
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            return source.Where(x => seen.Add(key(x)));
        }

        /// <summary>
        /// Runs the action on every item at once and returns the items.
        /// </summary>
        public static IEnumerable<T> Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            var items = source.ToList();
            items.ForEach(action);
            return items;
        }

        public static long GetFolderSize(this string folder)
        {
            return CaldeTia.IO.Helpers.GetFolderSize(folder);
        }
    }
}
