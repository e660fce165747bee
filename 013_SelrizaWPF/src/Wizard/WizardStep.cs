namespace Selriza.WPF.Wizard
{
    /// <summary>
    /// One step of a wizard chain, handed to the chain's change and display handlers.
    /// </summary>
    public class WizardStep
    {
    }

    /// <summary>
    /// The chain's data passed along with a change.
    /// </summary>
    public class WizardChainEventData
    {
    }
}
