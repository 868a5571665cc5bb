namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Efeito de uma relíquia ou bênção do oráculo (RelicEffect.Type).
    /// Somado por HonorEventSystem (GetTotalStatBonus / GetTotalEffectValue).
    /// </summary>
    public enum RelicEffectType
    {
        // ═══ BÔNUS DE ATRIBUTOS ═══
        BonusAttack,
        BonusDefense,
        BonusHealth,
        BonusSpeed,
        BonusCritChance,
        BonusCritDamage,
        BonusDodgeChance,

        // ═══ COMBATE ═══
        StartWithShield,
        LifeStealOnHit,
        HealAllyOnKill,
        AOEDamageOnDeath,
        IncreaseExecuteThreshold,
        IncreaseReflectDamage,
        IncreaseShieldAbsorption,
        BurnDurationMultiplier,
        SlowStackIncrease,

        // ═══ ECONOMIA ═══
        BonusInterestCap,
        FreeRerollPerRound,

        // ═══ MODO HONRA ═══
        ExtraOracleChoice,
        ExtraSealCapacity,
        ReduceSealDamage,

        // ═══ MALDIÇÕES ═══
        ReduceAttack,
        ReduceMaxHP,
        IncreaseDamageTaken
    }
}
