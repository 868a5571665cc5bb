/*
 * Keeps the combat feedback tuning in one asset, reached through a static Instance: hit stop,
 * camera shake, slow motion, animation timings, scale pulses and screen flashes. Instance is set
 * whenever an asset of this type is enabled. It stays null until one is loaded, and if several
 * exist it points at the most recently enabled one. The two helpers pick the tier value for a
 * HitIntensity and scale it by GlobalJuiceMultiplier; every other field is read as stored.
 */
using UnityEngine;

namespace Forge.Core.Data
{
    /// <summary>
    /// Configuração global de "juice" do sistema de combate de turnos.
    /// Crie via: Assets > Create > Forge > Juice Config
    /// </summary>
    [CreateAssetMenu(fileName = "JuiceConfig", menuName = "Forge/Juice Config")]
    public class JuiceConfig : ScriptableObject
    {
        // ═══════════════════════════════════════════════════
        // SINGLETON STATIC ACCESS
        // ═══════════════════════════════════════════════════

        public static JuiceConfig Instance { get; private set; }

        /// <summary>
        /// Unity calls OnEnable when the asset is loaded, so the singleton is assigned without
        /// needing any scene object.
        /// </summary>
        private void OnEnable()
        {
            Instance = this;
        }

        // ═══════════════════════════════════════════════════
        // GLOBAL SETTINGS
        // ═══════════════════════════════════════════════════

        [Header("═══ GLOBAL SETTINGS ═══")]
        [Range(0f, 2f)]
        public float GlobalJuiceMultiplier = 1f;

        // ═══════════════════════════════════════════════════
        // HIT STOP
        // ═══════════════════════════════════════════════════

        [Header("═══ HIT STOP ═══")]
        public float LightHitStopDuration = 0.04f;
        public float MediumHitStopDuration = 0.08f;
        public float HeavyHitStopDuration = 0.12f;
        public float CriticalHitStopDuration = 0.18f;

        // ═══════════════════════════════════════════════════
        // SHAKE
        // ═══════════════════════════════════════════════════

        [Header("═══ CAMERA SHAKE ═══")]
        public float LightShakeTrauma = 0.1f;
        public float MediumShakeTrauma = 0.2f;
        public float HeavyShakeTrauma = 0.35f;
        public float CriticalShakeTrauma = 0.5f;

        // ═══════════════════════════════════════════════════
        // SLOW MOTION
        // ═══════════════════════════════════════════════════

        [Header("═══ SLOW MOTION ═══")]
        public float CriticalSlowScale = 0.12f;
        public float CriticalSlowDuration = 0.2f;
        public float DeathSlowScale = 0.08f;
        public float DeathSlowDuration = 0.35f;

        // ═══════════════════════════════════════════════════
        // TIMING ADJUSTMENTS
        // ═══════════════════════════════════════════════════

        [Header("═══ ANIMATION TIMINGS ═══")]
        public float AttackAnticipationDuration = 0.06f;
        public float AttackStrikeDuration = 0.08f;
        public float AttackRecoveryDuration = 0.25f;

        // ═══════════════════════════════════════════════════
        // SCALE MULTIPLIERS
        // ═══════════════════════════════════════════════════

        [Header("═══ SCALE MULTIPLIERS ═══")]
        public float AnticipationScale = 0.85f;
        public float ImpactStretchScale = 1.25f;
        public float AbsorptionPulseScale = 1.35f;
        public float EvolutionExplosionScale = 2.2f;

        // ═══════════════════════════════════════════════════
        // FLASH
        // ═══════════════════════════════════════════════════

        [Header("═══ SCREEN EFFECTS ═══")]
        public float FlashDuration = 0.1f;
        public float DamageFlashIntensity = 0.3f;
        public float CriticalFlashIntensity = 0.5f;

        // ═══════════════════════════════════════════════════
        // HELPER METHODS
        // ═══════════════════════════════════════════════════

        public float GetHitStopDuration(HitIntensity intensity)
        {
            // Any HitIntensity value without its own case falls back to the Light duration rather
            // than throwing.
            float baseDuration = intensity switch
            {
                HitIntensity.Light => LightHitStopDuration,
                HitIntensity.Medium => MediumHitStopDuration,
                HitIntensity.Heavy => HeavyHitStopDuration,
                HitIntensity.Critical => CriticalHitStopDuration,
                _ => LightHitStopDuration
            };
            // The multiplier scales the chosen tier: Heavy 0.12 at multiplier 0.5 gives 0.06, and
            // a multiplier of 0 yields 0 for every tier.
            return baseDuration * GlobalJuiceMultiplier;
        }

        public float GetShakeTrauma(HitIntensity intensity)
        {
            // Unknown intensities fall back to the Light trauma, mirroring the hit stop lookup.
            float baseTrauma = intensity switch
            {
                HitIntensity.Light => LightShakeTrauma,
                HitIntensity.Medium => MediumShakeTrauma,
                HitIntensity.Heavy => HeavyShakeTrauma,
                HitIntensity.Critical => CriticalShakeTrauma,
                _ => LightShakeTrauma
            };
            // Same scaling as hit stop: Critical 0.5 at the maximum multiplier of 2 gives a trauma
            // of 1.0.
            return baseTrauma * GlobalJuiceMultiplier;
        }
    }
}
