/*
 * Names the points at which a plugin can be activated. SystemReserved is the only negative value,
 * and OnAgentStartup, at 0, is the default.
 */
namespace CaldeTia.DataModel.Agents
{
    public enum PluginActivationModeEnum
    {
        SystemReserved = -1,
        OnAgentStartup = 0,
        SelfAware = 1,
        OnBeforeMachineBackup = 2,
        OnPrepareForAction = 3,
        OnMachineBackup = 4,
        OnEndAction = 5,
        OnAfterMachineBackup = 6,
        OnAgentShutDown = 7,
        ByUser = 8
    }
}
