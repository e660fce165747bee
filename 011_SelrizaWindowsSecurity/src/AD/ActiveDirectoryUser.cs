/*
 * Plain data record of a directory user: names, email, description and the list of groups the user
 * belongs to.
 */
using System.Collections.Generic;

namespace Selriza.Windows.Security.AD
{
    public class ActiveDirectoryUser
    {
        public string Name { get; set; }

        public string UserName { get; set; }

        public string Email { get; set; }

        public string Description { get; set; }

        public List<ActiveDirectoryGroup> Groups { get; set; }
    }
}
