using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Selriza.Logging.Messaging;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace.Implement.Deduplication.Services
{
	/// <summary>
	/// Maintains storage related tasks
	/// </summary>
	public class DedupStorageMaintainer
	{
		/// <summary>
		/// Set for the duration of one hourly pass so other components can see maintenance is in
		/// progress.
		/// </summary>
		public bool MaintenanceRunning;
		public bool Enabled = true;
		private readonly object _syncObj = new object();
		private UserSpaceEngineSettings _Settings;
		private IFileSystemDatabase _Db;
		/// <summary>
		/// Chunk CRCs whose hit count must grow by one; duplicates are intentional, one entry per
		/// new reference.
		/// </summary>
		private List<ulong> _increasedCrc = new List<ulong>();
		private long _droppedRefs = 0;
		private long _regainedSize;
		private DateTime _lastProc = DateTime.Now;
		private short[] _NodesIndexes;
		private int _nodeCycleIndex;
		private bool _partsProcessing;

		/// <summary>
		/// Mainatnence works on this volume.
		/// </summary>
		/// <param name="settings">Victim volume's settings</param>
		/// <param name="db">Db layer instance related to the victim volume</param>
		public DedupStorageMaintainer(UserSpaceEngineSettings settings, IFileSystemDatabase db)
		{
			_Settings = settings;
			_Db = db;			
		}

		/// <summary>
		/// Main thread loop.
		/// </summary>
		public void Run()
		{						
			// Wakes every 5 seconds so shutdown via Enabled is noticed quickly, but work runs at
			// most once an hour.
			while (Enabled)
			{
				// you may change this sleep time to your needs
				Thread.Sleep(TimeSpan.FromSeconds(5));
			
				// Break if process is stopped
				if (!Enabled) return;
			
				// Examine disk activity in ever one hour
				if (DateTime.Now.Subtract(this._lastProc).TotalHours<1) continue;
                // Timestamp is taken before the work, so a long pass does not delay the next one
                // by its own duration.
                this._lastProc = DateTime.Now;
                
				// Start working
				MaintenanceRunning = true;
				
				// Update state
				UpdateState();
				
				// Check the idle state
				Idling();
				
				// Mark as completed
				MaintenanceRunning = false;							
			}				
		}
						
		/// <summary>
		/// The service has been stopped, so increase list is nolonger needed
		/// </summary>
		public void SignaShutDown()
		{ 
			// Stop own-thread
			Enabled = false;
		
			// Process the list
			ProcessIncreaseList();
		}

		/// <summary>
		/// Include crc into the increase list
		/// </summary>
		/// <param name="crc">CRC code to increase by one</param>
		public void AddIncreaseCRC(ulong crc)
		{									
			lock (this._syncObj)
			{
				this._increasedCrc.Add(crc);
			}
		}
		
		/// <summary>
		/// Process the increase list. By default, the partial file copy saves delta changes. Therefor
		/// only new parts need to be recalculated the reference count
		/// </summary>
		public void ProcessIncreaseList()
		{
			// Prevents re-entry; this flag is read and set outside the lock, so it only guards
			// sequential re-entry.
			if (_partsProcessing)
			{
				return;
			}
			if (_increasedCrc.Count == 0)
			{
				return;
			}
			_partsProcessing = true;
			
			// Get the list
			var tmp = new List<ulong>();
			
			// Copy the resource
			lock (this._syncObj)
			{
				// Sorting groups equal CRCs together, so each chunk is loaded and saved once
				// however many increments it gets; e.g. 5,3,5 becomes 3,5,5: two loads, two saves.
				tmp = (from p in this._increasedCrc orderby p select p ).ToList();
				// Cleared under the same lock as the copy so increments added concurrently are not
				// lost; they wait for the next pass.
				this._increasedCrc.Clear();
			}			

			MessageManager.Instance.Send(this, "Processing IncreaseList data is ready. " + tmp.Count.ToString("#,##0") + " ops." );
			
			var crc = (ulong) 0;
			UniqueDataChunk chunk = null;			
			var last = DateTime.Now;
			for (int i = 0; i < tmp.Count; i++)
			{
				// Fetch the chunk from the database
				if (crc != tmp[i]) {
					// Save remaining hit count on chunk
					if ((crc != 0) && (chunk != null)) {
						// Saves the previous chunk's accumulated count before switching to the
						// next CRC.
						_Db.SaveUniquechunk(chunk);						
					}
					
					// Fetch the chunk
					crc = tmp[i];
					// A CRC with no stored chunk gives null, and its increments are skipped below.
					chunk = _Db.GetUniquechunk(crc);	
				}
				
				// Increase the hit count on active chunk
				if (chunk != null) {
					chunk.IncreaseHitCount();
				}
				
				// Pulse every ten minutes
				if (DateTime.Now.Subtract(last).TotalMinutes > 10)
				{
					MessageManager.Instance.Send(this, "IncreaseList processing is running. " + i.ToString("#,##0") + " of " + tmp.Count.ToString("#,##0") + " parts processed so far.");
					last = DateTime.Now;
				}
				
			}
			// The last remainder to save
			if ((crc != 0) && (chunk != null)) {
				_Db.SaveUniquechunk(chunk);						
			}
			
			// Declare this work completed
			_partsProcessing = false;
			
			MessageManager.Instance.Send(this, "IncreaseList processing completed. " + tmp.Count.ToString("#,##0") + " parts processed.");
		}

		/// <summary>
		/// State related tasks
		/// </summary>
		void UpdateState()
		{	
			// Wait it to become available for servicing
			GlobalFSState.Instance.WaitFor(GlobalFSStateType.AvailableForServicing);

			// Release old streams						
			VirtualizedFileAccess.FlushOldStreams(_Db);

			// RE-calculate the size			
			try
			{
				FileSystemEngine.Instance.UpdateStorageSize(_Settings);			
			} catch
			{
				// Do not crash
			}
			// Remove old references
			_Db.FlushExpiredRefs();
						
		}
		
		/// <summary>
		/// Execute the node maintanence. Remove empty chunks spare the active node. 
		/// Empty chunks are cleared when file or folder is deleted. Node is cleared manually.
		/// </summary>
		/// <param name="activeNode">Active node to maintain</param>
		void ExecuteNodeMaintenance(ActiveNode activeNode)
		{
			const double maxMinutes = 20;
			var start = DateTime.Now;
			const int max = 100;
			var cnt = 0;
			while (cnt < max)
			{
				// Looks up before the idle check, so a busy system abandons this pass without
				// removing anything.
				var rm = _Db.FindFirstDeadChunck(activeNode.Id);
				if (!Idling())
				{
					return;
				}
				if (rm == null)
				{
					return;
				}
				// Each removal rewrites the node file, so the loop is capped at 100 chunks and 20
				// minutes per call.
				RemoveNodeData(rm);
				if (DateTime.Now.Subtract(start).TotalMinutes > maxMinutes)
				{
					break;
				}
				if (!Idling())
				{
					return;
				}
				cnt++;
			}
		}

		void ExecutechunkMaintenance(UniqueDataChunk chunk)
		{			
			if (chunk == null) {
				return;
			}

			// When the hit count is still positive, the batch started here is executed before
			// returning.
			_Db.StartChunkBatch();				
			if (chunk.HitCount > 0)
			{
				chunk.HitCount--;
				_Db.SaveUniquechunk(chunk);					
				_Db.ExecuteChunkBatch();
				return;
			}
			_Db.ExecuteChunkBatch();				
			RemoveNodeData(chunk);
		}
		
		/// <summary>
		/// Remove references to chunk, that has been lost
		/// </summary>
		/// <param name="entry"></param>
		void DereferenceDeleteFile(DeletedEntry entry)
		{
			_droppedRefs = 0;
			
			// Skip wrong type entries, that have lost reference.
			if ((entry.Id == -1) || (entry.FileId == -1))
			{
				return;
			}

			
			var pos = (long) 0;
			long cnt = 0;
			
			// Go through each referenced chunk, file contains
			while (pos < entry.Size)
			{
				// Get the file reference our of existing ones associated with this fileid
				var reference = _Db.GetFileReference(entry.FileId, pos);

				// Reference not found aand block skipped
				if (reference == null || (reference.CRC <= 0))
				{
					pos += _Settings.BlockSize;
				}
				else
				{
					var chunk = _Db.GetUniquechunk(reference.CRC);
					if (chunk != null)
					{
						// Start a new batch
						if (cnt == 0)
						{
								_Db.StartChunkBatch();
						}						
						
						_droppedRefs++;
						// No lower bound: the count can go negative if references outnumber
						// increments.
						chunk.HitCount--;
						cnt++;
						_Db.SaveUniquechunk(chunk);
						// Execute every 1000 chunk updates
						if (cnt == 1000)
						{
							
							_Db.ExecuteChunkBatch();
							_Db.StartChunkBatch();						
							cnt = 0;
						}						
					}
					
					pos += _Settings.BlockSize;
				}
			}
			if (cnt !=0)
			{
				_Db.ExecuteChunkBatch();
			}
			// Remove references to this file
			_Db.DeleteReference(new FileReference{ FileId = entry.FileId });
			
		}

		void ExecuteDeletedFileMaintenance(FileReference[] refs)
		{
			if (refs == null)
			{
				return;
			}
			if (refs.Length == 0)
			{
				return;
			}

			MaintenanceRunning = true;
			var crcRefs = new List<UniqueDataChunk>(refs.Length);
			foreach( var r in refs)
			{	
				if (r != null)
				{
					crcRefs.Add(_Db.GetUniquechunk(r.CRC));
				}
			}

			{

			var cnt = 0;
			// Stay calm, this is a batch operation
			_Db.StartChunkBatch();
			foreach (var chunk in crcRefs)
			{
				if (chunk == null) continue;
				if (cnt == 0)
				{
					_Db.StartChunkBatch();
				}
				chunk.HitCount--;
				cnt++;
				_Db.SaveUniquechunk(chunk);					
				if (cnt == 1000)
				{
					_Db.ExecuteChunkBatch();				
					_Db.StartChunkBatch();
					cnt = 0;
				}
			}
			if (cnt!=0)
			{
				_Db.ExecuteChunkBatch();
			}
			_Db.DeleteReference(refs.Where(x => x != null).FirstOrDefault());		
			_droppedRefs += refs.Count();
			MaintenanceRunning = false;
			}
		}
		
		void RemoveNodeData(UniqueDataChunk real)
		{
			// Counts bytes regained for reporting; StoreLen is the chunk's compressed length in
			// the node file.
			_regainedSize += real.StoreLen;
			FileStream s = null;
			var to = real.NodePos;
			
			var node = _Settings.ActiveDataNodes[(short) real.NodeId];
			// Streams are closed and the node marked Maintenance so no writer touches the file
			// while data is shifted.
			node.CloseStreams();
			node.Status = DataNodeStatus.Maintenance;
			_Settings.ActiveDataNodes[(short) real.NodeId] = node;
			s = new FileStream(node.StorageFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
			var oldLen = s.Length;
			var block = new byte[_Settings.BlockSize*64];
			var start = real.NodePos + real.StoreLen;
			var dest = (long) real.NodePos;
			// Compacts the file by copying everything after the chunk down by StoreLen; e.g. chunk
			// at 1000 with length 200: bytes from 1200 onward move to 1000.
			while (start != s.Length)
			{
				if ((start + block.Length) > s.Length)
				{					
					// The last block is shortened so no copy reads past end of file.
					block = new byte[s.Length - start];
				}
				s.Seek(start, SeekOrigin.Begin);
				s.Read(block, 0, block.Length);
				if (dest < 0)
				{
					// something has gone wrong
					break;
				}
				s.Seek(dest,SeekOrigin.Begin);
				s.Write(block, 0, block.Length);
				start += block.Length;
				dest += block.Length;
			}
			
			// truncate 
			s.SetLength(oldLen - real.StoreLen);
			
			// Close the stream
			s.Dispose();
			s = null;
			
			_Db.DeleteCRCEntry(real);
			// After the shift, every chunk stored after position to in this node must have its
			// recorded position reduced by StoreLen.
			_Db.ShiftCRC(real.NodeId, to, real.StoreLen);
			node.Status = DataNodeStatus.Healthy;
			node.Reopen();
			_Settings.ActiveDataNodes[(short) real.NodeId] = node;
		}
		
        bool Idling()
        {
            // If there is something in the queue, then do not start maintenance
            if (Directory.GetFiles(Path.Combine(_Settings.StorageFolder, "journal"), "*.*").Length > 0)
            {
                return false;
            }

            // Idle means an empty journal folder and no storage access for over 15 minutes.
            return DateTime.Now.Subtract(_Settings.LastAccess).TotalMinutes > 15;
        }
		
		/// <summary>
		/// Greater remainder of value o block size
		/// </summary>
		/// <param name="value">value to inspect</param>
		/// <returns></returns>
		long GreaterRemainder(long value)
		{
			var main = value / _Settings.BlockSize;
			var rem = value % _Settings.BlockSize;
			if (rem > 0)
			{
				rem = 1;
			}
			
			// Rounds up to a whole number of blocks; with BlockSize 65536, 70000 gives 131072 and
			// 65536 stays 65536.
			return (main + rem) * _Settings.BlockSize;
		}

		
		public void SignalShutDown()
		{
			Enabled = false;
		}

	}
}
