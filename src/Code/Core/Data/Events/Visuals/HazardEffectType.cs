namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Efeito aplicado a quem está dentro de um hazard (HazardEffectConfig.EffectType),
    /// convertido em StatusEffect por HazardEffectFactory.
    /// </summary>
    public enum HazardEffectType
    {
        Damage,
        Burn,
        Heal,
        Slow,
        Weakness,
        AttackBoost,
        Root
    }
}
