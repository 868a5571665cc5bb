namespace Forge.Core.Enums
{
    /// <summary>
    /// Fases do loop de jogo, na ordem em que o GameLoopManager as percorre:
    /// None (antes da partida) → AdvisorSelection (Honra/Ranked) → OracleEvent (ondas de oráculo)
    /// → Shopping → Setup → BattleIntro → Combat → Resolution → RelicSelection → próxima onda, ou GameOver.
    /// Gravada no save da run (RunSaveData.CurrentPhase).
    /// </summary>
    public enum GamePhase
    {
        None,
        AdvisorSelection,
        OracleEvent,
        Shopping,
        Setup,
        BattleIntro,
        Combat,
        Resolution,
        RelicSelection,
        GameOver
    }
}
