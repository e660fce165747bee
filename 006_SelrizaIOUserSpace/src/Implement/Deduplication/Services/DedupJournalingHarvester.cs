/*
 * Moves journaled block writes into deduplicated storage. A background loop, Harvest, picks
 * journal files named "<fileid>_<splitid>.journal", reads each one's one-byte-per-block presence
 * map and the block data behind it, and hands batches of blocks to SaveDataToNodes. That method
 * LZ4-wraps each block and keys it by a crc64 of the wrapped bytes. It then reuses an existing
 * unique chunk or appends a new one to a data node, repoints the file reference and adjusts hit
 * counts. Entries announced through AnnounceClose are harvested before the oldest-first folder
 * scan, and InlineHarvest pushes a plain source file through the same batch path. Both harvest
 * paths claim the global filesystem state while working and hand it back as AvailableForServicing;
 * the idle wait between passes follows the processing mode and recent disk access, and
 * SignalShutDown ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LZ4;
using Selriza.IO.UserSpace.Database;
using Selriza.IO.UserSpace.Helpers;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using Selriza.Windows.API;

namespace Selriza.IO.UserSpace.Implement.Deduplication.Services
{
	public class DedupJournalingHarvester
	{
		/// <summary>
		/// Delegates to DeduplicatedFileSystem.crc64; len is the number of bytes of data to hash,
		/// and SaveDataToNodes passes the full length of the LZ4-wrapped block.
		/// </summary>
		public static ulong crc64(byte[] data, ulong len)
		{
			return DeduplicatedFileSystem.crc64(data, len);
		}

		private UserSpaceEngineSettings _Settings;
		private IFileSystemDatabase _Db;

		/// <summary>
		/// Guards _closedEntries, which AnnounceClose fills while Harvest dequeues from it.
		/// </summary>
		private readonly object _syncObj = new object();
		private bool _Enabled = true;

		/// <summary>
		/// Files harvested, milliseconds spent and journal bytes read since the last report;
		/// FlushAndClean publishes these and then zeroes them.
		/// </summary>
		private long _Counter = 0;
		private double _fullTime = 0;
		private long _fullSize = 0;

		/// <summary>
		/// Idle wait in seconds that passes fall back to; ConfigureProcessing replaces it per mode,
		/// so 600 holds only until then.
		/// </summary>
		private int DEFAULT_HARVEST_IDLE = 600;
		/// <summary>
		/// Seconds the next loop pass waits on _waitHandle; zero means no wait.
		/// </summary>
		private int _Idling = 0;


		/// <summary>
		/// Minutes since _Settings.LastAccess below which the disk counts as in use and harvesting
		/// backs off.
		/// </summary>
		private double MAX_ACCESS_WAIT = 10;

		/// <summary>
		/// Index into the healthy node array of the node that receives new chunks; advanced once
		/// per harvested journal file, wrapping to zero.
		/// </summary>
		private int _currentNodeIndex = 0;
		private FileSystemEntry _currentEntry = null;
		private ProcessingModeTypes _currentMode = ProcessingModeTypes.Normal;

		/// <summary>
		/// Time of the last FlushAndClean run; it does its work only once this is at least 15
		/// minutes old.
		/// </summary>
		private DateTime _lastPublish = DateTime.Now;

		/// <summary>
		/// Created signaled, so the first wait returns at once; each pass resets it, so later waits
		/// run their full time unless SignalShutDown sets it.
		/// </summary>
		private ManualResetEvent _waitHandle;

		public bool IsHarvesting
		{
			get;
			set;
		}

		/// <summary>
		/// True only when enabled and the journaling folder holds at least one file of any
		/// extension, not just .journal files.
		/// </summary>
		public bool CanHarvest
		{
			get
			{
				if (!_Enabled)
					return false;

				return (!Directory.GetFiles(_Settings.JournalingFolder, "*.*").Length.Equals(0));
			}
		}

		public bool Enabled
		{
			get
			{
				return _Enabled;
			}
			set
			{
				_Enabled = value;
			}
		}

		/// <summary>
		/// IsHarvesting starts true before Harvest runs, and the mode comes from the settings;
		/// ConfigureProcessing applies it when Harvest starts.
		/// </summary>
		public DedupJournalingHarvester(UserSpaceEngineSettings settings, IFileSystemDatabase db)
		{
			_Settings = settings;
			_Db = db;

			IsHarvesting = true;

			_waitHandle = new ManualResetEvent(true);
			_currentMode = _Settings.Mode;
			_Processor = new LazyPartsProcessor(_Db, settings);
		}


		public void SignalShutDown()
		{
			// Chunk CRCs that SaveDataToNodes deferred to the lazy processor are handled before
			// the loop is told to stop.
			_Processor.ProcessLazy();
			// Cleared before the handle is set: a harvester woken in between would otherwise
			// reset the handle and sleep its whole idle time.
			_Enabled = false;
			_waitHandle.Set();
		}



		/// <summary>
		/// Stores a whole source file straight into destination's references. There is no presence
		/// map here, so every block is taken, and callback receives the byte offset reached at most
		/// once a minute. Returns at once if source does not exist; otherwise blocks until the
		/// filesystem is available for servicing.
		/// </summary>
		public void InlineHarvest(String source, FileSystemEntry destination, InlineHarvestingProgress callback)
		{
			if (!File.Exists(source)) return;
			MessageManager.Instance.Send(MessageType.Information, "InlineHarvest", "Waiting for servicing mode.");

			// Switching to InlineHarvesting makes the background loop wait in turn, and the
			// finally restores the servicing state even when reading or saving throws.
			GlobalFSState.Instance.WaitFor(GlobalFSStateType.AvailableForServicing);

			MessageManager.Instance.Send(MessageType.Information, "InlineHarvest", "Starting inline harvesting of " + source + ".");
			GlobalFSState.Instance.SetState(GlobalFSStateType.InlineHarvesting);

			try
			{

			UniqueDataChunk[] laterWrites = new UniqueDataChunk[_Settings.MultiCoreSplit];
			JournalBlockData[] datas = new JournalBlockData[_Settings.MultiCoreSplit];

			ExpiringFileStream _refstream = _Db.GetReferenceStream((Int32)destination.Id);
			// Only nodes healthy right now get new chunks, but which one is chosen still comes
			// from _currentNodeIndex, shared with the background loop.
			ActiveNode[] nodes = _Settings.ActiveDataNodes.Where(x => x.Value.Status == DataNodeStatus.Healthy).Select(x => x.Value).ToArray();

			for (int i = 0; i < datas.Length; i++)
				datas[i] = new JournalBlockData();

			_currentEntry = destination;

			using (FileStream fs = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				DateTime lastPublish = DateTime.Now;
				Int64 readOffset = 0;

				// One read covers MultiCoreSplit blocks, the same length as datas, so a batch
				// never overruns it.
				Byte[] wholebuffer = new byte[_Settings.BlockSize * _Settings.MultiCoreSplit];

				Int64 rd = fs.Read(wholebuffer, 0, wholebuffer.Length);

				while (rd != 0)
				{
					// The byte count of the read is adjusted by Maths.GreaterRemainder before the
					// loop below walks it block by block.
					rd = Maths.GreaterRemainder(rd, _Settings.BlockSize, _Settings.BlockPowerFactor);

					Int32 j = 0;
					Int32 b = 0;
					// Each block gets its buffer position b in INTBlockSize steps and its absolute
					// offset in BlockSize steps, continuing across reads: with 4096-byte blocks
					// and 8-block reads, the third block of the second read sits at (8 + 2) × 4096
					// = 40960.
					for (Int64 i = 0; i < rd; i += _Settings.BlockSize)
					{
						datas[j] = ParseJournalBlock(datas[j], wholebuffer, b, (Int32)destination.Id, readOffset);
						b += _Settings.INTBlockSize;
						readOffset += _Settings.BlockSize;
						j++;
					}

					// Only the j blocks filled this round are saved.
					SaveDataToNodes(datas, laterWrites, nodes, wholebuffer, j, _refstream);
					rd = fs.Read(wholebuffer, 0, wholebuffer.Length);

					if (DateTime.Now.Subtract(lastPublish).TotalSeconds > 60)
					{
						lastPublish = DateTime.Now;

						if (callback != null)
						{
							callback(readOffset);
						}
					}
				}
			}

			}
			finally
			{
				GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);
			}
			MessageManager.Instance.Send(MessageType.Information, "InlineHarvest", "Starting inline harvesting of " + source + ".");
		}

		private LazyPartsProcessor _Processor;

		/// <summary>
		/// Runs the harvest loop on the calling thread until Enabled turns false, then clears
		/// IsHarvesting. If harvesting is off in the settings, it reports this, disables itself and
		/// returns at once.
		/// </summary>
		public void Harvest()
		{
			if (!_Settings.Harvest)
			{
				MessageManager.Instance.Send(MessageType.Warning, this, "Data harvesting has been disabled.");
				IsHarvesting = false;
				_Enabled = false;
				return;
			}

			try
			{
				// Batch size is 2048 blocks per whole gigabyte of RAM, capped so one batch is no
				// larger than one journal file. For example, 16 GB gives 32768; with 4096-byte
				// blocks and a 64 MiB journal size, 32768 × 4096 = 128 MiB is too large, so it
				// drops to 16384.
				Int32 gbmem = (Int32)(ComputerInformations.GetTotalPhysicalMemory() / (1024f * 1024 * 1024));
				_Settings.MultiCoreSplit = 2048 * gbmem;

				if ((_Settings.MultiCoreSplit * _Settings.INTBlockSize) > _Settings.MaxJournalingFileSize)
				{
					_Settings.MultiCoreSplit = (Int32)(_Settings.MaxJournalingFileSize / _Settings.BlockSize);
				}

				MessageManager.Instance.Send(this, "MCore upgraded to " + _Settings.MultiCoreSplit.ToString("#,##0") + ".");
			}
			catch
			{
				// If the memory query throws, the configured MultiCoreSplit stays in force.
				MessageManager.Instance.Send(MessageType.Error, this, "Cannot calculate physical memory. MCore fixed to " + _Settings.MultiCoreSplit.ToString("#,##0") + ".");
			}


			Int32 j = 0;
			// Work arrays are sized once from the final MultiCoreSplit and reused by every batch
			// of every file.
			UniqueDataChunk[] laterWrites = new UniqueDataChunk[_Settings.MultiCoreSplit];

			JournalBlockData[] datas = new JournalBlockData[_Settings.MultiCoreSplit];
			for (int i = 0; i < datas.Length; i++)
				datas[i] = new JournalBlockData();

			// Null until the first file, and set back to null whenever the loop had to wait for
			// servicing, so the healthy node list is rebuilt then.
			ActiveNode[] nodes = null;

			// Pending journal files of the current pick; one is taken per pass, and new ones are
			// looked up only when the list is empty.
			List<String> filesToProcess = new List<string>();

			_lastPublish = DateTime.Now;

			ConfigureProcessing();

			// With a debugger attached, the first pass skips the idle wait.
			if (Debugger.IsAttached)
				_Idling = 0;

			while (_Enabled)
			{
				if (_Idling > 0)
				{
					// Returns early only when the handle is signaled: on the first pass or after
					// SignalShutDown.
					_waitHandle.WaitOne(TimeSpan.FromSeconds(_Idling));
				}
				if (!_Enabled)
					break;

				// Dormient in the settings suspends harvesting entirely; Lazy suspends it while
				// the disk was used within the last MAX_ACCESS_WAIT minutes. Both simply wait
				// again with the default idle.
				if (_Settings.Mode == ProcessingModeTypes.Dormient)
				{
					_Idling = DEFAULT_HARVEST_IDLE;
					_waitHandle.Reset();
					continue;
				}
				else
				{
					if (_Settings.Mode == ProcessingModeTypes.Lazy)
					{
						DateTime now2 = DateTime.Now;
						TimeSpan notUsedSince = now2.Subtract(_Settings.LastAccess);
						if (notUsedSince.TotalMinutes < MAX_ACCESS_WAIT)
						{
							_Idling = DEFAULT_HARVEST_IDLE;
							_waitHandle.Reset();
							continue;
						}
					}
				}

				// Closed entries take priority: entries are dequeued until one still has
				// "<id>_*.journal" files, and entries without any are dropped.
				if (_closedEntries.Count > 0)
				{
					if (filesToProcess.Count == 0)
					{
						lock (_syncObj) _currentEntry = _closedEntries.Dequeue();

						filesToProcess = Directory.GetFiles(_Settings.JournalingFolder, _currentEntry.Id.ToString() + "_*.journal").ToList();

						while ((filesToProcess.Count == 0) && (_closedEntries.Count > 0))
						{
							lock (_syncObj) _currentEntry = _closedEntries.Dequeue();
							filesToProcess = Directory.GetFiles(_Settings.JournalingFolder, _currentEntry.Id.ToString() + "_*.journal").ToList();
						}
					}
					

					// While the disk stays quiet, this path shortens a long idle by 10 seconds per
					// pass, never below 180 through this step.
					if (_Idling > 180)
					{
						DateTime now = DateTime.Now;
						TimeSpan notUsedSince = now.Subtract(_Settings.LastAccess);
						if (notUsedSince.TotalMinutes > MAX_ACCESS_WAIT)
						{
							_Idling -= 10;
						}
					}
				}
				else
				{
					// Without closed entries, a recently used disk delays the folder scan by the
					// default idle.
					DateTime now = DateTime.Now;
					TimeSpan notUsedSince = now.Subtract(_Settings.LastAccess);
					if (notUsedSince.TotalMinutes < MAX_ACCESS_WAIT)
					{
						_Idling = DEFAULT_HARVEST_IDLE;
						_waitHandle.Reset();
						continue;
					}
					if (filesToProcess.Count == 0)
					{
						// Journal files come oldest creation time first, and the database is
						// migrated if needed before any of them is harvested.
						filesToProcess = GetNextProcessableFiles();

                        if (filesToProcess.Count > 0)
                        {
                            ((DiskBasedFilesystemDB)_Db).MigrateIfRequired();
                        }
					}
				}

				DateTime startTime = DateTime.Now;

				if (filesToProcess.Count == 0)
				{
					_Idling = DEFAULT_HARVEST_IDLE;

					// Backdating _lastPublish lets FlushAndClean report and commit unreported
					// results right away instead of waiting out its 15 minutes.
					if (_fullSize != 0)
					{
						_lastPublish = DateTime.Now.AddHours(-1);
					}

					FlushAndClean(0);
					_waitHandle.Reset();
					continue;
				}


				string filename = filesToProcess.First();
				filesToProcess.RemoveAt(0);

				// A file that vanished since the listing is skipped.
				if (!File.Exists(filename))
				{
					_waitHandle.Reset();
					continue;
				}

				Boolean loggedWaiting = false;

				// When servicing is busy, nodes is cleared so the healthy node list is rebuilt
				// after the wait.
				if (GlobalFSState.Instance.GetState() != GlobalFSStateType.AvailableForServicing)
				{
					nodes = null;
					MessageManager.Instance.Send(this, "Current state is " + GlobalFSState.Instance.GetState() + ". Will idle until available for servicing.");
					loggedWaiting = true;
				}

				GlobalFSState.Instance.WaitFor(GlobalFSStateType.AvailableForServicing);

				if (loggedWaiting)
				{
					MessageManager.Instance.Send(this, "Now available for servicing. Starting harvest loop.");
				}
				// From here on, every exit from the pass must set the state back to
				// AvailableForServicing, as the failure branches below do.
				GlobalFSState.Instance.SetState(GlobalFSStateType.Harvesting);

				if (nodes == null)
				{
					nodes = _Settings.ActiveDataNodes.Where(x => x.Value.Status == DataNodeStatus.Healthy).Select(x => x.Value).ToArray();
					_currentNodeIndex = 0;
					MessageManager.Instance.Send(this, nodes.Length.ToString() + " data nodes initialized for deduplication writes.");
				}

				FileStream fstr = null;

				try
				{
					// FileShare.ReadWrite lets writers keep writing to the journal while it is
					// read.
					fstr = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				}
				catch (Exception fex)
				{
					MessageManager.Instance.Send(MessageType.Warning, this, "journaling stream reader failed. " + fex.Message);

					GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);
					_Idling = DEFAULT_HARVEST_IDLE;
					_waitHandle.Reset();
					continue;
				}

				Int64 harvestBufferSize = _Settings.BlockSize * _Settings.MultiCoreSplit;

				// Each split covers MaxJournalingFileSize bytes of the file, so "42_3.journal"
				// starts at offset 3 × MaxJournalingFileSize.
				int fileid = Int32.Parse(Path.GetFileNameWithoutExtension(filename).Substring(0, Path.GetFileNameWithoutExtension(filename).IndexOf("_")));
				Int64 splitid = Int64.Parse(Path.GetFileNameWithoutExtension(filename).Substring(Path.GetFileNameWithoutExtension(filename).IndexOf("_") + 1));
				Int64 readOffset = splitid * _Settings.MaxJournalingFileSize;

				DateTime fileDate = DateTime.Now;

				Int64 curencysize = 0;

				try
				{
					_currentEntry = _Db.Disk.GetEntry(fileid);
				}
				catch (Exception fex)
				{
					MessageManager.Instance.Send(MessageType.Warning, this, "Failed to get handle for entry #" + fileid + ". Resetting idle counter. " + fex.Message);

					GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);
					_Idling = DEFAULT_HARVEST_IDLE;
					_waitHandle.Reset();
					continue;
				}

				try
				{
					// Pending writes for this journal are flushed before it is read.
					VirtualizedFileAccess.Flush(_Db, fileid, splitid);
				}
				catch (Exception fex)
				{
					MessageManager.Instance.Send(MessageType.Warning, this, "journaling reader flushing failed. Resetting idle counter. " + fex.Message);

					GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);
					_Idling = DEFAULT_HARVEST_IDLE;
					_waitHandle.Reset();
					continue;
				}


				// The write time after the flush is compared below, so the journal is deleted only
				// if unchanged; one written to during harvesting is kept and read again later.
				FileInfo fi = new FileInfo(filename);
				fileDate = fi.LastWriteTime;


				// A missing entry skips parsing, but the journal still goes on to the delete step.
				if (_currentEntry == null)
				{
					MessageManager.Instance.Send(this, fileid.ToString() + " not found. skipping parsing.");

					if (fstr != null)
					{
						fstr.Close();
						fstr = null;
					}
				}
				else
				{
					ExpiringFileStream _refstream = _Db.GetReferenceStream(fileid);

					using (fstr)
					{

						curencysize = fstr.Length;

						// The journal begins with a presence map of one byte per block slot,
						// MaxJournalingFileSize / BlockSize bytes long (16384 bytes for 64 MiB in
						// 4096-byte blocks); block data follows in slot order.
						Byte[] wholebuffer = new byte[_Settings.MaxJournalingFileSize / _Settings.BlockSize];
						fstr.Read(wholebuffer, 0, wholebuffer.Length);

						int wholeread = 0;
						// -1 forces a data read on the first slot. gigs is refilled whenever the
						// position passes its end, after the blocks collected from it are saved,
						// since datas only hold positions into gigs.
						int posInBuffer = -1;

						Byte[] gigs = new byte[_Settings.BlockSize * _Settings.MultiCoreSplit];
						j = 0;

						while (wholeread < wholebuffer.Length)
						{
							if ((posInBuffer < 0) || (posInBuffer >= gigs.Length))
							{
								if (j != 0)
								{
									SaveDataToNodes(datas, laterWrites, nodes, gigs, j, _refstream);
									j = 0;
								}
								posInBuffer = 0;

								fstr.Read(gigs, 0, gigs.Length);
							}

							// A zero map byte marks an unwritten slot. It is not parsed, but its
							// offset and buffer position still advance because the data area holds
							// every slot.
							if (wholebuffer[wholeread] != 0x00)
							{
								datas[j] = ParseJournalBlock(datas[j], gigs, posInBuffer, fileid, readOffset);
								j++;
							}
							readOffset += _Settings.BlockSize;
							wholeread++;
							posInBuffer += _Settings.INTBlockSize;


							// Saving a full datas array here keeps j inside its bounds.
							if (j >= _Settings.MultiCoreSplit)
							{
								SaveDataToNodes(datas, laterWrites, nodes, gigs, j, _refstream);
								j = 0;
							}
						}

						// Saves the rest of the last, partly filled buffer.
						if (j != 0)
						{
							SaveDataToNodes(datas, laterWrites, nodes, gigs, j, _refstream);
						}
						gigs = null;
						wholebuffer = null;

					}
				}

				try
				{

					if (new FileInfo(filename).LastWriteTime == fileDate)
					{
						File.Delete(filename);
					}
					// Statistics count the file even when it was kept for having changed; only an
					// exception skips them.
					_Counter++;
					_fullTime += DateTime.Now.Subtract(startTime).TotalMilliseconds;
					_fullSize += curencysize;

				}
				catch (Exception fex)
				{
					MessageManager.Instance.Send(MessageType.Warning, this, "journaling file delete failed. Using again file next round. " + fex.Message);
				}

				if (_currentEntry != null)
				{
					// The entry is fully stored once no journal file for its id remains.
					_currentEntry.IsFullyStored = (Directory.GetFiles(_Settings.JournalingFolder, _currentEntry.Id.ToString() + "_*.journal").Length == 0);

					if (_currentEntry.IsFullyStored)
					{
						MessageManager.Instance.Send(this, "File " + _currentEntry.FullName + " is now fully deduplicated.");
					}
				}

				// Reports only if 15 minutes have passed since the last report.
				FlushAndClean(filesToProcess != null ? filesToProcess.Count : 0);

				// The next file's new chunks go to the next healthy node, round-robin.
				_currentNodeIndex++;
				if (_currentNodeIndex >= nodes.Length)
				{
					_currentNodeIndex = 0;
				}

				GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);


				// After each file, the idle is tuned by mode and by whether the disk was quiet
				// past MAX_ACCESS_WAIT. Active drops to 0 when quiet, else trims 20 down to 60.
				// Normal trims 5 when quiet (360 reaches 0 after 72 files), else 20 down to 120.
				// Lazy jumps to 10 seconds when quiet and returns to the default when access
				// resumes at 0. Dormient always returns to the default.
				switch (_Settings.Mode)
				{
					case ProcessingModeTypes.Active:
						{
							DateTime now = DateTime.Now;
							TimeSpan notUsedSince = now.Subtract(_Settings.LastAccess);

							if (notUsedSince.TotalMinutes > MAX_ACCESS_WAIT)
							{
								if (_Idling > 0)
								{
									_Idling = 0;
								}
							}
							else
							{
								if (_Idling > 60)
								{
									_Idling -= 20;
								}
							}
						}
						break;
					case ProcessingModeTypes.Normal:
						{
							DateTime now = DateTime.Now;
							TimeSpan notUsedSince = now.Subtract(_Settings.LastAccess);

							if (notUsedSince.TotalMinutes > MAX_ACCESS_WAIT)
							{
								if (_Idling > 0)
								{
									_Idling -= 5;
								}
							}
							else
							{
								if (_Idling > 120)
								{
									_Idling -= 20;
								}
							}
						}
						break;
					case ProcessingModeTypes.Lazy:
						{
							if (_Idling != 0)
							{
								DateTime now = DateTime.Now;
								TimeSpan notUsedSince = now.Subtract(_Settings.LastAccess);

								if (notUsedSince.TotalMinutes > MAX_ACCESS_WAIT)
								{
									MessageManager.Instance.Send(this, "Increasing havester effort. Idle is now 10 seconds.");
									_Idling = 10;
								}
							}
							else
							{
								if (DateTime.Now.Subtract(_Settings.LastAccess).TotalMinutes < MAX_ACCESS_WAIT)
								{
									MessageManager.Instance.Send(this, "Disk access detected. Halting harvesting mode.");
									_Idling = DEFAULT_HARVEST_IDLE;
								}
							}
						}
						break;
					case ProcessingModeTypes.Dormient:
						{
							if (_Idling != DEFAULT_HARVEST_IDLE)
							{
								MessageManager.Instance.Send(this, "Resetting idle to default. Dormient enabled fully now.");
							}
							_Idling = DEFAULT_HARVEST_IDLE;
						}
						break;


				}

				// Re-arms the wait so the next pass idles its full time unless shut down.
				_waitHandle.Reset();
			}
			IsHarvesting = false;
		}
	   
		/// <summary>
		/// At most once every 15 minutes, flushes old streams, updates the storage size and drops
		/// expired references, ignoring any failure there. Then, if bytes were harvested, it
		/// commits the database, publishes the statistics and zeroes them; pendingcount appears
		/// only in the message.
		/// </summary>
		private void FlushAndClean(Int32 pendingcount)
		{
			DateTime now = DateTime.Now;
			TimeSpan span = now.Subtract(_lastPublish);

			if (span.TotalMinutes < 15) return;


			try
			{
				VirtualizedFileAccess.FlushOldStreams(_Db);
				FileSystemEngine.Instance.UpdateStorageSize(_Settings);
				((DiskBasedFilesystemDB)_Db).FlushExpiredRefs();
			}
			catch 
			{
				
			}

			_lastPublish = DateTime.Now;

			// With nothing harvested, there is nothing to commit or report, but the 15-minute
			// timer has still restarted.
			if (_fullSize == 0) return;

			_Db.Commit(false);


			MessageManager.Instance.Send(this, "Deduplicated storage updated. " + _Counter.ToString("#,##0") + " files. " + _fullSize.GetSize() + " deduped in " + TimeSpan.FromMilliseconds(_fullTime).ToElapsed() + ". (" + _fullSize.GetTransferSpeed(TimeSpan.FromMilliseconds(_fullTime)) + "). Service idle is " + _Idling.ToString() + " seconds. " + pendingcount.ToString("#,##0") + " files to go.");

			_Counter = 0;
			_fullTime = 0;
			_fullSize = 0;
		}


		/// <summary>
		/// Lists every .journal file in the folder, oldest creation time first, so splits are
		/// harvested in the order they were created.
		/// </summary>
		private List<String> GetNextProcessableFiles()
		{
			List<String>  ret = Directory.GetFiles(_Settings.JournalingFolder, "*.journal").Select(a => new FileInfo(a)).OrderBy(a => a.CreationTime).Select(a => a.FullName).ToList();

			return ret;
		}

		/// <summary>
		/// Records only where the block lies (file id, absolute offset, position in the read
		/// buffer) on the given instance; compression and hashing happen later in SaveDataToNodes.
		/// </summary>
		private JournalBlockData ParseJournalBlock(JournalBlockData current, Byte[] wholebuffer, int bufferpos, int fileid, Int64 offset)
		{
			current.fileid = fileid;
			current.fileoffset = offset;
			current.bufferpos = bufferpos;
			return current;
		}

		internal void SetMode(ProcessingModeTypes mode)
		{
			_currentMode = mode;
			// Configured takes the mode from the settings.
			if (_currentMode == ProcessingModeTypes.Configured) 
				_currentMode = _Settings.Mode;
			// The new idle and access wait take effect once the current wait ends, since the
			// handle is not signaled here.
			ConfigureProcessing();
		}

		/// <summary>
		/// Sets the per-mode default idle in seconds and access wait in minutes, and restarts the
		/// current idle at that default; any other mode leaves them unchanged.
		/// </summary>
		private void ConfigureProcessing()
		{
			switch (_currentMode)
			{
				case ProcessingModeTypes.Active:
					MessageManager.Instance.Send(this, "Processing set to : Active. Idle is 120 seconds max. System Access wait is 2 minutes.");
					DEFAULT_HARVEST_IDLE = 120;
					_Idling = 120;
					MAX_ACCESS_WAIT = 2;
					break;
				case ProcessingModeTypes.Normal:
					MessageManager.Instance.Send(this, "Processing set to : Normal. Idle is 360 seconds max. System Access wait is 5 minutes.");
					DEFAULT_HARVEST_IDLE = 360;
					_Idling = 360;
					MAX_ACCESS_WAIT = 5;
					break;
				case ProcessingModeTypes.Lazy:
					MessageManager.Instance.Send(this, "Processing set to : Lazy. Idle is 600 seconds max. System Access wait is 10 minutes.");
					DEFAULT_HARVEST_IDLE = 600;
					_Idling = 600;
					MAX_ACCESS_WAIT = 10;
					break;
				case ProcessingModeTypes.Dormient:
					MessageManager.Instance.Send(this, "Processing set to : Dormient. Idle is 1200 seconds max. System Access wait is 60 minutes.");
					DEFAULT_HARVEST_IDLE = 1200;
					_Idling = 1200;
					MAX_ACCESS_WAIT = 60;
					break;
			}
		}

		/// <summary>
		/// Stores the first max blocks of silo, whose bufferpos values point into filebuffer.
		/// Compression, hashing and chunk lookup run in parallel. Everything after runs
		/// sequentially in CRC order, so equal blocks in one batch end up on one chunk.
		/// </summary>
		private void SaveDataToNodes(JournalBlockData[] silo, UniqueDataChunk[] chunks, ActiveNode[] datanodes, Byte[] filebuffer, Int32 max, ExpiringFileStream filerefstream)
		{
			Parallel.For(0, max, (index) =>
			{
				// The dedup key is the crc64 of the LZ4-wrapped bytes, not of the raw block, so
				// equality rests on identical wrapped output.
				silo[index].compressed = LZ4Codec.Wrap(filebuffer, silo[index].bufferpos, _Settings.INTBlockSize);
				silo[index].CRC = crc64(silo[index].compressed, (UInt64)silo[index].compressed.Length);
				silo[index].Chunk = _Db.GetUniquechunk(silo[index].CRC);
			});

			// silo now refers to a sorted new array; the caller's array keeps its order.
			silo = silo.Where(a => a.compressed != null).OrderBy(a => a.CRC).ToArray();
			HashSet<UInt64> newChunks = new HashSet<UInt64>();

			for (Int32 k = 0; k < max; k++)
			{
				silo[k].Reference = _Db.GetFileReference(filerefstream, silo[k].fileid, silo[k].fileoffset);

				// Identical blocks sit next to each other after sorting, so they share one chunk.
				if ((k > 0) && (silo[k - 1].CRC == silo[k].CRC))
				{
					silo[k].Chunk = silo[k - 1].Chunk;
				}

				// A chunk with stored bytes is reused; otherwise the block is appended to the
				// current node and marked as new in this batch. With two equal unstored blocks,
				// the first creates the chunk with hit count 1, and the second shares it through
				// the sort and raises its hit count.
				if ((silo[k].Chunk != null) && (silo[k].Chunk.StoreLen != 0))
				{
					// A reference that already points at this content adds no hit.
					if ((silo[k].Reference == null) || (silo[k].Reference.CRC != silo[k].CRC))
					{
						silo[k].Chunk.IncreaseHitCount();
					}
				}
				else
				{
					silo[k].Chunk = AddToDataNode(silo[k].CRC, silo[k].compressed, datanodes[_currentNodeIndex]);
					newChunks.Add(silo[k].CRC);
				}
				//---------------------------------------------------
				// Reference the uniquechunk to the file
				//---------------------------------------------------
				if (silo[k].Reference != null)
				{
					// When the reference moves to other content, the old chunk loses a hit but is
					// never lowered below zero; an old CRC with no chunk gets an empty
					// placeholder, which is saved with it below.
					if (silo[k].Reference.CRC != silo[k].Chunk.CRC)
					{
						silo[k].PreviousChunk = _Db.GetUniquechunk(silo[k].Reference.CRC);
						if (silo[k].PreviousChunk != null)
						{
							if (silo[k].PreviousChunk.HitCount > 0)
							{
								silo[k].PreviousChunk.DecreaseHitCount();
							}
						}
						else
						{
							silo[k].PreviousChunk = new UniqueDataChunk() { CRC = silo[k].Reference.CRC, HitCount = 0, NodeId = 0, NodePos = 0, StoreLen = 0 };
						}
					}
				}
				else
				{
					silo[k].Reference = new FileReference() { FileId = silo[k].fileid, Offset = silo[k].fileoffset, CRC = silo[k].Chunk.CRC, NodeId = silo[k].Chunk.NodeId, NodePos = silo[k].Chunk.NodePos, StoreLen = silo[k].Chunk.StoreLen };
				}

				// Whether existing or new, the reference is pointed at the chunk's CRC and
				// location before saving.
				silo[k].Reference.CRC = silo[k].Chunk.CRC;
				silo[k].Reference.NodeId = silo[k].Chunk.NodeId;
				silo[k].Reference.NodePos = silo[k].Chunk.NodePos;
				silo[k].Reference.StoreLen = silo[k].Chunk.StoreLen;

				_Db.SaveFileReference(filerefstream, silo[k].Reference);
			}

			// Chunk writes are grouped into one batch. A chunk is written now if it is new in this
			// batch or its hit count is 1; for other reused chunks, only the CRC goes to the lazy
			// processor, which SignalShutDown drains. Replaced chunks are always written.
			_Db.StartChunkBatch();

			for (Int32 k = 0; k < max; k++)
			{
				if ((silo[k].Chunk != null) && ((silo[k].Chunk.HitCount == 1) || newChunks.Contains(silo[k].CRC)))
				{
					_Db.SaveUniquechunk(silo[k].Chunk);
				}
				else
				{
					_Processor.Add(silo[k].CRC);
				}

				if (silo[k].PreviousChunk != null)
				{
					_Db.SaveUniquechunk(silo[k].PreviousChunk);
				}

				// Clears the per-block data so buffers and chunks are not held until the slot is
				// next used.
				silo[k].Chunk = null;
				silo[k].compressed = null;
				silo[k].PreviousChunk = null;
				silo[k].Reference = null;
			}
			_Db.ExecuteChunkBatch();
		}


		/// <summary>
		/// Stores a single block: creates the chunk if none is given, saves it, then points the
		/// file reference at offset to it. A reference that had a different CRC lowers the old
		/// chunk's hit count; a missing reference or one with CRC 0 is replaced by a new one, so
		/// nothing is lowered.
		/// </summary>
		private void SaveDataToNode(ulong crc, long fileid, byte[] data, long offset, ActiveNode node, ExpiringFileStream filerefstream, UniqueDataChunk chunk)
		{
			if (chunk == null)
			{
				chunk = AddToDataNode(crc, data, node);
			}

			_Db.SaveUniquechunk(chunk);

			FileReference fileRef = _Db.GetFileReference(filerefstream, fileid, offset);

			if ((fileRef == null) || (fileRef.CRC == 0))
			{
				fileRef = new FileReference
				{
					FileId = fileid,
					Offset = offset,
					CRC = crc,
					NodeId = chunk.NodeId,
					NodePos = chunk.NodePos,
					StoreLen = chunk.StoreLen
				};
			}
			else
			{
				fileRef.NodeId = chunk.NodeId;
				fileRef.NodePos = chunk.NodePos;
				fileRef.StoreLen = chunk.StoreLen;
			}

			if (fileRef.CRC != crc)
			{
				 UniqueDataChunk previous = _Db.GetUniquechunk(fileRef.CRC);
				if (previous != null)
				{
					previous.HitCount--;
					_Db.SaveUniquechunk(previous);
				}
			}

			fileRef.CRC = crc;
			_Db.SaveFileReference(filerefstream, fileRef);
			data = null;
			fileRef = null;
		}


		/// <summary>
		/// NodePos is read before node.Add, so it marks where this data begins on the node. The hit
		/// count starts at 1 for the block that created the chunk, and saving the chunk is left to
		/// the caller.
		/// </summary>
		private UniqueDataChunk AddToDataNode(UInt64 uniquecrc, Byte[] data, ActiveNode node)
		{
			UniqueDataChunk chunk = new UniqueDataChunk()
			{
				CRC = uniquecrc,
				NodeId = node.Id,
				HitCount = 1,
				NodePos = node.WritePosition,
				StoreLen = (Int16)data.Length
			};

			node.Add(data);
			return chunk;
		}



		Queue<FileSystemEntry> _closedEntries = new Queue<FileSystemEntry>();

		/// <summary>
		/// Queues under _syncObj; Harvest takes queued entries ahead of the oldest-first folder
		/// scan.
		/// </summary>
		public void AnnounceClose(FileSystemEntry entry)
		{
			MessageManager.Instance.Send(this, entry.FullName + " closed and queued for deduplication.");
			lock (_syncObj) _closedEntries.Enqueue(entry);
		}
	}
}
