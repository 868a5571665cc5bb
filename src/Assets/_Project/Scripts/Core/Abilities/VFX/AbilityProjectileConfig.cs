using System;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Abilities.VFX
{
    /// <summary>
    /// Parâmetros de um disparo de AbilityProjectile (ataque básico à distância do UnitCombatHandler
    /// ou ProjectileEffect de habilidade). Montado por quem dispara e lido pelo projétil a cada frame;
    /// o projétil pode alterar campos durante o voo (ex.: desliga IsHoming depois do primeiro alvo perfurado).
    /// Os padrões são os mesmos do ProjectileEffect.
    /// </summary>
    [Serializable]
    public class AbilityProjectileConfig
    {
        [Header("═══ ORIGEM / ALVO ═══")]
        public UnitEntity Caster;
        public UnitEntity Target;
        [Tooltip("Ponto de mira quando não há alvo (Vector3.zero = sem ponto).")]
        public Vector3 TargetPosition;
        public Vector3 Direction = Vector3.forward;

        [Header("═══ MOVIMENTO ═══")]
        public float Speed = 15f;
        public bool IsHoming = true;
        public float HomingStrength = 10f;

        [Header("═══ DANO / CURA ═══")]
        public float Damage;
        [Tooltip("Cura aliados em vez de causar dano a inimigos.")]
        public bool IsHeal;
        public ElementType Element = ElementType.Physical;
        public bool ApplyElementalDamage = true;
        public float TargetMaxHPScaling;
        public float CasterMaxHPScaling;

        [Header("═══ CRÍTICO ═══")]
        public bool CanCrit = true;
        [Range(0f, 1f)] public float CritChance;
        public float CritMultiplier = 1.5f;

        [Header("═══ PERFURAÇÃO ═══")]
        public bool IsPiercing;
        public int MaxPierceTargets = 3;
        [Range(0f, 1f)] public float PierceDamageReduction = 0.15f;

        [Header("═══ EXPLOSÃO ═══")]
        public bool ExplodeOnImpact;
        public float ExplosionRadius = 2f;
        [Range(0f, 1f)] public float ExplosionDamagePercent = 0.5f;

        [Header("═══ STATUS ═══")]
        public bool ApplyStatus;
        public StatusType StatusType = StatusType.Slow;
        public float StatusValue = 0.3f;
        public float StatusDuration = 2f;
        [Range(0f, 1f)] public float StatusChance = 1f;

        /// <summary>Chamado a cada acerto (e ao chegar ao ponto quando o alvo morreu no caminho).</summary>
        [NonSerialized] public Action OnHitCallback;
    }
}
