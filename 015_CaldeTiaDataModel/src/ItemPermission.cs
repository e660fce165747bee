/*
 * One permission entry that ties a target and a named principal to seven boolean rights. Full()
 * builds an entry with every right granted.
 */
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class ItemPermission : StorableObject
    {
        public PermissionTargetType Target { get; set; }
        public int DomainId { get; set; }
        public string ExtendedName { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public PermissionEntryType EntryType { get; set; }
        public bool View { get; set; }
        public bool Edit { get; set; }
        public bool StopStart { get; set; }
        public bool Restore { get; set; }
        public bool BackupNow { get; set; }
        public bool AddNew { get; set; }
        public bool Manage { get; set; }

        /// <summary>
        /// Sets all seven rights to true. Target, DomainId, the name fields and EntryType stay at
        /// their defaults, so the caller still has to say whom the entry applies to.
        /// </summary>
        public static ItemPermission Full()
        {
            return new ItemPermission()
            {
                View = true,
                Restore = true,
                StopStart = true,
                AddNew = true,
                Edit = true,
                Manage = true,
                BackupNow = true
            };
        }

    }
}
