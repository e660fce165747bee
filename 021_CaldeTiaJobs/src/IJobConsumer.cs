/*
 * Contract for a consumer: bind a job with Initialize, then call Consume.
 */
namespace CaldeTia.Jobs
{
	public interface IJobConsumer
	{
		void Consume();
		IJobConsumer Initialize(Job job);

		Job CurrentJob {
			get;
			set;
		}

		event JobConsumedHandler JobConsumed;
	}
}
