namespace Forge.Core.Enums
{
    /// <summary>
    /// Como o jogador escolhe o conselheiro antes da run (HonorDifficultyConfigSO.PreRunMode).
    /// RandomSelection: painel clássico de seleção de advisor (AdvisorSelectionUI, "ui_coach_mode_random").
    /// DraftSelection: draft de advisor e sinergias (DraftSelectionUI, "ui_coach_mode_draft").
    /// </summary>
    public enum PreRunMode
    {
        RandomSelection,
        DraftSelection
    }
}
