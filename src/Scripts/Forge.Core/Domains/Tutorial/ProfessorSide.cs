namespace Forge.Core.Domains.Tutorial
{
    /// <summary>
    /// Which side of the screen the professor sprite appears on (TutorialStepSO.ProfessorPosition).
    /// </summary>
    public enum ProfessorSide
    {
        /// <summary>
        /// Left is 0, so an unset ProfessorSide field means Left.
        /// </summary>
        Left,
        Right
    }
}
