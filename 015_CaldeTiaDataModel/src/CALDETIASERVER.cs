/*
 * A storable server record that adds a name and an address to what StorableObject provides; both
 * strings stay null until set.
 */
namespace CaldeTia.DataModel
{
    using System;

    using CaldeTia.DataStore.Model;

    public class CaldeTiaServer : StorableObject
    {
        #region Properties
        public String Name { get; set; }
        public String Address { get; set; }
        #endregion
    }
}
