namespace Forge.Core.Abilities
{
    /// <summary>
    /// Quando uma habilidade é ativada (AbilitySO.Trigger), tratado por UnitAbilityHandler.
    /// </summary>
    public enum AbilityTrigger
    {
        Passive,            // Sempre ativa / aplicada ao entrar (cartas, construções)
        OnBattleStart,      // Início do combate
        OnAttack,           // A cada ataque
        OnAttackCount,      // A cada N ataques (AttackCountThreshold)
        OnCriticalHit,      // Ao acertar um crítico
        OnKill,             // Ao abater um inimigo
        OnDamageTaken,      // Ao receber dano
        OnLowHealth,        // HP abaixo de LowHealthThreshold
        OnDeath,            // Ao morrer
        OnAllyDeath,        // Quando um aliado morre
        OnAbilityCast,      // Quando um aliado usa uma habilidade
        OnHealGiven,        // Ao curar outra unidade
        OnHealReceived,     // Ao ser curado
        Periodic            // A cada PeriodicInterval segundos
    }
}
