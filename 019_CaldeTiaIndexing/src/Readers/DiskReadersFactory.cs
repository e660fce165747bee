/*
 * Chooses a disk reader by file extension, compared case-insensitively, and returns it already
 * initialised on the given file; any other extension, including none, yields null, which Index
 * treats as a file to skip.
 */
using System;
using System.IO;
namespace CaldeTia.Indexing.Readers
{
	public class DiskReadersFactory{

        public static IDiskReader GetReader(string diskfilename)
        {

            string extension = Path.GetExtension(diskfilename);

            switch (extension.ToLower())
            {
                case ".vmdk":
                    return new VMDKReader().Initialize(diskfilename);
                case ".vhd":
                    return new VHDDiskReader().Initialize(diskfilename);
                case ".vhdx":
                    return new VHDXDiskReader().Initialize(diskfilename);
                case ".raw":
                    return new RAWReader().Initialize(diskfilename);
                default:
                    return null;
            }

           
        }

	}
}
