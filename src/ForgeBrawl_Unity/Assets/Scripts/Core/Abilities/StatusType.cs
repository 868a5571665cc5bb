namespace Forge.Core.Abilities
{
    /// <summary>
    /// Tipo de um status effect (IStatusEffect.StatusType): escolhe a classe criada por ApplyStatusEffect,
    /// o VFX "vfx_status_{tipo}" e a cor em StatusEffectVFXSystem.
    /// None é o valor dos efeitos sem tipo próprio (buffs/debuffs genéricos de stats),
    /// que caem no fallback dourado/roxo de GetStatusColorHDR.
    /// </summary>
    public enum StatusType
    {
        None,

        // Dano/cura ao longo do tempo
        Burn,
        Poison,
        Bleed,
        Regeneration,

        // Modificadores de atributos
        Slow,
        SpeedBoost,
        AttackBoost,
        Weakness,
        Vulnerable,
        Berserk,

        // Controle
        Stun,
        Freeze,
        Root,
        Silence,
        Charm,
        Taunt,
        Marked,

        // Defesa e estados especiais
        Shield,
        Reflect,
        Lifesteal,
        Flying,
        Invisibility,
        Intangible
    }
}
