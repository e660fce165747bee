#region

using System;
using System.Collections.Generic;
using System.IO;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.DataStore.Model;
using CaldeTia.Localization;

#endregion

namespace CaldeTia.Server.Workers.DataPackage.Workers
{
	/// <summary>
	/// Class GenericPackageTargetWorker.
	/// </summary>
	public abstract class GenericPackageTargetWorker : IPackageTargetWorker, IMessageCenter
	{
		/// <summary>
		/// The lastmessage
		/// </summary>
		private string lastmessage = string.Empty;
		
		public event EventHandler WorkCompleted;

		/// <summary>
		/// Loads the license, the machine by the operation's machine name and the configuration
		/// from the service. Operation must not be null because RetrieveMachine reads its
		/// MachineName. Returns this, so calls can be chained.
		/// </summary>
		public virtual IPackageTargetWorker Initialize(TaskOperation operation, NetworkShare share)
		{
			MessageManager.Instance.Send(this,
				LocalizationManager.Instance.GetStringFormat("WORKER_INITIALIZE", GetType().Name));
			Operation = operation;
			Share = share;
			InstanceLicense = CaldeTiaServiceClient.Instance.GetLicenseData();
			// Url is set only when a share is given; otherwise it keeps its previous value.
			if (Share != null)
			{
				MessageManager.Instance.Send(this, "Cloud share configured as '" + Share.Path + "'");
				Url = Share.Signature;
			}
			RetrieveMachine();
			InstanceConfig = CaldeTiaServiceClient.Instance.GetInstanceConfiguration();
			return this;
		}

		public InstanceConfiguration InstanceConfig;

		private void RetrieveMachine()
		{
			Machine = CaldeTiaServiceClient.Instance.GetVirtualMachineByName(Operation.MachineName);
		}

		/// <summary>
		/// Gets or sets <see langword="true"/> if <see cref="IPackageTargetWorker"/> is disposing.
		/// </summary>
		public bool IsDisposing { get; set; }

		/// <summary>
		/// Gets or sets async index of execution. This value will used for send messages. 
		/// </summary>
		public int AsyncIndex {get;set;}

		/// <summary>
		/// Gets or sets startups the path.
		/// </summary>
		/// <value>The startup path.</value>
		public string StartupPath { get; set; }

		/// <summary>
		/// Gets or sets the workloadsize.
		/// </summary>
		/// <value>
		/// The size of the workload.
		/// </value>
		public long WorkloadSize { get; set; }

		/// <summary>
		/// Gets or sets the doneworkload.
		/// </summary>
		/// <value>
		/// The done workload.
		/// </value>
		public long DoneWorkload { get; set; }

		/// <summary>
		/// Gets or sets the sizes.
		/// </summary>
		/// <value>
		/// The sizes.
		/// </value>
		public List<long> Sizes { get; set; }

		/// <summary>
		/// Gets or sets the skippedsize.
		/// </summary>
		/// <value>
		/// The size of the skipped.
		/// </value>
		public long SkippedSize { get; set; }

		/// <summary>
		/// Gets or sets the machine.
		/// </summary>
		/// <value>The machine.</value>
		public VMachine Machine { get; set; }

		/// <summary>
		/// Gets or sets the license.
		/// </summary>
		/// <value>The license.</value>
		public License InstanceLicense { get; set; }

		/// <summary>
		/// Gets or sets the URL.
		/// </summary>
		/// <value>The URL.</value>
		public string Url { get; set; }

		/// <summary>
		/// Gets or sets the operation.
		/// </summary>
		/// <value>The operation.</value>
		public TaskOperation Operation { get; set; }

		/// <summary>
		/// Gets or sets the share.
		/// </summary>
		/// <value>The share.</value>
		public NetworkShare Share { get; set; }

		/// <summary>
		/// Called when [work package async].
		/// </summary>
		public virtual void WorkPackageAsync()
		{
			WorkPackage();
			FireWorkCompleted();
		}

		/// <summary>
		/// Works the package.
		/// </summary>
		public abstract bool WorkPackage();

		abstract protected VMachineStatusType GetOperationMachineStatus();

		protected virtual void SendMessageLoc(string messagekey)
		{
			// Uses lastprogress so that sending a message never changes the reported progress.
			SendMessage(MessageType.INFO, LocalizationManager.Instance[messagekey], lastprogress, true);
		}

		/// <summary>
		/// Sends the message.
		/// </summary>
		/// <param name="message">The message.</param>
		public virtual void SendMessage(string message)
		{
			SendMessage(MessageType.INFO, message, lastprogress, true);
		}

		/// <summary>
		/// Sends the warning.
		/// </summary>
		/// <param name="warning">The warning.</param>
		public virtual void SendWarning(string warning)
		{
			SendMessage(MessageType.WARNING, warning, lastprogress, true);
		}

		/// <summary>
		/// Sends a message.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="message">The message.</param>
		public virtual void SendMessage(MessageType type, string message)
		{
			SendMessage(type, message, lastprogress, true);
		}

		/// <summary>
		/// Sends a message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="propagate">if is the final message.</param>
		public void SendMessage(string message, bool propagate)
		{
			SendMessage(MessageType.INFO, message, lastprogress, propagate);
		}

		/// <summary>
		/// Sends the message.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="message">The message.</param>
		/// <param name="progress">The progress.</param>
		public virtual void SendMessage(MessageType type, string message, int progress)
		{
			SendMessage(type, message, progress, true);
		}

		/// <summary>
		/// Sends a message.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="message">The message.</param>
		/// <param name="propagate">if is the final message.</param>
		public void SendMessage(MessageType type, string message, bool propagate)
		{
			SendMessage(type, message, lastprogress, propagate);
		}

		/// <summary>
		/// Sends the error.
		/// </summary>
		/// <param name="errortext">The errortext.</param>
		public virtual void SendError(string errortext)
		{
			SendMessage(MessageType.ERROR, errortext, lastprogress, true);
		}

		private int lastprogress;
		private int reloader;

		/// <summary>
		/// Pushes a progress value to the task and the machine status without sending a message. A
		/// repeated value is ignored, so no service call is made.
		/// </summary>
		public void ReceiveProgress(int progress)
		{
			if (lastprogress == progress) return;
			if (!IsDisposing && Operation != null && !Operation.Async)
			{
				Operation.Progress = progress;
				CaldeTiaServiceClient.Instance.UpdateTask(Operation);
			}
			lastprogress = progress;
			// Machine must be set here, because only Status is checked for null.
			if (Machine.Status != null)
			{
				Machine.Status.Progress = progress;
				// Strips a stale zero-percent convert fragment from the status text once real
				// progress arrives.
				if (!string.IsNullOrEmpty(Machine.Status.Message) && Machine.Status.Message.Contains("Convert: 0% done."))
				{
					Machine.Status.Message = Machine.Status.Message.Replace("Convert: 0% done.", ".");
				}
				CaldeTiaServiceClient.Instance.UpdateMachineStatus(Machine.UniqueID, Machine.Status);
			}
		}

		/// <summary>
		/// Central sender that every overload funnels into. A repeated message text is neither sent
		/// nor logged again, while progress and machine status are still updated.
		/// </summary>
		protected virtual void SendMessage(MessageType type, string message, int progress, bool propagate)
		{
			if (lastmessage != message)
			{
				if (propagate)
				{
					if (Operation != null && !string.IsNullOrEmpty(Operation.MachineName))
					{
						MessageManager.Instance.Send(type, this, "[" + Operation.MachineName + "] " + message);
					}
					else
					{
						MessageManager.Instance.Send(type, this, message);
					}
				}
				lastmessage = message;
			}
			if (lastprogress != progress)
			{
				Selriza.Logging.Messaging.Out.WriteLine("[P:" + progress + "]");
			}
			// Task progress goes to the service only when it changed, and never while disposing or
			// for async operations.
			if (progress != lastprogress && !IsDisposing && Operation != null && !Operation.Async)
			{
				if (WorkloadSize != 0)
				{
					Operation.CalculatedWorkload = WorkloadSize;
				}
				Operation.Progress = progress;
				CaldeTiaServiceClient.Instance.UpdateTask(Operation);
			}
			lastprogress = progress;
            // Without a machine record nothing else is updated, so any error state reaches only
            // the message channel.
            if (Machine == null) return;
            
			if (Machine.Status == null)
			{
				Machine.Status = new VMachineStatus();
			}
			Machine.Status.Message = message;
			Machine.Status.Max = 100;
			Machine.Status.LastUpdate = DateTime.Now;
			// Status progress is capped at 100 to match Max. Values below zero are passed through
			// unchanged.
			Machine.Status.Progress = (progress <= 100 ? progress : 100);
			// Error types force the machine to FAILED and store the text as the operation's fail
			// message. This step needs Operation to be non-null.
			if (type == MessageType.ERROR || type == MessageType.FATALERROR)
			{
				Machine.Status.Current = VMachineStatusType.Failed;
				Operation.FailMessage = message;
			}
			else
			{
				// For every other type the concrete worker decides the machine status.
				Machine.Status.Current = GetOperationMachineStatus();
			}
			CaldeTiaServiceClient.Instance.UpdateMachineStatus(Machine.UniqueID, Machine.Status);
		}

		protected virtual void SaveMachine()
		{
			CaldeTiaServiceClient.Instance.SaveVirtualMachine(Machine);
		}

		public bool IsAVMDisk(string file)
		{
			// The comparison ignores case, so ".VMDK" also matches.
			return Path.GetExtension(file).ToLower() == ".vmdk";
		}

		/// <summary>
		/// Splits the buffer into consecutive parts of partsize bytes, with only the last part
		/// shorter. Example: 10 bytes at partsize 4 gives parts of 4, 4 and 2. An empty buffer
		/// gives an empty list; partsize must be positive or the loop never ends.
		/// </summary>
		public List<byte[]> SplitBuffer(byte[] buffer, long partsize)
		{
			var remained = buffer.Length;
			byte[] part = null;
			var started = 0;
			var big = new List<byte[]>(512);
			while (remained > 0)
			{
				if (remained < partsize)
				{
					part = new byte[remained];
				}
				else
				{
					part = new byte[partsize];
				}
				Buffer.BlockCopy(buffer, started, part, 0, part.Length);
				// Both counters move by partsize, not part.Length, so on the final short part
				// remained goes to zero or below and the loop stops.
				started += (int) partsize;
				remained -= (int) partsize;
				big.Add(part);
			}
			return big;
		}

		protected void CompleteExecution()
		{
			CompleteExecution(false);
		}

        /// <summary>
        /// Fires the work complete.
        /// </summary>
        public void FireWorkCompleted()
        {
	        // Raises WorkCompleted with null event args; nothing happens when no handler is
	        // attached.
	        if (WorkCompleted != null)
	        {
		        WorkCompleted(this, null);
	        }
        }

		/// <summary>
		/// Always marks the machine FINISHED and saves it. When iscomplete is true the operation is
		/// also flagged DefinitiveFail, and Operation must then not be null.
		/// </summary>
		protected void CompleteExecution(bool iscomplete)
		{
			if (Machine != null)
			{
				Machine.SetState(VMachineStatusType.FINISHED);
				SaveMachine();
			}
			if (iscomplete)
			{
				Operation.DefinitiveFail = true;
			}
		}

		protected void SetOperationFailed(bool definitive)
		{
			SetOperationFailed(definitive, string.Empty);
		}

		protected void SetOperationFailed(bool definitive, Exception ex)
		{
			SetOperationFailed(definitive, ex.ToStringComplete());
		}

		/// <summary>
		/// The log message is sent first, while the machine still has its prior status; SetState
		/// then overrides it with FAILED and msg replaces the status text.
		/// </summary>
		protected void SetOperationFailed(bool definitive, string msg)
		{
			SendMessage(MessageType.INFO, "Setting fail flag on operation. Definitive is " + definitive);
			if (Machine != null)
			{
				Machine.SetState(VMachineStatusType.Failed);
				// Assumes SetState leaves Status non-null.
				Machine.Status.Message = msg;
				SaveMachine();
			}
			// A non-definitive failure changes only the machine; the operation flag is left as it
			// is.
			if (definitive && Operation != null)
			{
				Operation.DefinitiveFail = true;
			}
		}

        public int UniqueId{get;set;}

		protected GenericPackageTargetWorker()
		{
		}

	    /// <summary>
	    /// IsDisposing is set before InternalDispose, so progress updates sent during disposal skip
	    /// the task update. An exception is reported as an error and still counts as disposed,
	    /// returning true.
	    /// </summary>
	    public bool Dispose()
	    {
	        try
	        {
	            IsDisposing = true;
	            return InternalDispose();
	        }
	        catch (Exception e)
	        {
	            SendError(e.ToStringComplete(true));
	            return true;
	        }
	    }

        protected virtual bool InternalDispose()
        {
            return true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [stop receive].
        /// </summary>
        /// <value><c>true</c> if [stop receive]; otherwise, <c>false</c>.</value>
        public bool StopReceive { get; set; }

        /// <summary>
        /// Receives a message; this worker ignores it.
        /// </summary>
        /// <param name="type">Type of the message.</param>
        /// <param name="message">Message content.</param>
        /// <param name="from">Machine name, <see cref="MessageManager.UniqueName"/>.</param>
        public void Receive(MessageType type, string from, string message)
        {
        }
	}
}
