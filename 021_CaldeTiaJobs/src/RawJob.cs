/*
 * Carries bytes as a Base64 string; the byte constructor encodes them and GetRaw decodes them.
 */
using System;

namespace CaldeTia.Jobs
{
	public class RawJob
	{
		public RawJob()
		{
		}

		public RawJob(byte[] rawdata)
		{
			RawData = Convert.ToBase64String(rawdata);
		}

		public string RawData 
		{
			get;
			set;
		}

		public byte[] GetRaw() 
		{
			return Convert.FromBase64String(RawData);
		}
	}
}
