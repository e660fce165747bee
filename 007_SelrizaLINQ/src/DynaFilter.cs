/*
 * Narrows a list by applying each filter in turn, so every filter only sees the items kept by the
 * ones before it. Each filter reads a property by name through reflection and turns its value into
 * a string with SafeString, where null becomes empty. It then keeps items by a case-insensitive
 * match under the invariant culture: the item's text is contained in the filter text, starts with
 * the filter text, or contains it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Selriza.LINQ
{
    /// <summary>
    /// Filter helper
    /// </summary>
    public class DynaFilter
    {
        /// <summary>
        /// Filters the specified data.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data">The data.</param>
        /// <param name="filters">The filters.</param>
        /// <returns></returns>
        public static List<T> Filter<T>(List<T> data, List<BaseFilter> filters)
        {
            // With no filters or no data, the same list instance comes back unfiltered.
            if (filters == null || filters.Count == 0 || data.Count == 0) return data;

            foreach (BaseFilter filter in filters)
            {
                // The property is looked up on data[0], so the loop stops as soon as a filter has
                // removed every item.
                if(data.Count == 0) break;

                // The property comes from the runtime type of the first item, not from T.
                PropertyInfo pi = data[0].GetType().GetProperty(filter.Field);

                // ReverseCheck tests the other way round: Value "abc,def" keeps an item whose
                // field is "DEF". An item whose value is null becomes "", which IndexOf finds at
                // 0, so it is always kept.
                if (filter.ReverseCheck)
                    data = data.Where(x => SafeString(filter.Value).IndexOf(SafeString(pi.GetValue(x, null)), StringComparison.InvariantCultureIgnoreCase) != -1).ToList<T>();
                else if(filter.Mode == BaseFilterMode.StartsWith)
                    data = data.Where(x => SafeString(pi.GetValue(x, null)).StartsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase)).ToList<T>();
                else
                    data = data.Where(x => SafeString(pi.GetValue(x, null)).IndexOf(filter.Value, StringComparison.InvariantCultureIgnoreCase) != -1).ToList<T>();
            }

            return data;
        }
        /// <summary>
        /// Safes the string.
        /// </summary>
        /// <param name="str">The STR.</param>
        /// <returns></returns>
        public static string SafeString(object str)
        {
            if (str == null) return "";
            return str.ToString();
        }
    }
}
