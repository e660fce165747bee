/*
 * Job lifecycle states; Unknown is zero, the default value.
 */
namespace CaldeTia.Jobs
{
	public enum JobStatus
	{
		Unknown,
		Submitted,
		Completed,
		Running,
		Failed,
		SubmissionFailed,
		Pending,
		Executing,
		CompletedWithException,
		OnSubmitSuccess
	}
}
