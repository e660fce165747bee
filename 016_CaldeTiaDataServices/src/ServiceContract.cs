using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Raw;
using Selriza.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.DataServices.Interfaces;
using CaldeTia.DataStore;
using CaldeTia.DataStore.Model;
using CaldeTia.Indexing;
using CaldeTia.IO;
using CaldeTia.Jobs;

namespace CaldeTia.DataServices
{
	/// <summary>
	/// The central server service contract.
	/// </summary>
	[ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.PerCall, UseSynchronizationContext = false)]
	public partial class ServiceContract : IServiceContract
	{
		/// <summary>
		/// These fields are static so they outlive the per-call service instances and are shared by
		/// concurrent calls.
		/// </summary>
		public static Dictionary<string, DiscDirectoryInfo> FSInMemoryCache;
		public static int FSInMemoryCacheDropCounter;

		/// <summary>
		/// Returns all Infrastructure Nodes Configured in the system
		/// </summary>
		/// <returns>List containing all nodes</returns>
		public List<InfrastructureNode> GetInfrastructureNodes()
		{
			return StoreManager.Instance.GetAll<InfrastructureNode>();
		}

		/// <summary>
		/// Returns specific node for ID
		/// </summary>
		/// <param name="id">ID of node to return</param>
		/// <returns>The desired InfrastructureNode</returns>
		public InfrastructureNode GetInfrastructureNode(int id)
		{
			return StoreManager.Instance.Get<InfrastructureNode>(id);
		}

		public CaldeTia.DataModel.ScheduledRefreshStatus GetInfrastructureNodeRefreshState(int id)
		{
			InfrastructureNode node = StoreManager.Instance.Get<InfrastructureNode>(id);
			// An unknown id reports Stopped instead of failing.
			if (node == null)
				return CaldeTia.DataModel.ScheduledRefreshStatus.Stopped;
			return node.RefreshStatus;
		}

		/// <summary>
		/// Saves the provided InfrastruftureNode object to the datastore. If the UniqueID of the node is less than 0 it's added, otherwise the existing object is updated.
		/// </summary>
		/// <param name="node">The InfrastructureNode object to save</param>
		/// <returns>The InfrastructureNode object that has been added or updated</returns>
		public InfrastructureNode SaveInfrastructureNode(InfrastructureNode node)
		{
			// The returned object is used so that an id assigned on add is the one carried into
			// the refresh job.
			node = StoreManager.Instance.Set<InfrastructureNode>(node);

			// Every save of a node in Scheduled state enqueues another refresh job, so repeated
			// saves queue repeated jobs.
			if( node.RefreshStatus == CaldeTia.DataModel.ScheduledRefreshStatus.Scheduled)
				AddRefreshJob(node);

			return node;
		}

		/// <summary>
		/// Deletes a previously configured Infrastructure node and all the virtual machines connected to it
		/// </summary>
		/// <param name="uniqueid">The unique id of the infrastructure node to drop</param>
		/// <returns>True if the delete is successfull</returns>
		public bool DeleteInfrastructureNode(int uniqueid)
		{
			// Child machines are dropped before their node so none is left joined to a removed
			// node id.
			StoreManager.Instance.DeleteJoined<VMachine>(uniqueid); //drop all children
			return StoreManager.Instance.Delete<InfrastructureNode>(uniqueid);
		}

		public void ScheduleInfrastructureNodeRefresh(int id)
		{
			InfrastructureNode node = StoreManager.Instance.Get<InfrastructureNode>(id);

			if (node != null)
			{
				node.RefreshStatus = ScheduledRefreshStatus.Scheduled;
				StoreManager.Instance.Set<InfrastructureNode>(node);
				AddRefreshJob(node);
				Log(new LogEntry
				{
					SeverityString = "Info",
					Source = "CaldeTia Server",
					Text = "Infrastructure refresh directive received and scheduled."
				});
			}
		}

		private void AddRefreshJob(InfrastructureNode node)
		{
			TaskOperation t = new TaskOperation();
			t.OperationType = PackageOperationType.HostInventoryRefresh;
			t.Name = node.Name + " inventory refresh";
			t.ParentID = node.UniqueID;
			t.Priority = OperationPriority.Low;
			// Refresh jobs are queued at low priority, and ParentID ties the task to the node.
			EnqueueTask(t);
		}


		/// <summary>
		/// Reads the vmx file of the virtual machine from the provided folder
		/// </summary>
		/// <param name="id">Unique id of the virtual machine</param>
		/// <param name="vmxfolder">Folder holding the vmx file</param>
		public void FixVMXForLocalRun(int id, string vmxfolder)
		{
			VMachine vm = StoreManager.Instance.Get<VMachine>(id); //retrieve from ds
			string[] vmx = File.ReadAllLines(Path.Combine(vmxfolder, vm.Name + ".vmx"));
		}

		public void RemoveVirtualMachine(int id)
		{
			VMachine machine = StoreManager.Instance.Get<VMachine>(id);
			if (machine == null)
				return;

			if( machine.ParentTechnology == NodeTechnology.DesktopAgent )
			{
				List<DesktopAgent> matchingagents = StoreManager.Instance.GetAllSafe<DesktopAgent>();
				// Only the first agent whose placeholder points at this machine is removed,
				// together with its plugin configuration.
				DesktopAgent da = matchingagents.Where(x => x.VirtualMachinePlaceholderId == machine.UniqueID).FirstOrDefault();

				if (da != null)
				{
					StoreManager.Instance.Delete<DesktopAgent>(da.UniqueID);
					DeletePluginConfigData(da.Signature);
				}
			}

			StoreManager.Instance.Delete<VMachine>(id);

			// This check runs after the delete, so the count no longer includes this machine.
			// Removing a node's last machine also removes the node.
			if (GetNodeVirtualMachines(machine.ParentID).Count == 0)
				DeleteInfrastructureNode(machine.ParentID);
		}

		/// <summary>
		/// Updates a virtual machine progress status and latest message
		/// </summary>
		/// <param name="uniqueid">The UniqueID of the node to update</param>
		/// <param name="status">The new status</param>
		public void UpdateMachineStatus(int uniqueid, VMachineStatus status)
		{
			// Status updates are best effort. Any failure, including a null status argument, is
			// swallowed and nothing is saved.
			try
			{
				VMachine machine = StoreManager.Instance.Get<VMachine>(uniqueid);
				if (machine == null)
					return;
				// A stored machine may have no Status yet. Fields are copied one by one so members
				// not sent by the caller, such as Invalidated, keep their stored values.
				if (machine.Status == null)
					machine.Status = new VMachineStatus();
				machine.Status.Message = status.Message;
				machine.Status.Progress = status.Progress;
				machine.Status.Max = status.Max;
				machine.Status.LastUpdate = status.LastUpdate;
				machine.Status.Current = status.Current;
				StoreManager.Instance.Set<VMachine>(machine);
			}
			catch { }
		}

		/// <summary>
		/// Returns a VMachine object by name
		/// </summary>
		/// <param name="machinename">name of the machine to locate</param>
		/// <returns>The VirtualMachine object</returns>
		public VMachine GetVirtualMachineByName(string machinename)
		{
			return StoreManager.Instance.GetAllSafe<VMachine>().Where(x => x.Name.Equals(machinename, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
		}

		public VMachine GetVirtualMachineByGUID(int nodeid, string guid)
		{
			// The GUID lookup is scoped to one node, so the same GUID under another node does not
			// match.
			return StoreManager.Instance.GetAllSafe<VMachine>().Where(x => x.GUID.Equals(guid, StringComparison.OrdinalIgnoreCase) && x.ParentID == nodeid).FirstOrDefault();
		}

		/// <summary>
		/// Returns a virtual machine status object
		/// </summary>
		public VMachineStatus GetVirtualMachineState(int uniqueid)
		{
			return StoreManager.Instance.Get<VMachine>(uniqueid, new VMachine()).Status;
		}

		public VMachineStatusType GetVirtualMachineStatusType(int uniqueid)
		{
			return StoreManager.Instance.Get<VMachine>(uniqueid, new VMachine()).Status.Current;
		}

		/// <summary>
		/// Returns all Virtual Machines Available in the datastore
		/// </summary>
		/// <returns>List containing all virtual machines</returns>
		public List<VMachine> GetAllVirtualMachines()
		{
			return StoreManager.Instance.GetAllSafe<VMachine>();
		}

		public List<VMachineBase> GetAllBaseVirtualMachines()
		{
			// Machines whose MissingCounter is above 3 are hidden. For example, a counter of 4
			// excludes the machine and 3 keeps it.
			List<VMachine> machines = StoreManager.Instance.GetAllSafe<VMachine>().Where(x => x.MissingCounter <= 3).ToList();
			List<VMachineBase> basemachines = new List<VMachineBase>();
			foreach (VMachine m in machines)
				basemachines.Add(m.ToBaseMachine());
			return basemachines;
		}

		/// <summary>
		/// Gets all virtual machines connected to a specific node
		/// </summary>
		/// <param name="parentid">Unique id of the node</param>
		/// <returns>List of virtual machines</returns>
		public List<VMachine> GetNodeVirtualMachines(int parentid)
		{
			List<VMachine> machines = StoreManager.Instance.GetJoined<VMachine>(parentid);
			return machines.OrderBy(vmachine => vmachine.Name).ToList();
		}


		public void SaveVirtualMachine(VMachine machine)
		{
			StoreManager.Instance.Set<VMachine>(machine);
		}


		/// <summary>
		/// Used to get only the states from the backup onprogress windows
		/// </summary>
		/// <returns>A list of the requested virtual machines of the node</returns>
		public List<VMachine> GetVirtualMachinesBackupProgress(List<int> machinesuid, int nodeuid)
		{
			List<VMachine> localmachines = StoreManager.Instance.GetJoined<VMachine>(nodeuid);
			List<VMachine> matched = new List<VMachine>();
			foreach (int uid in machinesuid)
			{
				// First throws if a requested uid is not joined to this node. The result follows
				// the order of machinesuid.
				VMachine vm = localmachines.Where(item => item.UniqueID == uid).First();
				matched.Add(vm);
			}
			return matched;
		}
		
		/// <summary>
		/// Provides access to a virtual machine by its unique id
		/// </summary>
		/// <param name="uniqueid">The virtual machine unique id</param>
		/// <returns>The virtual machine object</returns>
		public VMachine GetVirtualMachine(int uniqueid)
		{
			return StoreManager.Instance.Get<VMachine>(uniqueid);
		}

		public void SetVirtualMachineState(string machinename, VMachineStatusType statustype, bool fromalternateinventory)
		{
			VMachine vm = null;
			// The alternate inventory is matched on the source machine name (Origin.Name) instead
			// of the machine's own name. The first case-insensitive match wins.
			if (fromalternateinventory)
				vm = StoreManager.Instance.GetAll<VMachine>().Where(x => machinename.Equals(x.Origin.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
			else
				vm = StoreManager.Instance.GetAll<VMachine>().Where(x => machinename.Equals(x.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

			if (vm != null)
			{
				// Only a Completed status on a disaster recovery machine takes the restore path.
				// Every other status type still ends in NormalIdle, because statustype is used
				// only in this test.
				if (statustype == VMachineStatusType.Completed && vm.IsDisasterRecovery)
				{
					Log(new LogEntry
					{
						SeverityString = "Info",
						Source = "CaldeTiaService",
						Text = "Machine " + vm.Name + " fully merged and ready for Disaster Recovery state."
					});

					// SaveDisasterRecoveryVirtualMachine only queues the join restore when
					// Status.Current is NormalIdle, so the idle state is set before the call.
					vm.SetState(VMachineStatusType.NormalIdle);
					SaveDisasterRecoveryVirtualMachine(vm);
				}
				else
				{
					Log(new LogEntry
					{
						SeverityString = "Info",
						Source = "CaldeTiaService",
						Text = "Machine " + vm.Name + " set to idle status."
					});

					vm.SetState(VMachineStatusType.NormalIdle);
					StoreManager.Instance.Set<VMachine>(vm);
				}
			}
			else
			{
				if (fromalternateinventory)
				{
					Log(new LogEntry
					{
						SeverityString = "Info",
						Source = "CaldeTiaService",
						Text = "SetState (" + statustype.ToString() + ") looked for a disaster recovery machine named " + machinename + " which is (currently?) unknown."
					});
				}
				return;
			}
		}

		public void SaveDisasterRecoveryVirtualMachine(VMachine machine)
		{
			//Duplicate output will carry the same name as the source machine so restoro operation will be deferred until cleanup and join and piggybacked as a single operation here 

			if( machine.Status.Current == VMachineStatusType.NormalIdle )
			{
				machine.SetState(VMachineStatusType.NormalIdle);

				// All three restore targets are required. Without them only a warning is logged,
				// and the machine is still saved below.
				if (!string.IsNullOrEmpty(machine.NodeFolder) && !string.IsNullOrEmpty(machine.ResourcePool) &&
					!string.IsNullOrEmpty(machine.DataStore))
				{
					RestoreOperation restoreop = new RestoreOperation()
					{
						SourceFolder = machine.Origin.Folder,
						TargetFolder = machine.NodeFolder,
						TargetPool = machine.ResourcePool,
						TargetDatastore = machine.DataStore,
						DestinationNode = GetInfrastructureNodes().Where(x => x.UniqueID == machine.ParentID).FirstOrDefault(),
						ParentID = machine.UniqueID,
						TargetMachine = machine.Name,
						Name = "Disaster Revcovery - Join machine - " + machine.Name + "(" + machine.Origin.Name + ")",
						SourceMachineGUID = machine.GUID,
						IsDisasterRecovery = true
					};

					Restore(restoreop);
				}
				else
				{
					Log(new LogEntry
					{
						SeverityString = "Warning",
						Source = "CaldeTiaService",
						Text = "Machine " + machine.Name + " is marked as Disaster Recovery but has no restore settings."
					});
				}
			}

			// The machine is saved on every path, including when it is not idle.
			SaveVirtualMachine(machine);
		}


		public List<VMachine> GetDisasterRecoverMachines(InfrastructureNode node)
		{
			// A ParentID of -1 matches every node of the same technology, in addition to machines
			// already assigned to this node.
			return StoreManager.Instance.GetAll<VMachine>().Where(x => x.IsDisasterRecovery && x.ParentTechnology == node.Technology && (x.ParentID == -1 || x.ParentID == node.UniqueID)).ToList();
		}

		public void InvalidateVirtualMachine(int uniqueid, bool invalidate)
		{
			VMachine machine = StoreManager.Instance.Get<VMachine>(uniqueid);
			machine.Status.Invalidated = invalidate;
			StoreManager.Instance.Set<VMachine>(machine);
		}

		public void DropVirtualMachine(int machineid)
		{

			// The caller's address is logged before the delete so the removal can be traced.
			LogInfo("AuthorizationManager", "Virtual Machine " + machineid.ToString() + " dropped as requested by " + GetCallerIP());
			StoreManager.Instance.Delete<VMachine>(machineid);
		}



		public bool AnyBackupIsRunning()
		{
			return StoreManager.Instance.GetAll<BackupSet>().Where(x => x.Status == BackupOperationResult.InProgress).Any();
		}


		public BackupOperation GetBackupOperation(string sourcefolder)
		{
			try
			{
				// On failure this logs the error and returns null, so callers must handle null.
				return Serialization.Load<BackupOperation>(Path.Combine(sourcefolder, "operation.xml"));
			}
			catch (Exception ex)
			{
				Log(new LogEntry
				{
					SeverityString = "Warning",
					Source = "CaldeTia Server",
					Text = "Could not import backup operation. Error was:" + ex.Message
				});
				return null;
			}
		}


		public VMachine GetBackupMachine(string sourcefolder)
		{
			try
			{
				return Serialization.Load<VMachine>(Path.Combine(sourcefolder, "machine.xml"));
			}
			catch (Exception ex)
			{
				Log(new LogEntry
				{
					SeverityString = "Warning",
					Source = "CaldeTia Server",
					Text = "Could not import backup machine data. Error was:" + ex.Message
				});
				return null;
			}
		}

		public bool MergeBackup(string targetfolder)
		{
			if (!File.Exists(Path.Combine(targetfolder, "operation.xml")))
			{
				Log(new LogEntry
				{
					SeverityString = "Warning",
					Source = "CaldeTia Server",
					Text = "Mandatory backup job operation.xml file not found. Cannot find any backup in folder " + targetfolder
				});
				return false;
			}
			// The load is not wrapped in a try, so a corrupt operation.xml throws to the caller
			// instead of returning false.
			var importedbackupop = Serialization.Load<BackupOperation>(Path.Combine(targetfolder, "operation.xml"));

			// The GUID is compared with ==, so it is case-sensitive, unlike the OrdinalIgnoreCase
			// lookups elsewhere in this class.
			VMachine virtualmachine = GetAllVirtualMachines().Where(x => x.GUID == importedbackupop.VirtualMachineGUID).FirstOrDefault();
			if (virtualmachine == null)
			{
				Log(new LogEntry
				{
					SeverityString = "Warning",
					Source = "CaldeTia Server",
					Text = "No machine " + importedbackupop.VirtualMachineGUID + " found for selected operation. Cannot merge backup"
				});
				return false;
			}

			// This is captured before UpdateTargetFolders overwrites TargetFolder, because it is
			// the prefix that gets swapped out of each VDiskFile path.
			string originaltarget = importedbackupop.TargetFolder;

			BackupSet set = GetBackupSets().Where(x => x.UniqueID == importedbackupop.ParentID).FirstOrDefault();
			// A missing backup set only produces a warning; the merge still goes ahead with the
			// imported ParentID.
			if (set == null)
			{
				Log(new LogEntry
				{
					SeverityString = "Warning",
					Source = "CaldeTia Server",
					Text = "The merged backup operation is pointing to a backup job that does not exist."
				});
			}

			// An existing entry counts as the same backup when both StartDate and EndDate are
			// equal.
			BackupOperation existingop = virtualmachine.Backups.Where(x => x.StartDate == importedbackupop.StartDate && x.EndDate == importedbackupop.EndDate).FirstOrDefault(); 

			if( existingop == null )
			{
				LogInfo("Mergin backup from folder " + targetfolder + " into " + virtualmachine.Name + " backups list. New parent is " + importedbackupop.ParentID.ToString());

				//restart cleanup workflow
				importedbackupop.Cleaned = false;

				//fix target folders
				UpdateTargetFolders(importedbackupop, originaltarget, targetfolder);
				importedbackupop.TargetFolder = targetfolder;
				virtualmachine.Backups.Add(importedbackupop);
				// The list is re-sorted newest first after the append. OfType also drops any null
				// entries.
				virtualmachine.Backups = virtualmachine.Backups.OfType<BackupOperation>().OrderByDescending(x => x.StartDate).ToList();
			}
			else
			{
				LogInfo("Merging selected backup over existing cleaned backup entry. Old parent was " + existingop.ParentID.ToString() + ". New parent is " + importedbackupop.ParentID.ToString());

				existingop.ParentID = importedbackupop.ParentID;

				//restart cleanup workflow
				existingop.Cleaned = false;

				//fix target folders
				UpdateTargetFolders(existingop, originaltarget, targetfolder);
			}

			SaveVirtualMachine(virtualmachine);
			return true;
		}

		private void UpdateTargetFolders(BackupOperation operation, string originaltarget, string mergefolder)
		{
			//fix target folders
			operation.TargetFolder = mergefolder; //overall backup operation target target
			// Both prefixes get a trailing backslash so Replace only matches whole folder names.
			// Without it, an original target of "D:\B1" would also match inside "D:\B10\x.vhd" and
			// rewrite it to the merge folder followed by "0\x.vhd". Replace is case-sensitive and
			// rewrites every occurrence.
			if (!originaltarget.EndsWith("\\"))
				originaltarget = originaltarget + "\\";
			if (!mergefolder.EndsWith("\\"))
				mergefolder = mergefolder + "\\";

			LogInfo("New merged backup folder is " + mergefolder);

			//fix vdisk files
			if (operation.IndexedEDBFiles != null && operation.IndexedEDBFiles.Count > 0)
			{
				foreach (var vfsentry in operation.IndexedEDBFiles)
				{
					vfsentry.VDiskFile = vfsentry.VDiskFile.Replace(originaltarget, mergefolder);
				}
			}
		}

		public void SetBackupsetFailedVirtualMachines(string backupguid, string failmessage)
		{
			List<VMachine> machines = StoreManager.Instance.GetAll<VMachine>();
			int backupindex;
			foreach (VMachine machine in machines)
			{
				// Only the last entry in Backups is examined. An empty list gives -1 and is
				// skipped. An entry is only marked Failed if it belongs to this run GUID and is
				// not already Failed or Successful.
				backupindex = machine.Backups.Count - 1;
				if( backupindex != -1 && machine.Backups[backupindex].Result != BackupOperationResult.Failed && machine.Backups[backupindex].Result != BackupOperationResult.Successful && machine.Backups[backupindex].BackupRunGUID == backupguid){
					machine.Backups[backupindex].Result = BackupOperationResult.Failed;
					machine.Backups[backupindex].EndDate = System.DateTime.Now;

					machine.Status.Message = failmessage;
					machine.Status.LastUpdate = System.DateTime.Now;
					machine.Status.Current = VMachineStatusType.Failed;
					StoreManager.Instance.Set<VMachine>(machine);
				}
			}
		}
	}
}
