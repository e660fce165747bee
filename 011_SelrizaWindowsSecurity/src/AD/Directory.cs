/*
 * Lists the enabled user accounts of a domain or local machine, each with its name, account name,
 * email, description and authorization groups. Retrieve opens one PrincipalContext through
 * GetContext and enumerates every UserPrincipal in it. For each entry it reads raw directory
 * attributes through GetValue, which falls back to a second attribute and never throws. It drops
 * disabled accounts and accounts of another type, then resolves group membership through GetGroups
 * against the same context. The context is disposed only after all users and their groups have
 * been read.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Linq;

namespace Selriza.Windows.Security.AD
{
    public class Directory
    {
        
        /// <summary>
        /// Builds the list in enumeration order. Skipped entries leave no trace, and a directory
        /// with no matching users gives an empty list rather than null.
        /// </summary>
        public static List<ActiveDirectoryUser> Retrieve(string domain, bool isdomain, string username, string password)
        {
            var result = new List<ActiveDirectoryUser>();
            // The same context serves the user search and every per-user group lookup below, so it
            // has to stay open until the loop ends.
            using (var principal = GetContext(domain, isdomain, username, password))
            {
                using (var searcher = new PrincipalSearcher(new UserPrincipal(principal)))
                {
                    foreach (var found in searcher.FindAll())
                    {
                        var de = found.GetUnderlyingObject() as DirectoryEntry;

                        if (UserIsDisabled(de))
                            continue;

                        // The required value doubles as the fallback, so an entry whose
                        // sAMAccountType cannot be read (for example a local machine account) is
                        // kept; only a readable, different value skips the entry.
                        if (GetAccountType(de, "805306368") != "805306368")
                            continue;

                        var user = new ActiveDirectoryUser();

                        // Local accounts may lack FullName or sAMAccountName, so each falls back
                        // to the Name attribute.
                        user.Name = GetValue(de, "FullName", "Name");
                        user.UserName = GetValue(de, "sAMAccountName", "Name");
                        user.Email = GetValue(de, "Mail");
                        user.Description = GetValue(de, "Description");

                        user.Groups = new List<ActiveDirectoryGroup>();

                        // Groups are looked up by the same account-name value stored in UserName,
                        // so group resolution matches the identity shown to callers.
                        foreach (var groupp in GetGroups(GetValue(de, "sAMAccountName", "Name"), principal))
                        {
                            user.Groups.Add(new ActiveDirectoryGroup()
                            {
                                Name = groupp.Name,
                                Description = groupp.Description
                            });
                        }

                        result.Add(user);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With no username the context uses the calling process's credentials and nothing is
        /// validated. Otherwise the credentials are checked with Negotiate, and on failure the
        /// context is disposed before throwing so it is not leaked.
        /// </summary>
        private static PrincipalContext GetContext(string domain, bool isdomain, string username, string password)
        {
            if (string.IsNullOrEmpty(username))
                return new PrincipalContext((isdomain ? ContextType.Domain : ContextType.Machine), domain);

            var result = new PrincipalContext((isdomain ? ContextType.Domain : ContextType.Machine), domain, username, password);
            if (!result.ValidateCredentials(username, password, ContextOptions.Negotiate))
            {
                result.Dispose();
                throw new UnauthorizedAccessException("Invalid credentials for " + username);
            }

            return result;
        }

        private static string GetValue(DirectoryEntry de, string propertyname)
        {
            return GetValue(de, propertyname, string.Empty);
        }

        /// <summary>
        /// Any exception while reading an attribute, such as a missing attribute with a null Value,
        /// leaves that result empty. The primary value wins unless it is empty. For example,
        /// FullName absent and Name "jdoe" gives "jdoe", and both absent gives an empty string.
        /// </summary>
        private static string GetValue(DirectoryEntry de, string propertyname, string alternatepropertyname)
        {
            string result = string.Empty;
            string resultalt = string.Empty;

            try
            {
                result = de.Properties[propertyname].Value.ToString();
            }
            catch
            { }

            try
            {
                if (!string.IsNullOrEmpty(alternatepropertyname))
                resultalt = de.Properties[alternatepropertyname].Value.ToString();
            }
            catch
            { }

            return (string.IsNullOrEmpty(result) ? resultalt : result);
        }

        /// <summary>
        /// Returns the attribute as text, or the given default if reading it throws for any reason.
        /// </summary>
        private static string GetAccountType(DirectoryEntry de, string defaultacceptable)
        {
            try
            {
                return de.Properties["sAMAccountType"].Value.ToString();
            }
            catch 
            {
                return defaultacceptable;
            }
        }

        private static bool UserIsDisabled(DirectoryEntry de)
        {
            // ADS_UF_ACCOUNTDISABLE = 0x00000002

            var disabledflag = new[] { "514", "546", "66050", "66082", "262658", "262690", "328194", "328226" };

            // UserAccountControl is the domain attribute and UserFlags the local-account one. An
            // unreadable value comes back as an empty string, which matches nothing and fails to
            // parse, so the account counts as enabled.
            var flagvalue = GetValue(de, "UserAccountControl", "UserFlags");
            long flags;
            // Either test alone marks the account disabled. For example, a value of "512" is not
            // in the list and 512 & 2 is 0, so it counts as enabled.
            return disabledflag.Contains(flagvalue) || (long.TryParse(flagvalue, out flags) && (flags & 0x2) != 0);
        }

        /// <summary>
        /// Keeps only GroupPrincipal results from the authorization groups, which include nested
        /// memberships. If lookup or enumeration throws, the partial list is discarded and the
        /// whole lookup is repeated through GetGroupsEx.
        /// </summary>
        public static List<GroupPrincipal> GetGroups(string username, PrincipalContext context)
        {
            List<GroupPrincipal> result = new List<GroupPrincipal>();
            
            try
            {
                UserPrincipal theUser = UserPrincipal.FindByIdentity(context, username);
                if (theUser != null)
                {
                    PrincipalSearchResult<Principal> groups = theUser.GetAuthorizationGroups();
                    foreach (Principal principal in groups)
                    {
                        if (principal is GroupPrincipal)
                        {
                            result.Add((GroupPrincipal)principal); 
                        }
                    }
                }
            }
            catch
            {
                return GetGroupsEx(username, context);
            }
            
            return result;
        }

        /// <summary>
        /// A fallback that searches by IdentityType.Name and never throws. A failed lookup prints a
        /// message and returns an empty list. A failure during enumeration returns whatever groups
        /// were collected before it.
        /// </summary>
        public static List<GroupPrincipal> GetGroupsEx(string username, PrincipalContext context)
        {
            List<GroupPrincipal> result = new List<GroupPrincipal>();

            UserPrincipal theUser = null;
            try
            {
                theUser =  UserPrincipal.FindByIdentity(context, IdentityType.Name, username);
            }
            catch
            {
                Console.WriteLine("group fail->Cant find : " + username);
                return result;
            }
            if (theUser != null)
            {
                try
                {
                    PrincipalSearchResult<Principal> groups = theUser.GetAuthorizationGroups();
                    foreach (Principal principal in groups)
                    {
                        // A principal that cannot be resolved is skipped and enumeration continues
                        // with the next one.
                        try
                        {
                            if (principal is GroupPrincipal)
                            {
                                result.Add((GroupPrincipal)principal);
                            }
                        }
                        catch (System.DirectoryServices.AccountManagement.NoMatchingPrincipalException)
                        {
                        }
                    }
                }
                catch
                {

                }
            }
            return result;
        }
    }
}
