/*
 * Chunk sizes of 128 KiB, 8 MiB and 32 MiB, plus CRC_JOB_MULTI, the machine's processor count.
 */
using System;

namespace CaldeTia.Jobs
{
	public class JobDataConstants
	{
		public const int CRC_8MB_CHUNK_SIZE = 0x800000;
	
		public const int CRC_32MB_CHUNK_SIZE = 0x2000000;
	
		public const int CRC_128K_CHUNK_SIZE = 0x20000;
	
		public static int CRC_JOB_MULTI = Environment.ProcessorCount;
	
		public JobDataConstants () {
		}
	}
}
