using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represent a system wide task that runs at a given time
    /// </summary>
    public class SystemTask : StorableObject
    {
    } 
}
