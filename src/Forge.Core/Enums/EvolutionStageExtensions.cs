namespace Forge.Core.Enums
{
    /// <summary>
    /// Regras de progressão e multiplicadores por estágio, chamadas como membros de EvolutionStage.
    /// </summary>
    public static class EvolutionStageExtensions
    {
        /// <summary>
        /// Multiplicador de poder por estágio (Baby 1.0, Child 1.4, Adult 1.8, Ultimate 2.3, Mega 3.0) —
        /// a mesma tabela que a IA usa para estimar força (AIBrain.GetStageMultiplier, LobbyPlayerData).
        /// </summary>
        public static float GetStatMultiplier(this EvolutionStage stage)
        {
            switch (stage)
            {
                case EvolutionStage.Baby: return 1f;
                case EvolutionStage.Child: return 1.4f;
                case EvolutionStage.Adult: return 1.8f;
                case EvolutionStage.Ultimate: return 2.3f;
                case EvolutionStage.Mega: return 3f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Multiplicador de HP por estágio. Igual ao de stats: a estimativa de poder da IA
        /// multiplica (HP + ATK * 5) pelo mesmo fator e o card da loja mostra HP e ATK com GetStatMultiplier.
        /// </summary>
        public static float GetHealthMultiplier(this EvolutionStage stage)
        {
            return stage.GetStatMultiplier();
        }

        /// <summary>
        /// Defesa plana somada à base do UnitStatsSO: +3 por estágio acima de Baby
        /// (mesma escala do bônus plano por absorção, StatModifierCalculator.DEF_PER_ABSORPTION).
        /// </summary>
        public static float GetBaseDefenseBonus(this EvolutionStage stage)
        {
            switch (stage)
            {
                case EvolutionStage.Child: return 3f;
                case EvolutionStage.Adult: return 6f;
                case EvolutionStage.Ultimate: return 9f;
                case EvolutionStage.Mega: return 12f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Ainda há um estágio acima (Mega é o último).
        /// </summary>
        public static bool CanEvolve(this EvolutionStage stage)
        {
            return stage < EvolutionStage.Mega;
        }

        /// <summary>
        /// Próximo estágio; Mega permanece Mega.
        /// </summary>
        public static EvolutionStage GetNextStage(this EvolutionStage stage)
        {
            if (stage < EvolutionStage.Baby) return EvolutionStage.Baby;
            if (stage >= EvolutionStage.Mega) return EvolutionStage.Mega;
            return stage + 1;
        }

        /// <summary>
        /// Nome exibido do estágio (como nos textos da loja: "Estágio Adulto (★★★)").
        /// </summary>
        public static string GetStageName(this EvolutionStage stage)
        {
            switch (stage)
            {
                case EvolutionStage.Baby: return "Baby";
                case EvolutionStage.Child: return "Child";
                case EvolutionStage.Adult: return "Adulto";
                case EvolutionStage.Ultimate: return "Ultimate";
                case EvolutionStage.Mega: return "Mega";
                default: return stage.ToString();
            }
        }
    }
}
