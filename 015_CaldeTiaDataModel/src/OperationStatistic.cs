/*
 * Records an operation's start and end times, its size and its skipped size.
 */
using System;

namespace CaldeTia.DataModel
{
	public class OperationStatistic
	{
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public long Size { get; set; }
		public long SkippedSize { get; set; }
	}
}
