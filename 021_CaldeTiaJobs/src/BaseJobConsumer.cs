/*
 * Base class for job consumers. Initialize stores the job, and Consume runs the subclass's
 * ConsumeJob on it. Consume then marks the job Completed unless the subclass set it to Failed, and
 * raises JobConsumed.
 */
namespace CaldeTia.Jobs
{
	public abstract class BaseJobConsumer : IJobConsumer
	{
		public abstract void ConsumeJob (Job job);

		public event JobConsumedHandler JobConsumed;

		#region IJobConsumer impl

		public IJobConsumer Initialize (Job job)
		{
			CurrentJob = job;

			return this;
		}

		public void Consume()
		{
			this.ConsumeJob(this.CurrentJob);

			if(CurrentJob.Status != JobStatus.Failed) {
				CurrentJob.Status = JobStatus.Completed;
			}

			FireJobConsumed();
		}

		public Job CurrentJob {
			get;
			set;
		}

		#endregion

		public void FireJobConsumed()
		{
			// The handler is copied to a local so that one removed between the null check and the
			// call cannot leave a null delegate.
			var m_JobConsumed = JobConsumed;

			if(m_JobConsumed == null) {
				return;	
			}

			m_JobConsumed(this, CurrentJob);
		}
	}
}
