using System;
using System.IO;
using Selriza.IO.UserSpace.Ext;

namespace Selriza.IO.UserSpace.Implement
{
	/// <summary>
	/// Read and write file stream implementation.
	/// This implementation is thread safe.
	/// </summary>
	public class ExpiringFileStream : IDisposable
	{
		/// <summary>
		/// File's write Stream
		/// </summary>
		public FileStream WriteStream;
		
		/// <summary>
		/// File's read Stream
		/// </summary>
		public FileStream ReadStream;
		
		/// <summary>
		/// If flag set for this file unflushed data is exists in Stream
		/// </summary>
		public bool IsDirty;
		
		/// <summary>
		/// Guards stream positioning and the dirty flag; Position and Write/Read must happen under
		/// one lock because both streams share the position-then-act sequence.
		/// </summary>
		private readonly object _syncObj = new object();
		
		/// <summary>
		/// The file in questions
		/// </summary>
		public string FileName = string.Empty;
		
		/// <summary>
		/// Last write access time shall be used to determine expiration time for this file
		/// </summary>
		public DateTime LastAccess = DateTime.Now;
		
		/// <summary>
		/// File stream 
		/// </summary>
		/// <param name="filename"></param>
		public ExpiringFileStream(string filename) 
		{
			// Streams are opened lazily by EnsureWriteable and EnsureReadable, so a new instance
			// holds no file handle.
			FileName = filename;			
		}
		
		/// <summary>
		/// Either stream may still be null if the file was never written or read; each is disposed
		/// independently.
		/// </summary>
		public void Dispose()
		{
			if (WriteStream!=null)
			{
				WriteStream.Dispose();
			}

			if (ReadStream!=null)
			{
				ReadStream.Dispose();
			}
			
		}

		/// <summary>
		/// Write unsigned long value at offset
		/// </summary>
		/// <param name="value">value to write</param>
		/// <param name="offset">address offset</param>
		public void Write(ulong value, long offset)
		{
			// Stores the value in the machine's byte order (little-endian on x86), 8 bytes,
			// matching ReadUlong's BitConverter.ToUInt64.
			Write(BitConverter.GetBytes(value), offset);
		}
		
		/// <summary>
		/// Write block at offset
		/// </summary>
		/// <param name="data">data to write</param>
		/// <param name="offset">address offset</param>
		public void Write(byte[] data, long offset)
		{
			// Make sure there is a writable stream here
			EnsureWriteable();
			
			// Last access time
			LastAccess = DateTime.Now;
			
			// Make sure our stream excess is synchronized
			lock (this._syncObj)
			{
				// Setting Position and writing must stay inside the lock, otherwise another thread
				// could move the position between the two calls.
				WriteStream.Position = offset;
				WriteStream.Write(data, 0, data.Length);	
				
				// We have unflushed data
				IsDirty = true;
			}
						
		}

		/// <summary>
		/// Ensures the write stram exists, creates new is needed. Also
		/// Attemtp the flush unflushed data.
		/// </summary>
		/// <returns>Reference to self</returns>
		public ExpiringFileStream EnsureWriteable()
		{
			// Should the file become inaccesible, periodialy running process repare the stream.
			if (WriteStream == null || !WriteStream.CanWrite)
			{
				// FileShare.ReadWrite lets the separate ReadStream open the same file while this
				// write handle stays open.
				WriteStream = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.Write,FileShare.ReadWrite);					
			}
						
			// Make sure our stream excess is synchronized
			// Most likely only one thread is writing. Thid must be done in the same lcok session, because read operation needs
			// valid dirty flag. Unfortunately this solution hampers multipe threads
			lock (this._syncObj)			
			{
				if (IsDirty && WriteStream != null)
				{
					// The flag is cleared before Flush, so if Flush throws here the data is no
					// longer marked dirty and the exception reaches the caller.
					IsDirty = false;		
					WriteStream.Flush();
				}				
			}				
			
			// In case of failure, the caller will be able to test this
			return this;						
		}
		
		/// <summary>
		/// Reads block from the file
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="len"></param>
		/// <returns></returns>
		public byte[] Read(long offset, long len)
		{
			// A missing file yields null rather than an exception; callers must test for null.
			if (!Files.Exists(FileName))
			{
				return null;
			}
			// Make sure again, that flush has been done before reading anything
			EnsureReadable();
			
			// Make sure our stream excess is synchronized
			lock (this._syncObj)
			{				
				// An offset equal to Length passes this check and returns a zero-filled buffer,
				// since the read returns 0 bytes.
				if ((ReadStream.Length < offset))
				{
					return null;
				}
				if (offset != ReadStream.Position)
				{
					ReadStream.Position = offset;					
				}

				var p = new byte[len];
				
				// len is cast to int, so lengths above int.MaxValue cannot be read in one call.
				var r = ReadStream.Read(p, 0, (int)len);
				if ( r == -1)
				{
					return null;
				}
				// The buffer always has len bytes even if fewer were read; bytes past the end of
				// the file stay zero.
				return p;
			}
		}
		
		/// <summary>
		/// Read block from the file
		/// </summary>
		/// <param name="offset">stream offset</param>
		/// <param name="len">Length to read</param>
		/// <returns></returns>
		public byte[] Read(long offset, int len)
		{
			if (!Files.Exists(FileName))
			{
				return null;
			}
			
			// Make sure again, that flush has been done before reading anything
			EnsureReadable();
			
			// Make sure our stream excess is synchronized
			lock (this._syncObj)
			{
				// Offset past the end returns null; offset equal to the end returns a zero-filled
				// buffer.
				if (ReadStream.Length < offset)
				{
					return null;
				}
				
				if (offset != ReadStream.Position)
				{
					ReadStream.Position = offset;					
				}
				
				var p = new byte[len];
				
				// Stream.Read returns 0 at end of stream, so the r == -1 branch does not detect a
				// short read.
				var r = ReadStream.Read(p, 0, len);
				if (r == -1)
				{
					return null;
				}
				return p;
			}
		}
		
		/// <summary>
		/// Reads unsigned long value from the stream
		/// </summary>
		/// <param name="offset">Stream's position where to start reading</param>
		/// <returns></returns>
		public ulong ReadUlong(long offset)
		{
			var p = Read(offset, 8);
			if (p == null)
			{
				// A missing file or out-of-range offset reads as 0, indistinguishable from a
				// stored zero.
				return 0;
			}
			
			return BitConverter.ToUInt64(p, 0);
		}
		
		/// <summary>
		/// Ensures the read stram exists, creates new is needed. Also
		/// Attemtp the flush unflushed data.
		/// </summary>
		/// <returns></returns>
		public ExpiringFileStream EnsureReadable()
		{
			// Reading also refreshes LastAccess, so read-only files do not expire while in use.
			LastAccess = DateTime.Now;
			
			// Make sure we have a file opened
			if (Files.Exists(FileName))
			{
				// Should the file become inaccesible, periodialy running process repare the stream.
				if (ReadStream == null || !ReadStream.CanRead)
				{					
					// No read buffer, so data written through WriteStream is always seen; SequentialScan
					// favours forward streaming reads of block data.
					ReadStream = new FileStream(FileName, FileMode.Open, FileAccess.Read,FileShare.ReadWrite, 1, FileOptions.SequentialScan);					
				}                		
				
				// Make sure our stream excess is synchronized
				// Most likely only one thread is writing. Thid must be done in the same lcok session, because read operation needs
				// valid dirty flag. Unfortunately this solution hampers multipe threads
				lock (this._syncObj)
				{
					if (IsDirty && WriteStream != null)
					{
						IsDirty = false;
						try
						{
							// Unlike EnsureWriteable, a failed flush is swallowed here so a read
							// can still proceed; the dirty flag is already cleared.
							WriteStream.Flush();
						}
						catch
						{
							// Flush failure is ignored here
						}
					}
				}
				
				return this;
			}
			// Null signals the file does not exist; the caller must check before using the
			// streams.
			return null;
		}
	}
}
