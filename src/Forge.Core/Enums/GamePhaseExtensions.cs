namespace Forge.Core.Enums
{
    /// <summary>
    /// Regras de cada fase, chamadas como membros de GamePhase
    /// (ex: GameLoopManager.Instance.CurrentPhase.AllowsDrag()).
    /// </summary>
    public static class GamePhaseExtensions
    {
        /// <summary>
        /// Loja ou Setup: o jogador monta o time. Fora delas os tooltips de unidade se escondem.
        /// </summary>
        public static bool IsPreparationPhase(this GamePhase phase)
        {
            return phase == GamePhase.Shopping || phase == GamePhase.Setup;
        }

        /// <summary>
        /// Combate em andamento: a IA das unidades age (movimento, ataques, habilidades).
        /// A BattleIntro é só a coreografia de entrada, ainda sem combate.
        /// </summary>
        public static bool IsCombatActive(this GamePhase phase)
        {
            return phase == GamePhase.Combat;
        }

        /// <summary>
        /// Unidades e construções do tabuleiro podem ser arrastadas
        /// (reposicionar, fundir, vender, devolver à mão): Loja e Setup.
        /// </summary>
        public static bool AllowsDrag(this GamePhase phase)
        {
            return phase == GamePhase.Shopping || phase == GamePhase.Setup;
        }
    }
}
