/*
 * Contract for producers that queue jobs and run their production.
 */
namespace CaldeTia.Jobs
{
	public interface IJobsProducer
	{
		void Enqueue(Job job);
		void RunProduction();

		bool IsRequired {
			get;
			set;
		}

		IJobsProducer Initialize();
	}
}
