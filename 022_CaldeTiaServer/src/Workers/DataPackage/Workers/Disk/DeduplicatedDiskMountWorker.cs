/*
 * Mounts the configured deduplicated drive through the user-space file system engine and reports
 * the share's status to the service: Mounting before the attempt, Ready on success and Offline on
 * failure. Settings are loaded from engine.xml in the share's folder, or built from the share
 * record when that file is absent, and are saved back after a successful mount. InternalDispose
 * lets the worker go once the share is missing or no longer Ready.
 */
using System;
using System.IO;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Server.Technologies;
using Selriza.IO.UserSpace;
using Selriza.IO.UserSpace.Model;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Mounts the deduplicated drive in this (persistent) executor: the engine opens the store in
    /// the share's folder from its settings file and serves its API on the share's Signature. The
    /// worker stays in the persisting queue while the drive is mounted.
    /// </summary>
    public class DeduplicatedDiskMountWorker : GenericPackageTargetWorker
    {
        /// <summary>
        /// Read from the share's folder when present, and rewritten after each successful mount.
        /// </summary>
        public const string SettingsFile = "engine.xml";

        private NetworkShare _share;

        public override bool WorkPackage()
        {
            _share = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            // Without a configured share, the operation is failed and nothing is mounted.
            if (_share == null)
            {
                SendError("No deduplicated drive configured.");
                SetOperationFailed(true);
                return false;
            }

            var file = Path.Combine(_share.Path, SettingsFile);
            EngineSettings settings;
            // Once the file exists its values win, so later changes to the share's Letter,
            // ExpectedSize or Mode no longer reach the mount; only Path is used to find the file.
            if (File.Exists(file))
            {
                settings = Serialization.Load<EngineSettings>(file);
            }
            else
            {
                // The folder is created first so that the store and, after mounting, the settings
                // file can be written there.
                Directory.CreateDirectory(_share.Path);
                // The engine's API is served on the share's Signature, which the success message
                // reports.
                settings = new EngineSettings() { APIMountPoint = _share.Signature };
                settings.Settings = new System.Collections.Generic.List<UserSpaceEngineSettings>()
                {
                    new UserSpaceEngineSettings() { ProviderKey = "DeduplicatedFileSystem", StorageFolder = _share.Path, DiskLetter = _share.Letter, ExpectedDiskSize = _share.ExpectedSize, Mode = (ProcessingModeTypes)_share.Mode }
                };
            }

            try
            {
                SendMessage("Mounting deduplicated drive " + _share.Letter + " from " + _share.Path);
                _share.Status = ShareStatus.Mounting;
                CaldeTiaServiceClient.Instance.UpdateDisk(_share);

                FileSystemEngine.Instance.Mount(settings, EngineSettings.ProviderGUID);
                // Saved only after Mount returns, so a failed first mount leaves no file and the
                // next attempt rebuilds the settings from the share record.
                Serialization.Save(file, settings);
            }
            catch (Exception ex)
            {
                SendError("Could not mount deduplicated drive. " + ex.ToStringComplete());
                // Unmount is called even though the mount may not have completed, and the share is
                // then reported Offline.
                FileSystemEngine.Instance.Unmount();
                _share.Status = ShareStatus.Offline;
                CaldeTiaServiceClient.Instance.UpdateDisk(_share);
                return false;
            }

            _share.Status = ShareStatus.Ready;
            CaldeTiaServiceClient.Instance.UpdateDisk(_share);
            SendMessage("Deduplicated drive mounted. API on " + _share.Signature);
            return true;
        }

        /// <summary>
        /// Released only once the drive has been unmounted (DeduplicatedDiskUnMountWorker).
        /// </summary>
        protected override bool InternalDispose()
        {
            // The share is read again from the service instead of using _share, so a status
            // written by the unmount worker is seen. For example, Offline or a missing drive
            // returns true and the worker is released.
            var share = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            return share == null || share.Status != ShareStatus.Ready;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Online;
        }
    }
}
