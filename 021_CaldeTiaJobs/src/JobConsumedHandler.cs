/*
 * Signature of the event raised after a consumer finishes a job.
 */
namespace CaldeTia.Jobs
{
	public delegate void JobConsumedHandler(IJobConsumer sender, Job job);
}
