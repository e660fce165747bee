/*
 * Synchronises the stored user list with the accounts read from each configured directory domain.
 * For each domain, the stored users are matched to live accounts by domain and user name, ignoring
 * case, and a new User is made when none matches. Each user's profile and groups are then
 * overwritten and saved with one UpdateUser call. If any domain's directory cannot be read, the
 * run stops and is marked failed, and domains already processed stay updated.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.IO;
using Selriza.Portable.Extensions;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Selriza.Windows.Security;
using Selriza.IO.UserSpace;
using CaldeTia.Indexing;
using Selriza.Windows.Security.AD;


namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance
{
    public class ADWalkerWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            foreach (UserDomain domain in CaldeTiaServiceClient.Instance.GetDomains())
            {
                SendMessage("Refreshing users for domanin " + domain.Name);

                List<User> actualUsers = CaldeTiaServiceClient.Instance.GetDomainDetails(domain.UniqueID).Users;
                SendMessage(actualUsers.Count.ToString("#,##0") + " users found on domain " + domain.Name);

                List<ActiveDirectoryUser> domainUsers = null;
                // The fourth argument comes from running UserDomain.DoHash on the domain record,
                // not from a field on it.
                try { domainUsers = Selriza.Windows.Security.AD.Directory.Retrieve(domain.Name, domain.IsDomain, domain.ListUserName, UserDomain.DoHash(domain)); }
                catch (Exception e)
                {
                    SendMessage("Cound not retrieve domain users/groups information. Error was:" + e.ToStringComplete());
                    SetOperationFailed(true);
                    return false;
                }
                int counter = 0;
                foreach (var domainuser in domainUsers)
                {
                    // Because matching ignores case, a stored "Admin" and a directory "admin" are
                    // the same user, and the stored spelling is replaced by the directory's.
                    var user = actualUsers.Where(x => x.ParentID == domain.UniqueID && x.UserName.ToLower() == domainuser.UserName.ToLower()).FirstOrDefault();
                    if (user == null) { user = new User(); }

                    user.UserName = domainuser.UserName;
                    user.Domain = domain.Name;
                    user.ParentID = domain.UniqueID;
                    user.FullName = domainuser.Name;
                    user.Email = domainuser.Email;
                    user.Description = domainuser.Description;
                    // The groups are cleared before they are refilled, so a membership removed in
                    // the directory also disappears from the stored user.
                    user.Groups.Clear();
                    user.Groups.AddRange(domainuser.Groups.Select(x => new UserGroup() { Name = x.Name, Description = x.Description }).ToArray());

                    counter++;
                    CaldeTiaServiceClient.Instance.UpdateUser(user);

                    // Progress is reported every 100 users, so 250 accounts give messages at 100
                    // and 200.
                    if (counter % 100 == 0)
                    {
                        SendMessage("Updating domain user list." + counter.ToString("#,##0") + " / " + domainUsers.Count.ToString("#,##0") + " done.");
                    }
                }
                SendMessage(domain.Name + " information completely updated.");
            }
            SendMessage("Active Directory sources fully updated.");
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.None;
        }
    }
}
