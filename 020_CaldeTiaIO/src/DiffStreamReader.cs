/*
 * Reads diff records in turn from a file in the layout DiffStreamWriter produces: call Open first,
 * loop on HasMoreDiffs and ReadNext, then Close.
 */
using System;
using System.IO;

namespace CaldeTia.IO
{
	public class DiffStreamReader : DiffStream
	{
		public BinaryReader Reader = null;

		public DiffStreamReader(string file) : base(file)
		{
		}

		public DiffStreamReader Open()
		{
			Stream = new FileStream(OutputFile, FileMode.Open);
			Reader = new BinaryReader(Stream);
			return this;
		}

		public Boolean HasMoreDiffs()
		{
			return Reader.BaseStream.Position != Reader.BaseStream.Length;
		}
		/// <summary>
		/// Reads six UInt64 fields in writer order; the last is the payload byte count, so DataLen
		/// can differ from Data.Length, and each flag is true only for the value 1.
		/// </summary>
		public Diff ReadNext()
		{
			var diff = new Diff(); 
			diff.Sector = Reader.ReadUInt64();
			diff.DataLen = Reader.ReadUInt64();
			diff.SourceLen = Reader.ReadUInt64();
			diff.Compressed = Reader.ReadUInt64() == 1;
			diff.IsDisk = Reader.ReadUInt64() == 1;
			UInt64 datalen = Reader.ReadUInt64();
			diff.Data = Reader.ReadBytes((int)datalen);
			return diff;
		}

		public void Close()
		{
			if (Reader != null)
				Reader.Dispose();

			if (Stream != null)
				Stream.Dispose();
		}
	}
}
