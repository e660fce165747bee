/*
 * Holds one lazily created, process-wide dictionary of string keys to objects that disk readers
 * share while processing an image. Set adds or overwrites a key.
 */
using System.Collections.Generic;

namespace CaldeTia.Indexing.Readers
{
	/// <summary>
    /// Keeps a storage, where DiskReader, while processing an image or disk, shares things among objects
	/// </summary>
	public class MemoryStorage
	{
		private static MemoryStorage _memoryStorage;
		public static MemoryStorage Instance
		{
			get
			{
				if (_memoryStorage == null)
				{
					_memoryStorage = new MemoryStorage();
				}	
				return _memoryStorage;
			}
		}	

        /// <summary>
        /// Empties the dictionary, then drops the instance so the next Instance access builds a
        /// fresh one.
        /// </summary>
        public static void ClearInstance()
        {
            _memoryStorage.Clear();
            _memoryStorage = null;
        }



		Dictionary<string, object> _Storage = new Dictionary<string, object>();

		public void Set<T>(string key, T instance)
		{
			if (_Storage.ContainsKey(key))
			{
				_Storage[key] = instance;
			}
			else
			{
                _Storage.Add(key, instance);
			}
		}

		public bool Has(string key)
		{
			return _Storage.ContainsKey(key);
		}

        /// <summary>
        /// A missing key throws KeyNotFoundException, so check Has first.
        /// </summary>
        public T Get<T>(string key)
        {
            return (T)_Storage[key];
        }

        public void Clear()
        {
            _Storage.Clear();
            _Storage = null;
        }
	}
}
