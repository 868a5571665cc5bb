using System;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    /// <summary>
    /// Classe base para efeitos de status (Buffs/Debuffs/DoTs).
    /// </summary>
    [Serializable]
    public abstract class StatusEffectBase : IStatusEffect
    {
        [SerializeField] protected string _effectId;
        [SerializeField] protected StatusType _statusType;
        [SerializeField] protected string _displayName;
        [SerializeField] protected int _maxStacks = 1;
        [SerializeField] protected float _duration = -1f; // -1 = permanente
        [SerializeField] protected bool _isBuff = true;
        [SerializeField] protected bool _canStack;

        protected int _currentStacks = 1;
        protected float _remainingDuration;

        public GameObject Source { get; set; }
        public string EffectId => _effectId;
        public StatusType StatusType
        {
            get => _statusType;
            set => _statusType = value;
        }
        public string DisplayName => _displayName;
        public bool CanStack => _canStack;
        public int MaxStacks => _maxStacks;
        public bool IsBuff => _isBuff;
        public int CurrentStacks
        {
            get => _currentStacks;
            set => _currentStacks = Mathf.Clamp(value, 0, _maxStacks);
        }
        public float RemainingDuration
        {
            get => _remainingDuration;
            set => _remainingDuration = value;
        }

        public StatusEffectBase()
        {
        }

        protected StatusEffectBase(string effectId, string displayName, float duration, bool isBuff)
        {
            _effectId = effectId;
            _displayName = displayName;
            _duration = duration;
            _isBuff = isBuff;
        }

        /// <summary>
        /// Chamado quando o efeito é aplicado.
        /// </summary>
        public virtual void OnApply(UnitEntity target)
        {
            _remainingDuration = _duration;
            _currentStacks = 1;
        }

        /// <summary>
        /// Chamado a cada tick (turno ou frame).
        /// </summary>
        public virtual void OnTick(UnitEntity target, float deltaTime)
        {
            // Implementar em subclasses específicas
        }

        /// <summary>
        /// Chamado quando o efeito é removido.
        /// </summary>
        public virtual void OnRemove(UnitEntity target)
        {
            _currentStacks = 0;
        }

        /// <summary>
        /// Chamado quando um stack adicional é aplicado.
        /// </summary>
        public virtual void OnStackAdded(UnitEntity target, int newStacks)
        {
            _currentStacks = Mathf.Min(_currentStacks + newStacks, _maxStacks);
            if (_duration > 0) _remainingDuration = _duration; // Refresh duration
        }

        /// <summary>
        /// Retorna se o efeito é permanente.
        /// </summary>
        public bool IsPermanent => _duration < 0;

        /// <summary>
        /// Retorna se o efeito expirou.
        /// </summary>
        public bool IsExpired => !IsPermanent && _remainingDuration <= 0;

        /// <summary>
        /// Retorna modificadores de atributos de status.
        /// </summary>
        public virtual float GetStatModifier(Enums.StatType statType)
        {
            return 0f;
        }
    }
}
