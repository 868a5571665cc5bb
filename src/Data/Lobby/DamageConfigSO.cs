using UnityEngine;

namespace Forge.Core.Data.Lobby
{
    /// <summary>
    /// Configuração de dano dos adversários.
    /// Crie via: Assets > Create > Forge > Lobby > Damage Config
    /// </summary>
    [CreateAssetMenu(fileName = "DamageConfig", menuName = "Forge/Lobby/Damage Config")]
    public class DamageConfigSO : ScriptableObject
    {
        [Header("═══ BASE DAMAGE ═══")]
        [Tooltip("Dano base por derrota (independente de unidades)")]
        public int BaseDamage;

        [Tooltip("Dano por unidade viva do vencedor")]
        public int DamagePerUnit = 1;

        [Header("═══ SCALING ═══")]
        [Tooltip("Dano extra por round (a cada X rounds)")]
        public int RoundScalingInterval = 10;

        [Tooltip("Dano extra adicionado por intervalo")]
        public int RoundScalingDamage = 1;

        [Header("═══ CAPS ═══")]
        [Tooltip("Dano mínimo por derrota")]
        public int MinDamage = 1;

        [Tooltip("Dano máximo por derrota")]
        public int MaxDamage = 99;

        /// <summary>
        /// Calcula o dano final baseado em unidades e round.
        /// </summary>
        public int CalculateDamage(int survivingUnits, int currentRound)
        {
            int damage = BaseDamage;
            
            // Dano por unidade viva
            damage += survivingUnits * DamagePerUnit;
            
            // Scaling por round
            if (RoundScalingInterval > 0 && currentRound > 0)
            {
                int bonusIntervals = currentRound / RoundScalingInterval;
                damage += bonusIntervals * RoundScalingDamage;
            }
            
            // Aplica caps
            return Mathf.Clamp(damage, MinDamage, MaxDamage);
        }
    }
}
