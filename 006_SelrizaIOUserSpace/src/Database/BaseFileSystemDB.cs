/*
 * Acts as the persistent root object of a Volante database that holds the file-system tree and a
 * trash list. Initialize opens or creates the database file, and on first creation builds both
 * indexes, runs the InitializeIndexes hook, stores this object as root and commits.
 * LoadFilesystemRoot then fetches or creates the root folder under id 0. Deletions add trash
 * records keyed by TrashCounter, and Commit writes changes, rate-limited unless forced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Volante;
using Selriza.IO.UserSpace.Implement;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;
using Selriza.Windows.IO;

namespace Selriza.IO.UserSpace.Database
{
	public class BaseFileSystemDB : Persistent, IFileSystemDatabase, IDisposable
	{
		/// <summary>
		/// NonSerialized keeps the loaded root folder, lock, counter and commit time out of what
		/// the database stores.
		/// </summary>
		[NonSerialized]
		FileSystemEntry _Disk;

		[NonSerialized]
		internal readonly object ThreadLocker = new object();

		[NonSerialized]
		public int CommitCalls = 0;

		[NonSerialized]
		private DateTime _lastCommit = DateTime.Now;

		public IIndex<long, FileSystemEntry> FileSystemIndex;

		public IIndex<long, DeletedEntry> TrashCanIndex;

		public virtual IDatabase Initialize(UserSpaceEngineSettings settings)
		{
			Folders.EnsureFolder(settings.StorageFolder);

			IDatabase database = DatabaseFactory.CreateDatabase();
			
			// The file name comes from GetFSDbName, so a derived type that overrides it opens its
			// own file in the same folder.
			database.Open(Path.Combine(settings.StorageFolder, GetFSDbName()), (int)settings.MemoryCacheSize);
			
			database.CodeGeneration = true;

			// Root is null only for a newly created file, so index creation and the first commit
			// run once; an existing file keeps its stored root.
			if (database.Root == null)
			{
				FileSystemIndex = database.CreateIndex<long, FileSystemEntry>(IndexType.NonUnique);
				TrashCanIndex = database.CreateIndex<long, DeletedEntry>(IndexType.NonUnique);

				InitializeIndexes(settings, database);

				SetDatabaseRoot(database);

				database.Commit();
			}

			return database;
		}

		public virtual string GetFSDbName()
		{
			return "vfs.db";
		}

		public virtual void SetDatabaseRoot(IDatabase database)
		{
			database.Root = this;
		}

		public virtual void Prepare(UserSpaceEngineSettings settings)
		{
		}

		public virtual void InitializeIndexes(UserSpaceEngineSettings settings, IDatabase database)
		{
		}

		public virtual void InitializeData(UserSpaceEngineSettings settings)
		{
		}

		public FileSystemEntry Disk
		{
			get
			{
				return _Disk;
			}
			set
			{
				_Disk = value;
			}
		}

		public virtual void FlushLevel()
		{
			throw new NotImplementedException();
		}

		public virtual void UpdateFilesystem()
		{
		}

		public virtual void Commit(bool forceful)
		{
			// Non-forced calls within 30 minutes of the last commit return without writing: 20
			// minutes after it nothing happens, while 31 minutes after it the commit runs.
			if (!forceful && DateTime.Now.Subtract(_lastCommit).TotalMinutes < 30) return;

			// The time is stamped before committing, so a commit that throws still holds off the
			// next non-forced call.
			_lastCommit = DateTime.Now;

			// Modify marks the root folder as changed so the commit writes it.
			Disk.Modify();
			bool lockTaken = false;
			try
			{
				Monitor.Enter(ThreadLocker, ref lockTaken);

				Database.Commit();
			}
			finally
			{
				if (lockTaken) Monitor.Exit(ThreadLocker);
			}

			System.GC.Collect();

			CommitCalls = 0;
		}

		public virtual void Dispose()
		{
			try
			{
				// Errors are swallowed; the three calls run in order, and one that throws skips
				// those after it.
				Disk.Modify();
				Database.Commit();
				Database.Close();
			}
			catch
			{
			}
		}

		public void LoadFilesystemRoot()
		{
			//root folder
			_Disk = FileSystemIndex.Get(0);
			// Id 0 is the root folder; when the index has none, an empty folder is stored and
			// committed at once so later loads find it.
			if (_Disk == null)
			{
				_Disk = new FileSystemEntry() { Id = 0, Type = FileSystemEntryType.Folder };
				FileSystemIndex.Put(0, _Disk);
				Database.Commit();
			}
			Disk.FixParents();
		}

		public virtual void SaveFlatReference(Int64 fileid, Int64 offset, Dictionary<Int64, UInt64> references)
		{
			throw new NotImplementedException();
		}

		public virtual UInt64[] GetFileCRCs(Int64 fileid, Int64 startoffset, Int64 endoffset)
		{
			throw new NotImplementedException();
		}

		public virtual Dictionary<Int64, UInt64> GetFlatReferences(Int64 fileid, Int64 startoffset, Int64 endoffset)
		{
			throw new NotImplementedException();
		}

		public virtual FileReference[] GetFileReferences(Int64 fileid, Int64 startoffset, Int64 endoffset)
		{
			throw new NotImplementedException();
		}

		public virtual FileReference GetFileReference(Int64 fileid, Int64 offset)
		{
			throw new NotImplementedException();
		}

		public virtual UniqueDataChunk GetUniquechunk(UInt64 chunkid)
		{
			throw new NotImplementedException();
		}

		public virtual void SaveUniquechunk(UniqueDataChunk chunk)
		{
			throw new NotImplementedException();
		}

		public virtual void StartChunkBatch()
		{
			throw new NotImplementedException();
		}

		public virtual void ExecuteChunkBatch()
		{
			throw new NotImplementedException();
		}

		public virtual void SaveFileReference(FileReference reference)
		{
			throw new NotImplementedException();
		}

		public virtual ExpiringFileStream GetReferenceStream(Int32 fileid)
		{
			throw new NotImplementedException();
		}

		public virtual void SaveFileReference(ExpiringFileStream stream, FileReference reference)
		{
			throw new NotImplementedException();
		}

		public virtual FileReference GetFileReference(ExpiringFileStream filestream, Int64 fileid, Int64 offset)
		{
			throw new NotImplementedException();
		}

		public virtual void ShiftCRC(long nodeid, long shiftpos, long shiftlen)
		{
			throw new NotImplementedException();
		}

		public virtual UniqueDataChunk FindFirstDeadChunck(byte nodeid)
		{
			throw new NotImplementedException();
		}

		public void DeleteEntry(FileSystemEntry entry)
		{
			// Only entries with data get a trash record, so zero-size entries leave nothing
			// behind; the pre-increment makes the first trash id 1 when TrashCounter starts at 0.
			if (entry.Size > 0)
			{
				long trashid = ++TrashCounter;
				TrashCanIndex.Put(trashid, new DeletedEntry() { Id = trashid, FileId = entry.Id, Size = entry.Size, Name = entry.FullName });

				// Commit(false) may return without writing, so the record can stay unsaved until a
				// later or forced commit.
				Commit(false);
			}
		}

		public virtual IPersistent GetRoot()
		{
			return this.Database.Root;
		}

		public Int64 TrashCounter { get; set; }
		public void Trash(DeletedEntry entry)
		{
			// Removing by Id drops the record, because both DeleteEntry and DeleteCRCEntry key
			// each record by its own Id.
			TrashCanIndex.RemoveKey(entry.Id);

			Commit(false);
		}

		public virtual void DeleteCRCEntry(UniqueDataChunk chunk)
		{
			throw new NotImplementedException();
		}

		public void DeleteCRCEntry(UInt64 crcid)
		{
			long trashid = ++TrashCounter;
			// Size -1 marks a CRC record, apart from deleted files, which get Size above 0; no
			// commit is made here.
			TrashCanIndex.Put(trashid, new DeletedEntry() { Id = trashid, CrcId = crcid, Size = -1 });
		}

		public DeletedEntry GetFirstTrashEntry()
		{
			// Returns null when the trash index is empty.
			return TrashCanIndex.FirstOrDefault();
		}

		public virtual void DeleteReference(FileReference fref)
		{
			throw new NotImplementedException();
		}

		public virtual void AddCached(CacheData data)
		{
			throw new NotImplementedException();
		}

		public virtual CacheData GetCached(Int64 fileid, Int64 offset)
		{
			throw new NotImplementedException();
		}

		public virtual void DropCache(Int64 fileid, Int64 offset)
		{
			throw new NotImplementedException();
		}

		public virtual void DropFileCache(Int64 fileid)
		{
			throw new NotImplementedException();
		}

		public virtual void DropEmptyCache()
		{
			throw new NotImplementedException();
		}

		public virtual void CloseAll()
		{
			throw new NotImplementedException();
		}

		public virtual void FlushExpiredRefs()
		{
		}
	}
}
