namespace CaldeTia.Virtual.Common
{
    public enum VirtualMachineSearchMode
    {
        ByName,
        UniqueId
    }

    public enum CreateResult
    {
        Failed,
        CreatedFinal,
        CreatedRequiresRealization
    }

    /// <summary>
    /// Return codes of the Hyper-V WMI methods.
    /// </summary>
    public enum ReturnValue
    {
        Completed = 0,
        JobStarted = 4096
    }

    /// <summary>
    /// States of a Hyper-V WMI job (CIM_ConcreteJob.JobState).
    /// </summary>
    public enum JobState : ushort
    {
        Completed = 7,
        Terminated = 8,
        Killed = 9,
        Exception = 10,
        CompletedWithWarnings = 32768
    }
}
