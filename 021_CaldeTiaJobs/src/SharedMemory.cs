/*
 * Process-wide singleton holding a fixed table of job slots, named file streams, the current
 * producer and a JobAddedToList event for subscribers. GetNextFreeSlot chooses which slot of the
 * table a new job can take.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CaldeTia.Jobs
{
	public class SharedMemory
	{
        public const string SHARED_MEMORY_PROXY_SERVICE_NAME = "CaldeTia Operations Proxy Service";

		public string StartupPath = string.Empty;

        private static SharedMemory _Shared;

        public static SharedMemory Instance
        {
            get
            {
                // The instance is created on first access and reused after that.
                if (_Shared == null)
                {
                    _Shared = new SharedMemory();
                }
                return _Shared;
            }
        }

		/// <summary>
		/// Fixed at 128 slots; GetNextFreeSlot returns indices into this array.
		/// </summary>
		public Job [] Jobs = new Job[128];

		public Dictionary<string, System.IO.FileStream> Streams = new Dictionary<string, FileStream>();
		
		public IJobsProducer JobsProducer;
			
		public event EventHandler JobAddedToList;	

		/// <summary>
		/// Empty slots are taken first, then slots whose job Failed or SubmissionFailed. When
		/// neither exists it returns -1.
		/// </summary>
		public int GetNextFreeSlot() 
		{
			for(int i=0;i<Jobs.Length;i++) {
				if(Jobs[i] == null) {
					return i;
				}
			}

			// Runs only when no slot is null. It returns the first slot whose job has failed; for
			// example, if slot 5 is Failed and slot 9 is SubmissionFailed, it returns 5.
			for(int x=0;x<Jobs.Length;x++) {
				if(Jobs[x] != null) {
					if(Jobs[x].Status == JobStatus.Failed ||
						Jobs[x].Status == JobStatus.SubmissionFailed) {
						return x;
					}
				}
			}

			return -1;
		}
	}
}
