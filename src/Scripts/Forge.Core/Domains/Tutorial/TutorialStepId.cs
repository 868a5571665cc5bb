namespace Forge.Core.Domains.Tutorial
{
    /// <summary>
    /// Identifier of a tutorial step (TutorialStepSO.StepId).
    /// None is reported by TutorialManager.CurrentStepId when no step is active;
    /// no other id is referenced by the code.
    /// </summary>
    public enum TutorialStepId
    {
        /// <summary>
        /// Value 0, the default of any TutorialStepId field left unset.
        /// </summary>
        None
    }
}
