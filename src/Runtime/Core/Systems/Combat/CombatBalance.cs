namespace Forge.Core.Systems.Combat
{
    /// <summary>
    /// Extensões para CombatPhase com lógica de balanceamento.
    /// </summary>
    public static class CombatPhaseExtensions
    {
        /// <summary>
        /// Verifica se a fase permite movimento.
        /// </summary>
        public static bool AllowsMovement(this CombatPhase phase)
        {
            return phase == CombatPhase.Engagement || 
                   phase == CombatPhase.Combat || 
                   phase == CombatPhase.Cleanup;
        }

        /// <summary>
        /// Verifica se a fase permite ataque.
        /// </summary>
        public static bool AllowsAttacking(this CombatPhase phase)
        {
            return phase == CombatPhase.Engagement || 
                   phase == CombatPhase.Combat || 
                   phase == CombatPhase.Cleanup;
        }

        /// <summary>
        /// Verifica se a fase está ativa (entidades participando).
        /// </summary>
        public static bool IsActive(this CombatPhase phase)
        {
            return phase == CombatPhase.Engagement || 
                   phase == CombatPhase.Combat || 
                   phase == CombatPhase.Cleanup;
        }

        /// <summary>
        /// Retorna o multiplicador de velocidade para a fase.
        /// </summary>
        public static float GetSpeedMultiplier(this CombatPhase phase)
        {
            return phase switch
            {
                CombatPhase.Engagement => 1.0f,
                CombatPhase.Combat => 1.0f,
                CombatPhase.Cleanup => 1.2f,
                _ => 0f
            };
        }

        /// <summary>
        /// Retorna o nome para exibição na UI.
        /// </summary>
        public static string GetDisplayName(this CombatPhase phase)
        {
            return phase switch
            {
                CombatPhase.Idle => "Aguardando",
                CombatPhase.Engagement => "Engajamento",
                CombatPhase.Combat => "Combate",
                CombatPhase.Cleanup => "Finalização",
                CombatPhase.Ended => "Encerrado",
                _ => "Desconhecido"
            };
        }
    }
}
