/*
 * Holds tuning values for attack timing, movement, role behaviour, targeting and cleanup as a
 * ScriptableObject asset, and derives attack cadence from them. An attack's duration is the sum of
 * its windup, hit and recovery. GetAttackInterval adds to that a base wait that attack speed
 * shrinks. GetAggroMultiplier maps a role to a range multiplier, mixing two tunable fields with
 * fixed values. The three context-menu presets overwrite only the attack timing fields and
 * DisengagePause, leaving every other setting as it was.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Combat
{
    /// <summary>
    /// Adds the asset to the editor's Create menu; each asset is a separate set of values, so
    /// several tunings can exist side by side.
    /// </summary>
    [CreateAssetMenu(fileName = "CombatTimingConfig", menuName = "Forge/Combat/Timing Config")]
    public class CombatTimingConfig : ScriptableObject
    {
        /// <summary>
        /// With the default fields this is 0.35 + 0.5 + 0.4 = 1.25 seconds, recomputed on each read
        /// so inspector edits apply at once.
        /// </summary>
        public float MeleeAttackDuration => MeleeWindup + MeleeHitDuration + MeleeRecovery;

        /// <summary>
        /// Defaults give 0.3 + 0.4 + 0.35 = 1.05 seconds.
        /// </summary>
        public float RangedAttackDuration => RangedWindup + RangedHitDuration + RangedRecovery;

        /// <summary>
        /// Seconds from one attack start to the next: the fixed swing duration plus a wait that
        /// attack speed divides; the swing itself is never sped up.
        /// </summary>
        public float GetAttackInterval(bool isRanged, float attackSpeed)
        {
            float baseDuration = isRanged ? RangedAttackDuration : MeleeAttackDuration;
            var baseWait = isRanged ? RangedBaseWait : MeleeBaseWait;
            // Speeds below 0.1, including zero or negative, count as 0.1, which avoids division by
            // zero and caps the wait at ten times the base. Melee at speed 2 gives 1.25 + 1.0 / 2
            // = 1.75; speed 0 gives 1.25 + 10 = 11.25.
            var modifiedWait = baseWait / Mathf.Max(0.1f, attackSpeed);
            
            return baseDuration + modifiedWait;
        }

        /// <summary>
        /// Only Frontline and Backline read tunable fields; Midline is fixed at 1.2, and Assassin
        /// and any unlisted role get 1.0.
        /// </summary>
        public float GetAggroMultiplier(CombatRole role)
        {
            return role switch
            {
                CombatRole.Frontline => FrontlineAggroMultiplier,
                CombatRole.Midline => 1.2f,
                CombatRole.Backline => BacklineAggroMultiplier,
                CombatRole.Assassin => 1.0f,
                _ => 1.0f
            };
        }

        #region Melee Timing

        /// <summary>
        /// Range only bounds the inspector sliders; assignments from code, such as the presets
        /// below, are not clamped.
        /// </summary>
        [Header("═══ MELEE ATTACK TIMING ═══")]
        [Tooltip("Tempo de preparação antes do golpe")]
        [Range(0.1f, 1f)] public float MeleeWindup = 0.35f;
        
        [Tooltip("Duração do momento de impacto")]
        [Range(0.1f, 1f)] public float MeleeHitDuration = 0.5f;
        
        [Tooltip("Tempo de recuperação após o golpe")]
        [Range(0.1f, 1f)] public float MeleeRecovery = 0.4f;
        
        [Tooltip("Espera base entre ataques (modificada por Attack Speed)")]
        [Range(0.5f, 2f)] public float MeleeBaseWait = 1.0f;

        #endregion

        #region Ranged Timing

        [Header("═══ RANGED ATTACK TIMING ═══")]
        [Tooltip("Tempo de preparação antes do disparo")]
        [Range(0.1f, 1f)] public float RangedWindup = 0.3f;
        
        [Tooltip("Duração do momento de disparo")]
        [Range(0.1f, 1f)] public float RangedHitDuration = 0.4f;
        
        [Tooltip("Tempo de recuperação após o disparo")]
        [Range(0.1f, 1f)] public float RangedRecovery = 0.35f;
        
        [Tooltip("Espera base entre disparos")]
        [Range(0.5f, 2f)] public float RangedBaseWait = 0.8f;

        #endregion

        #region Movement

        /// <summary>
        /// Nothing in this class reads the movement, state, role, targeting or cleanup values.
        /// </summary>
        [Header("═══ MARCH SPEED ═══")]
        [Tooltip("Velocidade de marcha durante IntroBattle")]
        [Range(1f, 8f)] public float MarchSpeed = 4.0f;
        
        [Tooltip("Velocidade inicial de aproximação no combate (% da velocidade normal)")]
        [Range(0.3f, 1f)] public float InitialApproachSpeedMultiplier = 0.85f;
        
        [Tooltip("Tempo em segundos com velocidade reduzida no início")]
        [Range(0f, 3f)] public float SlowApproachDuration = 0.6f;

        #endregion

        #region State Timing

        [Header("═══ STATE TRANSITIONS ═══")]
        [Tooltip("Pausa quando o alvo morre antes de procurar novo")]
        [Range(0f, 1f)] public float DisengagePause = 0.35f;
        
        [Tooltip("Tempo mínimo em Lock-In antes de poder sair")]
        [Range(0f, 1f)] public float LockInMinDuration = 0.5f;
        
        [Tooltip("Tempo de stagger quando leva hit")]
        [Range(0f, 0.3f)] public float HitStaggerDuration = 0.1f;

        #endregion

        #region AI Behavior

        [Header("═══ ROLE BEHAVIOR ═══")]
        [Tooltip("Multiplicador de range para Frontline iniciar engajamento")]
        [Range(1f, 3f)] public float FrontlineAggroMultiplier = 1.5f;
        
        [Tooltip("Multiplicador de range para Backline iniciar engajamento")]
        [Range(0.8f, 1.2f)] public float BacklineAggroMultiplier = 1.0f;
        
        [Tooltip("Distância que Assassin ignora frontline")]
        [Range(2f, 8f)] public float AssassinIgnoreDistance = 4f;
        
        [Tooltip("Distância mínima de recuo para Backline")]
        [Range(1f, 5f)] public float BacklineRetreatDistance = 2f;

        [Header("═══ TARGETING ═══")]
        [Tooltip("Tempo mínimo mantendo mesmo alvo")]
        [Range(0.5f, 3f)] public float StickyTargetDuration = 1.5f;
        
        [Tooltip("Fator de threat necessário para forçar troca de alvo")]
        [Range(1.2f, 2f)] public float TargetSwitchThreatThreshold = 1.5f;

        #endregion

        #region Cleanup

        [Header("═══ CLEANUP PHASE ═══")]
        [Tooltip("Unidades restantes para entrar em Cleanup")]
        [Range(1, 4)] public int CleanupThreshold = 2;
        
        [Tooltip("Multiplicador de velocidade em Cleanup")]
        [Range(1f, 1.5f)] public float CleanupSpeedMultiplier = 1.2f;

        #endregion

        #region Presets

        /// <summary>
        /// Runnable from the asset's inspector menu; it shortens every phase, so melee duration
        /// drops to 0.2 + 0.3 + 0.25 = 0.75 seconds.
        /// </summary>
        [ContextMenu("Apply Fast Preset")]
        public void ApplyFastPreset()
        {
            MeleeWindup = 0.2f;
            MeleeHitDuration = 0.3f;
            MeleeRecovery = 0.25f;
            MeleeBaseWait = 0.5f;
            
            RangedWindup = 0.15f;
            RangedHitDuration = 0.25f;
            RangedRecovery = 0.2f;
            RangedBaseWait = 0.4f;
            
            DisengagePause = 0.2f;
        }

        /// <summary>
        /// Lengthens every phase; melee duration becomes 0.5 + 0.6 + 0.5 = 1.6 seconds.
        /// </summary>
        [ContextMenu("Apply Cinematic Preset")]
        public void ApplyCinematicPreset()
        {
            MeleeWindup = 0.5f;
            MeleeHitDuration = 0.6f;
            MeleeRecovery = 0.5f;
            MeleeBaseWait = 1.2f;
            
            RangedWindup = 0.4f;
            RangedHitDuration = 0.5f;
            RangedRecovery = 0.45f;
            RangedBaseWait = 1f;
            
            DisengagePause = 0.5f;
        }

        /// <summary>
        /// Writes the same values the fields start with, restoring the defaults for attack timing
        /// and DisengagePause only.
        /// </summary>
        [ContextMenu("Apply Balanced Preset")]
        public void ApplyBalancedPreset()
        {
            MeleeWindup = 0.35f;
            MeleeHitDuration = 0.5f;
            MeleeRecovery = 0.4f;
            MeleeBaseWait = 1.0f;
            
            RangedWindup = 0.3f;
            RangedHitDuration = 0.4f;
            RangedRecovery = 0.35f;
            RangedBaseWait = 0.8f;
            
            DisengagePause = 0.35f;
        }

        #endregion
    }
}
