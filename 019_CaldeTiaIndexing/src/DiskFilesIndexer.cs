/*
 * Walks each disk image in a source folder and hands every file found to an index service,
 * skipping paths that match wildcard exclusion patterns. Callers run Initialize, then Index, then
 * Commit. Initialize creates the index service and compiles the patterns. Index gets a reader for
 * each image from DiskReadersFactory and attaches OnNewEntryFound before diving. Each reported
 * file becomes a VFileSystemEntry labelled with its disk and its partition or volume, is counted
 * and is added to the index, and likely database files are also collected in EDBFiles. Progress is
 * raised through IndexingProgressing, and Commit flushes the index.
 */
using System;
using System.Collections.Generic;
using CaldeTia.IO;
using CaldeTia.Indexing.Readers;
using DiscUtils;
using CaldeTia.DataModel;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Documents;
using System.Text.RegularExpressions;


namespace CaldeTia.Indexing
{
	public class DiskFilesIndexer {

		private string _sourceFolder = string.Empty;
		private string _machineName = string.Empty;
		public event System.EventHandler IndexingProgressing;
		private LuceneDiskIndexService _IndexingService;
		private List<Regex> _Filter;
		/// <summary>
		/// Time of the last progress event; reset at the start of Index and after each raised
		/// event.
		/// </summary>
		private DateTime _lastProgressPing = DateTime.Now;
		private bool _isOnPartition = false;

		/// <summary>
		/// Number of files handed to the index; each Index call resets it to zero.
		/// </summary>
		public int FinalCount;
		/// <summary>
		/// Files excluded by a filter; Index does not reset it, so it accumulates across runs.
		/// </summary>
		public int SkippedCount;

		/// <summary>
		/// Files whose names pass MayBeEDB and whose folder has no "windows\" segment; nothing here
		/// clears it, so repeated Index calls append.
		/// </summary>
		public List<VFileSystemEntry> EDBFiles = new List<VFileSystemEntry>();
		/// <summary>
		/// Path of the image being walked; it is set before each Dive so every entry built during
		/// that walk records its source file.
		/// </summary>
		public string CurrentDiskFile = string.Empty;

		public DiskFilesIndexer() { }


		/// <summary>
		/// Must run before Index, because OnNewEntryFound uses the filter list and index service
		/// created here. Each wildcard pattern is escaped, then \* becomes .* and \? becomes ., and
		/// the result is anchored at both ends: "*.tmp" yields ^.*\.tmp$. The regexes are
		/// case-sensitive and exclude matching paths rather than selecting them.
		/// </summary>
		public DiskFilesIndexer Initialize(string machinename, string sourcefolder, string indexpath, List<string> filters)
		 {
			_IndexingService = new LuceneDiskIndexService();
			_IndexingService.InitializeIndex(indexpath);
			this._sourceFolder = sourcefolder ;
			this._machineName = machinename;

			_Filter = new List<Regex>();

			foreach (string simplefilter in filters)
			{
				string regexfilter ="^" +  Regex.Escape(simplefilter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
				_Filter.Add(new Regex(regexfilter));
			}

			return this;
		}

		public DiskFilesIndexer Index() {

			int diskcounter = 1;
			 this.FinalCount  = 0;
			_lastProgressPing = DateTime.Now;


			// DiscUtils bug correct.
			GlobalFSErrors.Instance.Errors.Clear();

			// Directory.GetFiles without options lists only the folder's top level; subfolders are
			// not searched.
			foreach (string vmdkfile in System.IO.Directory.GetFiles(this._sourceFolder))
			{
				 IDiskReader dreader = DiskReadersFactory.GetReader(vmdkfile);

				 if (dreader == null)
				 {
					 // Skipping not supported file...
					 continue;
				 }

				 this.CurrentDiskFile = vmdkfile;
				 // The handler is attached before Dive, because Dive reports entries through this
				 // event while walking the image.
				 dreader.NewEntryFound += new VirtualDiskDiverHandler(OnNewEntryFound);
				// Disk numbering starts at 1, one number for each disk that has a reader. GetReader
				// has already initialised the reader.
				dreader.Dive(diskcounter).Close();
				diskcounter++;
			}

			return this;
		}


		/// <summary>
		/// Flushes the added entries; does nothing if Initialize was never called.
		/// </summary>
		public DiskFilesIndexer Commit()
		{
			if (_IndexingService != null)
			{
				_IndexingService.CommitIndex();

			}
			return this;
            
		}

		/// <summary>
		/// RecurseDirectory raises this with a null file for each directory it enters, so
		/// directories are ignored and only files are indexed.
		/// </summary>
		private void OnNewEntryFound(IDiskReader sender, DiscDirectoryInfo parent, DiscFileInfo file ) 
		{
			if (file == null) { return; }


			// Filters are matched against the file's full path inside the image, not just its
			// name.
			string currentfolder = (file as DiscFileSystemInfo).FullName;

			if (this._Filter.Count > 0)
			{
				for (int index = 0; index < this._Filter.Count; index++)
				{ 
					if (this._Filter[index].IsMatch(currentfolder))
					{
						// A file that matches any pattern is counted as skipped, and it is neither
						// indexed nor checked as an EDB candidate.
						this.SkippedCount++;
						return; 
					}
				}
			}

			FinalCount++;

			// CurrentSource is "PARTITION" after DivePartition and "VOLUME" after DiveVolume,
			// which chooses the wording of the label.
			VFileSystemEntry entry = this.ToVFileSystemEntry(sender,file, parent, (sender.CurrentSource =="PARTITION"));

			// Example: "Mailbox.edb" in folder "Data" is collected, while the same name in
			// "Windows\System32" is not.
			if (this.MayBeEDB(entry.Name) && entry.Folder.IndexOf(@"windows\", StringComparison.OrdinalIgnoreCase) == -1 )
			{
				this.EDBFiles.Add(entry);
			}

			this._IndexingService.Add((entry));

			// Notify
			if ((FinalCount + SkippedCount) % 25000 ==0 
				|| DateTime.Now.Subtract(this._lastProgressPing).TotalMinutes > 30)
			{ 
				// Fires when the combined count of indexed and skipped files reaches a multiple of
				// 25,000, or when more than 30 minutes have passed since the last event. The check
				// runs only after a file is indexed, and the timer is reset only when a handler is
				// attached.
				if (this.IndexingProgressing != null)
				{
					 IndexingProgressing(this, null);
					this._lastProgressPing = DateTime.Now;
				} 
			}

		}

		/// <summary>
		/// "Mailbox.edb" gives true; "tmp.edb" and "Public1.EDB" give false. The extension test
		/// lowercases the name, and the other two tests ignore case.
		/// </summary>
		private bool MayBeEDB(string filename)
		{
			if (!filename.ToLower().EndsWith(".edb"))
				return false;

			if (filename.IndexOf("tmp.", StringComparison.OrdinalIgnoreCase) != -1)
				return false;

			if (filename.IndexOf("public", StringComparison.OrdinalIgnoreCase) != -1)
				return false;

			return true;
		}

		/// <summary>
		/// parent is dereferenced, so it must be non-null; RecurseDirectory always passes the
		/// directory being listed.
		/// </summary>
		private VFileSystemEntry ToVFileSystemEntry(IDiskReader reader, DiscFileInfo file,DiscDirectoryInfo parent, bool ispartition)
		{
			VFileSystemEntry entry = new VFileSystemEntry();

			entry.Folder = file.DirectoryName;
			entry.VDiskFile = this.CurrentDiskFile;

			// A folder of one character is stored as empty.
			if (entry.Folder.Length == 1)
				entry.Folder = string.Empty;

			entry.Parent = parent.FullName;

			// Name only
			entry.Name = file.Name;

			// Any exception while reading the size or times falls back to size 0 and the current
			// time, so one unreadable file does not stop the walk.
			try{
				entry.Size = file.Length;
				entry.CreationDate = file.CreationTime;
				entry.ModifyDate = file.LastWriteTime;
			}catch{
				entry.Size = 0;
				entry.CreationDate = DateTime.Now;
				entry.ModifyDate = DateTime.Now;
			}
		
			// Example: disk index 2 and partition index 1 give "Disk 2 - Partition 1", or "Disk 2
			// - Volume 1" for a volume.
			entry.ParentDiskLabel = "Disk " + reader.CurrentDiskIndex + (ispartition ? " - Partition " + reader.CurrentPartitionIndex : " - Volume " + reader.CurrentPartitionIndex);
			entry.EntryType = VFSEType.File;
			entry.Machine = this._machineName;
       

			return entry;

		}
	}
}
