/*
 * Declares the mountable virtual filesystem. Mount takes a settings object of the type
 * EngineSettings returns, each copy or harvest operation takes a source and destination path, and
 * ProcessingProgress maps a string key to a long count.
 */
using System;
using System.Collections.Generic;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace.Interfaces
{
    public interface IVirtualFilesystem : IDisposable
    {
        void Mount(UserSpaceEngineSettings settings);
        UserSpaceEngineSettings EngineSettings { get; }

        Dictionary<string, long> ProcessingProgress { get; set; }

        void CloneFile(string sourcefile, string destfile);

        void SmartCopy(string sourcefile, string destfile);

        void QuickCopy(string sourcefile, string destfile);

        
        void InlineHarvest(string sourcefile, string destfile);

        void ForceGlobalReadyStateReset();
        void StopHarvesting();

        void SetProcessingMode(ProcessingModeTypes mode);
    }
}
