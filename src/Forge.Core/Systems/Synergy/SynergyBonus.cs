/*
 * Defines the vocabulary of synergy effects: which stat a bonus changes, whether it applies as a
 * percent or a flat amount, a serializable bonus entry that also says whether it reaches the whole
 * team, and the full lists of effect kinds and of the triggers that fire them.
 */
using System;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Systems.Synergy
{
    public enum SynergyStatType
    {
        Attack,
        Speed,
        CritChance,
        MaxHP,
        Defense,
        DodgeChance,
        ArmorPenetration,
        CritMultiplier
    }

    /// <summary>
    /// Percent is the default mode, being the first member with value zero.
    /// </summary>
    public enum StatBonusMode
    {
        Percent,
        Flat
    }

    /// <summary>
    /// Value is read according to Mode, so the same number is a percentage under Percent and an
    /// absolute amount under Flat; a bonus created with default is a percent bonus to Attack with
    /// Value zero.
    /// </summary>
    [Serializable]
    public struct SynergyStatBonus
    {
        public SynergyStatType StatType;
        public float Value;
        public StatBonusMode Mode;

        [Tooltip("Se falso, o bônus aplica apenas às unidades que possuem a sinergia. Se verdadeiro, aplica a todas as unidades do time.")]
        public bool IsGlobal;
    }

    /// <summary>
    /// All possible effects a synergy can produce in combat.
    /// </summary>
    public enum SynergyEffectType
    {
        StatBonus,
        Regeneration,
        Shield,
        DamageReduction,
        Thorns,
        BonusDamage,
        ArmorPenetration,
        CriticalBonus,
        ExecuteThreshold,
        Burn,
        Poison,
        Bleed,
        Slow,
        Stun,
        Knockback,
        Taunt,
        ManaBoost,
        DodgeBonus,
        ManaCostReduction,
        CooldownReduction,
        ChainEffect,
        AreaEffect,
        OnKillEffect,
        OnCritEffect,
        Lifesteal,
        SpellVamp
    }

    /// <summary>
    /// All possible triggers for combat effects.
    /// </summary>
    public enum SynergyEffectTrigger
    {
        Passive,
        OnBattleStart,
        OnAttack,
        OnHit,
        OnCritical,
        OnKill,
        OnAbilityCast,
        OnLowHealth,
        OnAllyDeath,
        Periodic
    }
}
