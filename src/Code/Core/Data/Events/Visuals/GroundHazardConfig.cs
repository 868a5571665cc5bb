/*
 * Describes hazards spawned during events and turns their per-entry settings into status effects.
 * GroundHazardConfig sets a prefab, a spawn count, a radius, a placement, which teams it affects,
 * and a list of HazardEffectConfig entries. Each entry names an effect type, a value, an element,
 * a linger time and stacking. HazardEffectFactory.Create takes one entry plus a hazard instance id
 * and a source object, and returns the matching status effect with an id that combines the
 * instance id, the type and the element.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.StatusEffects;

namespace Forge.Core.Data.Events
{
    // ═══════════════════════════════════════════════════════════════════════
    // GROUND HAZARD CONFIG
    // ═══════════════════════════════════════════════════════════════════════

    [Serializable]
    public class GroundHazardConfig
    {
        [Header("Identity")]
        [Tooltip("Nome descritivo (usado em debug e logs)")]
        public string HazardName = "Hazard";

        [Tooltip("Prefab do hazard — deve ter componente EnvironmentHazard")]
        public GameObject HazardPrefab;

        [Header("Placement")]
        [Range(1, 20)]
        [Tooltip("Quantidade de instâncias spawnadas")]
        public int Count = 5;

        [Range(0f, 10f)]
        [Tooltip("Raio usado em posicionamentos circulares (ArenaCenter)")]
        public float SpawnRadius = 3f;

        public HazardPlacementType Placement;

        /// <summary>
        /// The defaults target the player's team only.
        /// </summary>
        [Header("Targeting")]
        [Tooltip("Aplica efeitos em unidades do time do jogador")]
        public bool AffectsPlayer = true;

        [Tooltip("Aplica efeitos em unidades inimigas")]
        public bool AffectsEnemy = false;

        [Header("Effects")]
        [Tooltip("StatusEffects aplicados às unidades dentro da zona.\n" +
                 "Cada entrada é um efeito independente e simultâneo.\n\n" +
                 "Lava   → [Damage(Fire,15) + Slow(0.2)]\n" +
                 "Gelo   → [Slow(0.5) + Damage(Water,5)]\n" +
                 "Bênção → [Heal(8) + AttackBoost(0.15)]")]
        public List<HazardEffectConfig> Effects = new List<HazardEffectConfig>();

        /// <summary>
        /// True only when Effects is non-null and holds at least one entry.
        /// </summary>
        public bool HasEffects => Effects != null && Effects.Count > 0;
    }

    // ═══════════════════════════════════════════════════════════════════════
    // HAZARD EFFECT CONFIG
    // Cada entrada mapeia um StatusEffect concreto.
    // ═══════════════════════════════════════════════════════════════════════

    [Serializable]
    public class HazardEffectConfig
    {
        [Tooltip("Tipo de efeito aplicado")]
        public HazardEffectType EffectType;

        [Tooltip("Valor do efeito:\n" +
                 "Damage/Heal → valor por segundo\n" +
                 "Slow → porcentagem (0.3 = 30% mais lento)\n" +
                 "Weakness → redução de ataque (0.2 = -20%)\n" +
                 "AttackBoost → bônus de ataque (0.15 = +15%)\n" +
                 "Root → ignorado (root é sempre 100%)")]
        [Range(0f, 100f)]
        public float Value = 10f;

        [Tooltip("Elemento do efeito (afeta resistências e sinergias)")]
        public ElementType Element;

        [Tooltip("Duração em segundos após sair da zona.\n" +
                 "-1 = remove imediatamente ao sair.\n" +
                 " 3 = efeito persiste 3s após sair da zona.")]
        public float LingerDuration = -1f;

        [Tooltip("Se o efeito pode acumular (múltiplos hazards do mesmo tipo)")]
        public bool CanStack = false;

        /// <summary>
        /// The Inspector clamps MaxStacks to 1–5, and it defaults to 1 alongside CanStack being
        /// off.
        /// </summary>
        [Range(1, 5)]
        public int MaxStacks = 1;

        /// <summary>
        /// Gera um ID estável para rastreamento do efeito.
        /// Inclui o hazardInstanceId para que múltiplos hazards do mesmo tipo
        /// possam acumular sem conflito de ID.
        /// </summary>
        public string GetEffectId(string hazardInstanceId)
            => $"hazard_{hazardInstanceId}_{EffectType}_{Element}";
    }

    // ═══════════════════════════════════════════════════════════════════════
    // HAZARD EFFECT FACTORY
    // Converte HazardEffectConfig → IStatusEffect
    // ═══════════════════════════════════════════════════════════════════════

    public static class HazardEffectFactory
    {
        /// <summary>
        /// Cria o StatusEffect concreto a partir da configuração do hazard.
        /// O ID gerado é estável e único por instância de hazard.
        /// </summary>
        public static IStatusEffect Create(HazardEffectConfig config, string hazardInstanceId, UnityEngine.GameObject source)
        {
            if (config == null) return null;

            // The id depends only on the instance id, the type and the element. So "a1" with Slow
            // gives "hazard_a1_Slow_" followed by the element name, and two entries on one hazard
            // with the same type and element get the same id.
            string id       = config.GetEffectId(hazardInstanceId);
            // Folds every non-positive LingerDuration into -1, so 0 and -1 behave alike, while 3
            // passes through as 3 seconds.
            float  duration = config.LingerDuration <= 0f ? -1f : config.LingerDuration;

            // Maps each type to a constructor. Damage and Burn share one damage-over-time path,
            // and Heal reuses it with the value negated and isBuff true. Slow and Weakness
            // subtract Value from Speed or Attack, AttackBoost adds it to Attack, and Root builds
            // a crowd-control effect that ignores Value. Element reaches only the id, and a type
            // with no branch returns null. For example, Slow with Value 0.3 becomes a Speed
            // modifier of -0.3.
            return config.EffectType switch
            {
                // ── DoT (dano) ────────────────────────────────────────────
                HazardEffectType.Damage or HazardEffectType.Burn =>
                    new DamageOverTimeStatusEffect(
                        id, "Hazard Damage",
                        duration, config.Value, source,
                        isBuff: false),

                // ── DoT (cura) ────────────────────────────────────────────
                HazardEffectType.Heal =>
                    new DamageOverTimeStatusEffect(
                        id, "Hazard Heal",
                        duration, -config.Value, source,
                        isBuff: true),

                // ── Slow ──────────────────────────────────────────────────
                HazardEffectType.Slow =>
                    new StatModifierStatusEffect(
                        id, "Hazard Slow", duration, false,
                        new[] { new StatModData { Stat = Forge.Core.Enums.StatType.Speed, Value = -config.Value } }),

                // ── Weakness ──────────────────────────────────────────────
                HazardEffectType.Weakness =>
                    new StatModifierStatusEffect(
                        id, "Hazard Weakness", duration, false,
                        new[] { new StatModData { Stat = Forge.Core.Enums.StatType.Attack, Value = -config.Value } }),

                // ── AttackBoost ───────────────────────────────────────────
                HazardEffectType.AttackBoost =>
                    new StatModifierStatusEffect(
                        id, "Hazard Attack", duration, true,
                        new[] { new StatModData { Stat = Forge.Core.Enums.StatType.Attack, Value = config.Value } }),

                // ── Root ──────────────────────────────────────────────────
                HazardEffectType.Root =>
                    new CrowdControlStatusEffect(
                        id, "Hazard Root", duration,
                        StatusEffects.CCType.Root),

                _ => null
            };
        }
    }
}
