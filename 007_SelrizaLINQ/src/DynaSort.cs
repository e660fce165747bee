/*
 * Orders a sequence by one property named in a sort string such as "Name DESC", the form
 * SortMode.ToString produces. Each method takes the text before the first space as the field name.
 * It sorts ascending only when the whole string contains "ASC", and descending otherwise, so a
 * bare "Name" sorts descending. Sort reads the key with PropertyInfo.GetValue on a property of T.
 * SortEx gets the key from Reflection.PropertyWalker.GetValue, called with the trimmed field text.
 * The List overloads return a new sorted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Selriza.LINQ
{
    /// <summary>
    /// Sort dynamically
    /// </summary>
    public class DynaSort
    {
        /// <summary>
        /// Sorts the specified queryable.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryable">The queryable.</param>
        /// <param name="sort">The sort.</param>
        /// <returns></returns>
        public static IQueryable<T> Sort<T>(IQueryable<T> queryable, string sort)
        {
            if (String.IsNullOrEmpty(sort))
            {
                return queryable;
            }

            // The check is case-sensitive, so "Name asc" gives descending. "DESC" does not contain
            // "ASC".
            bool ascending = sort.IndexOf("ASC") != -1;
            int space = sort.IndexOf(" ");
            // For "Price ASC", the space is at 5, so sort becomes "Price".
            if (space != -1) sort = sort.Substring(0, space);

            PropertyInfo pi = typeof(T).GetProperty(sort);

            if (ascending)
                return queryable.OrderBy(x => pi.GetValue(x, null));

            return queryable.OrderByDescending(x => pi.GetValue(x, null));
        }
        /// <summary>
        /// Sorts the specified queryable.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryable">The queryable.</param>
        /// <param name="sort">The sort.</param>
        /// <returns></returns>
        public static List<T> Sort<T>(List<T> queryable, string sort)
        {
            // A null or empty sort string returns the same list instance unchanged.
            if (String.IsNullOrEmpty(sort))
            {
                return queryable;
            }

            bool ascending = sort.IndexOf("ASC") != -1;
            int space = sort.IndexOf(" ");
            if (space != -1) sort = sort.Substring(0, space);

            PropertyInfo pi = typeof(T).GetProperty(sort);

            // AsQueryable over the list runs the ordering in memory, and ToList makes a new list,
            // so the input list keeps its order.
            if (ascending)
                return queryable.AsQueryable<T>().OrderBy(x => pi.GetValue(x, null)).ToList<T>();

            return queryable.AsQueryable<T>().OrderByDescending(x => pi.GetValue(x, null)).ToList<T>();
        }
        /// <summary>
        /// Sorts the specified queryable.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="queryable">The queryable.</param>
        /// <param name="sort">The sort.</param>
        /// <returns></returns>
        public static List<T> SortEx<T>(List<T> queryable, string sort)
        {
            if (String.IsNullOrEmpty(sort))
            {
                return queryable;
            }

            bool ascending = sort.IndexOf("ASC") != -1;
            int space = sort.IndexOf(" ");
            if (space != -1) sort = sort.Substring(0, space);

            // Unlike Sort, the field text is not resolved up front; it is handed to PropertyWalker
            // for every item.
            if (ascending)
                return queryable.AsQueryable<T>().OrderBy(x => Reflection.PropertyWalker.GetValue(sort, x)).ToList<T>();

            return queryable.AsQueryable<T>().OrderByDescending(x => Reflection.PropertyWalker.GetValue(sort, x)).ToList<T>();
        }
    }
}
