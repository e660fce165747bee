/*
 * Refreshes the stored virtual machine inventory of the one node named by the operation's
 * ParentID. The steps run in order. A proxy service is checked, and installed if needed, for
 * remote non-VMWare hosts. The API version is then detected and saved, the inventory is harvested,
 * and each machine is saved or removed according to its missing counter. A failed version check or
 * harvest saves the node as Failed and returns false. A failed proxy install also returns false
 * but leaves the node's status untouched. Success saves RefreshStatus as LastSucceeded.
 */
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;
using Selriza.Logging.Messaging;
using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance
{
    public class HostInventoryHarvesterWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            InfrastructureNode node = CaldeTiaServiceClient.Instance.GetInfrastructureNode(Operation.ParentID);
            // A missing node counts as success, so the operation ends without being marked failed.
            if (node == null) { SendMessage("No node with id=" + Operation.ParentID + " found. Assuming old unlocked job."); return true; }

            // The stored machines are loaded before the harvest and passed to HarvestInventory.
            // The list it returns is the one written back below.
            List<VMachine> machines = CaldeTiaServiceClient.Instance.GetInfrastructureNodeVirtualMachines(node);
            try
            {
                // Only remote nodes that are not VMWare need the proxy; VMWare nodes and the local
                // host go straight to version detection.
                if (node.Technology != NodeTechnology.VMWare && !node.IsLocalHost)
                {
                    SendMessage("Verifying CaldeTia proxy service presence.");
                    if (!VirtualAPIProviderFactory.Instance.DetectProxy(node, this))
                    {
                        SendMessage("CaldeTia proxy service not found. Trying automatic install");
                        // The proxy files come from a Proxy folder relative to StartupPath, or
                        // from a fixed build folder when a debugger is attached.
                        string localpath = StartupPath + @"..\Proxy";
                        if (Debugger.IsAttached)
                        {
                            localpath = @"D:\Progetti\Sorgenti\IxteNor\CaldeTia\OperationsProxy\CaldeTiaProxyService\bin\Debug";
                        }

                        if (!VirtualAPIProviderFactory.Instance.InstallProxy(node, this, localpath))
                        {
                            SetOperationFailed(true);
                            return false;
                        }
                    }
                    else
                    {
                        SendMessage("CaldeTia proxy service available and running.");
                    }
                }

                SendMessage("Detecting required API version level...");
                VirtualAPIProviderFactory.Instance.DetectVersion(node);
                // The node is saved straight after detection, so whatever DetectVersion recorded
                // on it is kept even if the harvest later fails.
                CaldeTiaServiceClient.Instance.SaveInfrastructureNode(node);
                SendMessage("API Version level is " + node.VLibMajor + "." + node.VLibMinor);
            }
            catch (Exception ex)
            {
                node.RefreshStatusResult = "Could not verify target host API version. " + ex.Message + ". Make sure that the host is correctly configured and that off-host proxy (if required) is running on specified port.";
                node.RefreshStatus = ScheduledRefreshStatus.Failed;
                CaldeTiaServiceClient.Instance.SaveInfrastructureNode(node);
                SetOperationFailed(true);
                return false;
            }

            SendMessage("Starting inventory refresh for host " + node.ToFullString());
            // Cluster detection is asked for only when the node is a cluster and the license
            // reports IsHiEndLicense.
            try { machines = VirtualAPIProviderFactory.Instance.GetProvider(node, APIInitiLevel.None).HarvestInventory(machines, this, new VirtualLibraryOptions() { DetectClusters = node.IsCluster && CaldeTiaServiceClient.Instance.GetLicenseData().IsHiEndLicense }); }
            catch (Exception e)
            {
                node.RefreshStatusResult = e.Message;
                node.RefreshStatus = ScheduledRefreshStatus.Failed;
                CaldeTiaServiceClient.Instance.SaveInfrastructureNode(node);
                SetOperationFailed(true);
                return false;
            }

            for (int i = 0; i < machines.Count; i++)
            {
                // Each run that finds the machine Missing raises its counter by one. A counter at
                // 3 becomes 4 on the next missing run, which passes the > 3 test below.
                if (machines[i].Missing) { machines[i].MissingCounter += 1; SendMessage("Virtual machine " + machines[i].Name + " missing counter increased to " + machines[i].MissingCounter); }
                if (machines[i].MissingCounter > 3) 
                {
                    // Past the threshold, a machine with an OriginName is saved and kept. Any
                    // other machine is deleted from the inventory by its UniqueID.
                    if (!string.IsNullOrEmpty(machines[i].OriginName))
                    {
                        SendMessage("Virtual machine " + machines[i].Name + " appeared because of disaster recovery as " + machines[i].OriginName + ". Not removing but hiding.");
                        CaldeTiaServiceClient.Instance.SaveVirtualMachine(machines[i]);
                    }
                    else
                    {
                        SendMessage("Virtual machine " + machines[i].Name + " removed from CaldeTia inventory.");
                        CaldeTiaServiceClient.Instance.RemoveVirtualMachine(machines[i].UniqueID);
                    }
                    
                }
                else
                { CaldeTiaServiceClient.Instance.SaveVirtualMachine(machines[i]); }
            }
            node.RefreshStatus = ScheduledRefreshStatus.LastSucceeded;
            CaldeTiaServiceClient.Instance.SaveInfrastructureNode(node);

            SendMessage("Inventory refresh completed.");
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.None;
        }
    }
}
