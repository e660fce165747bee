using System;

namespace CaldeTia.DataStore.Model
{
    /// <summary>
    /// Base of the stored types. UniqueID is 0 until the store has assigned it.
    /// </summary>
    public class StorableObject : IStorableObject, ICloneable
    {
        public int UniqueID { get; set; }
        public int ParentID { get; set; }
        public string UniqueKey { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime LastUpdateDate { get; set; }

        public bool IsNew()
        {
            return this.UniqueID == 0;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
