/*
 * Switches the processing mode of the deduplicated drive that the data service reports. It does
 * this through a user-space HTTP client aimed at the share's Signature. Each static method fetches
 * the drive anew and does nothing when there is none. It then builds a fresh client, sets one
 * mode, and reports any failure as an error message instead of throwing. No state is kept between
 * calls.
 */
using System;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using Selriza.IO.UserSpace.HTTP;
using Selriza.IO.UserSpace.Model;
using CaldeTia.DataServices.Client;
using CaldeTia.DataModel;

namespace CaldeTia.Server.Technologies
{
    public class DedupModeSetter
    {
        public static void RestoreDedupMode()
        {
            // Fetched on every call, so the drive current at call time is used.
            NetworkShare share = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            if (share == null)
                return;
            try
            {
                // The share's Signature serves as the client's endpoint URL.
                var client = new UserSpaceAPIClient() {URL = share.Signature};
                // Returns the drive to Configured mode, undoing the Dormient or Lazy mode that the
                // other methods set.
                client.SetProcessingMode(ProcessingModeTypes.Configured);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers cannot tell whether the mode changed.
                MessageManager.Instance.Send(MessageType.Error, "RestoreDedupMode", "Could not restore dedup mode. Error was:" + ex.ToStringComplete());
            }
        }

        public static void SetSleepingDedupMode()
        {
            NetworkShare share = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            if (share == null)
                return;
            try
            {
                var client = new UserSpaceAPIClient() { URL = share.Signature };
                client.SetProcessingMode(ProcessingModeTypes.Dormient);
            }
            catch (Exception ex)
            {
                MessageManager.Instance.Send(MessageType.Error, "SetSleepingDedupMode", "Could not restore dedup mode. Error was:" + ex.ToStringComplete());
            }
        }

        public static void SetLazyDedupMode()
        {
            NetworkShare share = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            if (share == null)
                return;
            try
            {
                var client = new UserSpaceAPIClient() { URL = share.Signature };
                client.SetProcessingMode(ProcessingModeTypes.Lazy);
            }
            catch (Exception ex)
            {
                MessageManager.Instance.Send(MessageType.Error, "SetLazyDedupMode", "Could not restore dedup mode. Error was:" + ex.ToStringComplete());
            }
        }
    }
}
