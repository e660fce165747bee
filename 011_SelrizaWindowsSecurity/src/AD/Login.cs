using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Authentication;

namespace Selriza.Windows.Security.AD
{
    public static class Login
    {
        /// <summary>
        /// Checks the credentials against the domain (or the machine when isdomain is false);
        /// throws when they are refused, returns when they are valid.
        /// </summary>
        public static void Authenticate(string username, string password, string domain, bool isdomain)
        {
            using (var context = new PrincipalContext(isdomain ? ContextType.Domain : ContextType.Machine, domain))
            {
                if (!context.ValidateCredentials(username, password))
                    throw new AuthenticationException("Invalid user name or password for " + domain + "\\" + username + ".");
            }
        }
    }
}
