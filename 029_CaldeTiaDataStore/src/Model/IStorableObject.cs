using System;

namespace CaldeTia.DataStore.Model
{
    /// <summary>
    /// What the store needs of an object: its key within its type, the key of its parent and its dates.
    /// </summary>
    public interface IStorableObject
    {
        int UniqueID { get; set; }
        int ParentID { get; set; }
        string UniqueKey { get; set; }
        DateTime CreationDate { get; set; }
        DateTime LastUpdateDate { get; set; }
    }
}
