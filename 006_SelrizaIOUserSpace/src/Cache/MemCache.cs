/*
 * Holds byte arrays in memory by id with a last-touched time; Expire, looping until
 * SignalShutDown, drops entries untouched for over a minute. Get does not refresh that time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace Selriza.IO.UserSpace.Cache
{
	public class MemCache
	{
		public Dictionary<long, byte[]> Data = new Dictionary<long, byte[]>();
		public Dictionary<long, DateTime> Expiration = new Dictionary<long, DateTime>();

		private ManualResetEvent _waitHandle;

		private readonly object _sync = new object();

		public bool Enabled = true;

		public MemCache()
		{
			// Starting signaled lets Expire's first sweep run at once; the Reset after each sweep
			// makes later waits last up to 240 seconds.
			_waitHandle = new ManualResetEvent(true);
		}

		public byte[] Get(long id)
		{
			byte[] cache;
			lock (_sync)
			{
				Data.TryGetValue(id, out cache);
			}

			return cache;
		}

		public void Set(long id,byte[] data)
		{
			lock (_sync)
			{
				Data[id] = data;
				Hit(id);
			}
		}

		public void Hit(long id)
		{
			lock (_sync)
			{
				Expiration[id] = DateTime.Now;
			}
		}

		public void Expire()
		{
			while (Enabled)
			{
				_waitHandle.WaitOne(TimeSpan.FromSeconds(240),false);

				// SignalShutDown sets the handle, so the wait ends early and this check exits
				// before sweeping.
				if (!Enabled) break;

				lock (_sync)
				{
					List<long> keys = Data.Keys.ToList();

					foreach (long key in keys)
					{
						if (DateTime.Now.Subtract(Expiration[key]).TotalMinutes > 1)
						{
							Data.Remove(key);
							Expiration.Remove(key);
						}
					}
				}

				_waitHandle.Reset();
			}
		}

		public void SignalShutDown()
		{
			Enabled = false;
			_waitHandle.Set();
		}
	}
}
