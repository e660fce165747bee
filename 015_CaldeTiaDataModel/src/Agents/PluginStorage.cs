/*
 * Lists plugin storage kinds. None is 0 and is the default value.
 */
namespace CaldeTia.DataModel.Agents
{
    public enum PluginStorage
    {
        None = 0,
        Named = 1,
        Default = 2,
        Remote = 3,
        Flat = 4
    }
}
