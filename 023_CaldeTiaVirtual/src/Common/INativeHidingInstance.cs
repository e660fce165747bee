namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// A wrapper that keeps the hypervisor's own object (a vSphere view, a WMI object, a scope)
    /// behind it.
    /// </summary>
    public interface INativeHidingInstance
    {
        object GetHiddenNativeInstance();
    }
}
