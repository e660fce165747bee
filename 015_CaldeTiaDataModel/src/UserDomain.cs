/*
 * Keeps a domain's listing credentials as a string that Security.EncryptString builds from the
 * password, the listing user name and the domain name. DoHash passes the stored string and those
 * same two names to DecryptString. UserDomainContainer copies a domain's identity and adds users
 * and groups. It flattens both into VariableExt rows and maps a chosen row back to a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataStore.Model;
using CaldeTia.DataStore.Data;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Object representing a User Domain, that is a collection of
    /// users and groups of which the service can collect the list.
    /// Used in exchange mode on disconnected accounts, so that
    /// the configuration page of a backup can select the processed
    /// account.
    /// </summary>
    public class UserDomain : StorableObject
    {
        public String Name {get;set;}
        public String ListUserName { get; set; }
        public String Hash { get; set; }
        public Boolean Default { get; set; }
        public Boolean IsDomain { get; set; }

        public override string ToString()
        {
            return (Default ? Name + " (Default)" : Name);
        }

        public static string GetHash(UserDomain domain, String pw)
        {
            return Security.EncryptString(pw, domain.ListUserName, domain.Name);
        }

        public static String DoHash(UserDomain domain)
        {
            return Security.DecryptString(domain.Hash, domain.ListUserName, domain.Name);
        }
    }

    public class UserDomainContainer : UserDomain
    {
        public UserDomainContainer() : base() { }
        /// <summary>
        /// Copies only UniqueID, Name, Default and IsDomain. ListUserName and Hash stay unset, and
        /// Users and Groups stay null until assigned, so FullVariablesList throws before they are
        /// set.
        /// </summary>
        public UserDomainContainer(UserDomain basedomain) : base()
        {
            this.UniqueID = basedomain.UniqueID;
            this.Name = basedomain.Name;
            this.Default = basedomain.Default;
            this.IsDomain = basedomain.IsDomain;
        }
        public List<User> Users { get; set; }
        public List<UserGroup> Groups { get; set; }


        public List<VariableExt> FullVariablesList()
        {
            var buffer = new List<VariableExt>();
            buffer.AddRange(Users.Select(x => new VariableExt() { UniqueID = x.UniqueID, Key = "User", Value = x.FullName, Description = x.Description }));
            // Group rows all get UniqueID -1, so GetSelectedName finds a group by Value, which
            // holds the group name, instead of by id.
            buffer.AddRange(Groups.Select(x => new VariableExt() { UniqueID = -1, Key = "Group", Value = x.Name, Description = x.Description }));

            return buffer;
        }

        public string GetSelectedName(VariableExt variable)
        {
            // First throws when nothing matches. A user row returns UserName, while the row itself
            // displayed FullName.
            if (variable.Key == "User") return Users.Where(x => x.UniqueID == variable.UniqueID).First().UserName;
            else return Groups.Where(x => x.Name == variable.Value).First().Name;
        }
    }



}
