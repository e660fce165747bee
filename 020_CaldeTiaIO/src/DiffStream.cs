/*
 * Base for the diff reader and writer: target file path and its open stream.
 */
using System.IO;

namespace CaldeTia.IO
{
	public class DiffStream
	{
		public FileStream Stream;
		public string OutputFile = string.Empty;

		public DiffStream(string file)
		{
			OutputFile = file;
		}
	}
}
