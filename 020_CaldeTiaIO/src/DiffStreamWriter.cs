/*
 * Writes diff records to a file that Open creates or truncates. Each Write appends one record and
 * returns the writer so calls can be chained, and Close disposes the writer and then the stream.
 */
using System;
using System.IO;
using System.Text;

namespace CaldeTia.IO
{
	public class DiffStreamWriter : DiffStream
	{
		public BinaryWriter Writer = null;

		public DiffStreamWriter(string file): base(file)
		{
		}

		public DiffStreamWriter Open()
		{
			Stream = new FileStream(OutputFile, FileMode.Create);
			Writer = new BinaryWriter(Stream);

			return this;
		}

		/// <summary>
		/// Stores the string as ASCII bytes and marks the record as a disk record.
		/// </summary>
		public DiffStreamWriter Write(UInt64 sector, UInt64 datalen, UInt64 sourcelen, string sdata, Boolean compressed)
		{
			return Write(sector, datalen, sourcelen, Encoding.ASCII.GetBytes(sdata), compressed, true);
		}
		/// <summary>
		/// Writes an uncompressed disk record whose source length equals datalen.
		/// </summary>
		public DiffStreamWriter Write(UInt64 sector, UInt64 datalen, byte[] data)
		{
			return Write(sector, datalen, datalen, data, false, true);
		}
		public DiffStreamWriter Write(UInt64 sector, UInt64 datalen, byte[] data, Boolean compressed, Boolean isdisk)
		{
			return Write(sector, datalen, datalen, data, compressed, isdisk);
		}
		/// <summary>
		/// Record layout is six little-endian UInt64 values (sector, datalen, sourcelen, compressed
		/// flag, disk flag, each flag 0 or 1, then payload byte count) followed by the payload, so
		/// a 4-byte payload gives a 52-byte record.
		/// </summary>
		public DiffStreamWriter Write(UInt64 sector, UInt64 datalen, UInt64 sourcelen, byte[] data, Boolean compressed, Boolean isdisk)
		{
			var comp = compressed ? (ulong)1 : (ulong)0;
			var idisk = isdisk ? (ulong)1 : (ulong)0;
			ulong datasize = (ulong)data.Length;

			Writer.Write(sector);
			Writer.Write(datalen);
			Writer.Write(sourcelen);
			Writer.Write(comp);
			Writer.Write(idisk);
			Writer.Write(datasize);
			Writer.Write(data);

			return this;
		}

		public void Close()
		{
			if (Writer != null)
				Writer.Dispose();

			if (Stream != null)
				Stream.Dispose();
		}
	}
}
