/*
 * Holds one shared key/value store that wizard steps reach through Current: a step calls Set, and
 * a later step reads the value back with Get, so the writer must run first.
 */
using System.Collections.Generic;

namespace ServerRegistration.Controls
{
    /// <summary>
    /// Exchange Data between the differents Wizards controls
    /// </summary>
    public class DataBag
    {
        #region Fields
        private static DataBag _dataBag;
        public Dictionary<string, object> Data = new Dictionary<string, object>();

        #endregion

        #region Constructors
        public DataBag()
        {

        }

        #endregion

        /// <summary>
        /// Replaces the value of an existing key instead of calling Add, which would throw on a
        /// duplicate key.
        /// </summary>
        public void Set<T>(string key, T data)
        {
            if (Data.ContainsKey(key))
            {
                Data[key] = data;
                return;
            }
            Data.Add(key, data);
        }

        /// <summary>
        /// A missing key yields default(T), such as false for bool or null for string. A stored
        /// value of another type makes the cast throw.
        /// </summary>
        public T Get<T>(string key)
        {
            if (Data.ContainsKey(key))
                return (T)Data[key];
            return default(T);
        }


        /// <summary>
        /// Created on first access and reused after that; a bag made with new DataBag() is separate
        /// and not shared.
        /// </summary>
        public static DataBag Current
        {
            get
            {
                if (_dataBag == null)
                {
                    _dataBag = new DataBag();
                }
                return _dataBag;
            }
        }
    }
}
