/*
 * Holds one diff record of sector, lengths, flags and payload; IsEmpty is true when Data is null
 * or zero-length.
 */
using System;

namespace CaldeTia.IO
{
	public struct Diff
	{
		public int Index;
		public UInt64 Sector;
		public UInt64 DataLen;
		public UInt64 SourceLen;
		public Byte[] Data;
		public Boolean Compressed;
		public Boolean IsDisk;

		public Boolean IsEmpty()
		{
			if (Data == null)
				return true;

			if (Data.Length == 0)
				return true;

			return false;
		}
	}
}
