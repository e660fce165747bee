/*
 * Installs the callback file system driver from drivers\cbfs.cab under a given folder. It also
 * picks a virtual file system by the settings' provider key, mounts it with those same settings
 * and returns it.
 */
using Selriza.IO.UserSpace.Implement.Deduplication;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;
using System;
using System.IO;

namespace Selriza.IO.UserSpace
{
    public class FileSystemFactory
    {
        public static uint InstallDriver(string driverpath)
        {
            uint errcode = 0;

            string cabFile = Path.Combine(driverpath, "drivers\\cbfs.cab");

            // Returns 0 without installing when the cab is absent, so a 0 result alone does not
            // prove that an install happened.
            if (!File.Exists(cabFile)) return errcode;

            CallbackFS.CallbackFileSystem.Install(cabFile, "713CC6CE-B3E2-4fd9-838D-E28F558F6866", System.Environment.SystemDirectory, true, 196608, ref errcode);

            return errcode;
        }

        public static IVirtualFilesystem CreateVirtualFilesystem(UserSpaceEngineSettings settings)
        {
            IVirtualFilesystem vfs = null;

            switch (settings.ProviderKey)
            {
                case "DeduplicatedFileSystem":
                    {
                        vfs = new DeduplicatedFileSystem();
                        break;
                    }

                default:
                    throw new Exception("Unexpected or unsupported provider :" + settings.ProviderKey);
            }

            vfs.Mount(settings);

            return vfs;
        }
    }
}
