/*
 * Wizard chain event signatures: change handlers also receive chain data, display handlers only
 * the step.
 */
namespace Selriza.WPF.Wizard
{
    public delegate void WizardChainChangeEventHandler(WizardChainEventData data, WizardStep step);

    public delegate void WizardChainDisplayEventHandler(WizardStep step);
}
