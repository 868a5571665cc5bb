/*
 * Tracks the status effects on each unit in one scene-wide instance and advances them on a fixed
 * tick while combat is active. ApplyEffect merges or refreshes an effect whose EffectId a unit
 * already has instead of adding a second copy. ProcessTick calls each effect's OnTick, counts down
 * its duration and removes expired ones through RemoveEffect. Listeners hear about each change
 * through the applied, removed and tick events. All effects are cleared when combat ends or the
 * game enters the Resolution or Setup phase.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.StatusEffects;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Combat
{
    public class StatusEffectSystem : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; later ones destroy their own GameObject in Awake.
        /// </summary>
        public static StatusEffectSystem Instance { get; private set; }

        [Header("Settings")]
        [SerializeField] private float _tickRate = 0.5f;

        // Map UnitEntity -> List of active effects
        private Dictionary<UnitEntity, List<IStatusEffect>> _activeEffects = new Dictionary<UnitEntity, List<IStatusEffect>>();
        private float _tickTimer = 0f;
        /// <summary>
        /// Stops ProcessTick from re-entering when an effect callback or event handler triggers it
        /// mid-tick.
        /// </summary>
        private bool _isProcessing = false;

        // Events
        public event Action<UnitEntity, IStatusEffect> OnEffectApplied;
        public event Action<UnitEntity, IStatusEffect> OnEffectRemoved;
        public event Action<UnitEntity, IStatusEffect> OnEffectTick;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            bool combatActive = false;
            // CombatOrchestrator takes priority, and GameLoopManager is asked only when no
            // orchestrator exists; with neither, the timer does not advance.
            if (CombatOrchestrator.Instance != null)
                combatActive = CombatOrchestrator.Instance.IsCombatActive;
            else if (GameLoopManager.Instance != null)
                combatActive = GameLoopManager.Instance.IsCombatActive;

            if (!combatActive)
                return;

            _tickTimer += Time.deltaTime;
            // The whole accumulated time is passed in, then dropped rather than carried over: at a
            // 0.5 rate with 0.3-second frames, the tick fires at 0.6 and effects receive 0.6.
            if (_tickTimer >= _tickRate)
            {
                ProcessTick(_tickTimer);
                _tickTimer = 0f;
            }
        }

        public void ApplyEffect(UnitEntity target, IStatusEffect effect)
        {
            if (target == null || effect == null)
            {
                return;
            }

            if (target.IsDead)
            {
                return;
            }

            if (!_activeEffects.ContainsKey(target))
            {
                _activeEffects[target] = new List<IStatusEffect>();
            }

            // EffectId is the identity key, so each unit keeps at most one effect per id; when one
            // exists, the incoming instance is dropped without OnApply or OnEffectApplied.
            var existing = FindEffect(target, effect.EffectId);
            if (existing != null)
            {
                if (existing is ShieldStatusEffect existingShield && effect is ShieldStatusEffect newShield)
                {
                    // Shields keep the larger amount and capacity and take the new duration: a 30
                    // shield reapplied as 50 becomes 50, while 50 reapplied as 30 stays 50.
                    existingShield.ShieldAmount = Mathf.Max(existingShield.ShieldAmount, newShield.ShieldAmount);
                    existingShield.MaxShield = Mathf.Max(existingShield.MaxShield, newShield.MaxShield);
                    existingShield.RemainingDuration = newShield.RemainingDuration;
                }
                else if (effect.CanStack)
                {
                    // Adds one stack to the existing instance; this method does not change its
                    // duration.
                    existing.OnStackAdded(target, 1);
                }
                else
                {
                    existing.RemainingDuration = effect.RemainingDuration;
                }
            }
            else
            {
                effect.OnApply(target);
                _activeEffects[target].Add(effect);
                OnEffectApplied?.Invoke(target, effect);
            }
        }

        public void RemoveEffect(UnitEntity target, string effectId)
        {
            if (!_activeEffects.ContainsKey(target))
            {
                return;
            }

            var effect = FindEffect(target, effectId);
            if (effect != null)
            {
                // OnRemove runs while the effect is still listed, and the event fires after it is
                // gone.
                effect.OnRemove(target);
                _activeEffects[target].Remove(effect);
                OnEffectRemoved?.Invoke(target, effect);
            }
        }

        public void ClearAllEffects(UnitEntity target)
        {
            if (!_activeEffects.ContainsKey(target))
            {
                return;
            }

            foreach (var effect in _activeEffects[target])
            {
                effect.OnRemove(target);
                OnEffectRemoved?.Invoke(target, effect);
            }
            // The unit's key stays with an empty list; only ProcessTick drops keys, for null or
            // dead units.
            _activeEffects[target].Clear();
        }

        public bool HasEffect(UnitEntity target, string effectId)
        {
            return FindEffect(target, effectId) != null;
        }

        public List<IStatusEffect> GetEffects(UnitEntity target)
        {
            if (_activeEffects.TryGetValue(target, out var effects))
            {
                // A copy, so callers can modify it without disturbing ticking; unknown units get
                // an empty list, never null.
                return new List<IStatusEffect>(effects);
            }
            return new List<IStatusEffect>();
        }

        public ShieldStatusEffect GetActiveShield(UnitEntity target)
        {
            if (!_activeEffects.TryGetValue(target, out var effects))
            {
                return null;
            }

            foreach (var effect in effects)
            {
                // Only the first shield with a positive amount counts, so a drained shield stays
                // registered until it expires but is reported as absent.
                if (effect is ShieldStatusEffect shield && shield.ShieldAmount > 0)
                {
                    return shield;
                }
            }
            return null;
        }

        public void ClearAllEffectsGlobal()
        {
            foreach (var kvp in _activeEffects)
            {
                foreach (var effect in kvp.Value)
                {
                    effect.OnRemove(kvp.Key);
                    OnEffectRemoved?.Invoke(kvp.Key, effect);
                }
            }
            _activeEffects.Clear();
        }

        private void ProcessTick(float deltaTime)
        {
            if (_isProcessing)
            {
                return;
            }

            _isProcessing = true;

            var unitsToRemove = new List<UnitEntity>();

            // Keys and effect lists are iterated through snapshots because OnTick and event
            // handlers may add or remove effects mid-pass; the TryGetValue and Contains checks
            // skip entries removed that way.
            foreach (var target in new List<UnitEntity>(_activeEffects.Keys))
            {
                if (!_activeEffects.TryGetValue(target, out var effects))
                {
                    continue;
                }

                if (target == null || target.IsDead)
                {
                    // These entries are dropped after the loop without OnRemove or OnEffectRemoved
                    // for their effects.
                    unitsToRemove.Add(target);
                    continue;
                }

                var expiredEffects = new List<IStatusEffect>();

                foreach (var effect in new List<IStatusEffect>(effects))
                {
                    if (!effects.Contains(effect))
                        continue;

                    // OnTick runs before the countdown, so an effect still ticks in the pass in
                    // which it expires.
                    effect.OnTick(target, deltaTime);
                    OnEffectTick?.Invoke(target, effect);

                    if (!effects.Contains(effect))
                        continue;

                    // Only positive durations count down; with 0.5 ticks, 1.2 goes to 0.7, 0.2,
                    // then -0.3 and expires on the third tick.
                    if (effect.RemainingDuration > 0)
                    {
                        effect.RemainingDuration -= deltaTime;
                    }

                    // -1 means the effect never expires: it is neither decremented nor removed.
                    // Zero or any other negative value expires on the first tick, after one
                    // OnTick.
                    if (effect.RemainingDuration <= 0 && effect.RemainingDuration != -1f)
                    {
                        if (!expiredEffects.Contains(effect))
                            expiredEffects.Add(effect);
                    }
                }

                foreach (var expired in expiredEffects)
                {
                    // Removing by id finds the right effect because ApplyEffect keeps one per id
                    // per unit.
                    RemoveEffect(target, expired.EffectId);
                }
            }

            foreach (var unit in unitsToRemove)
            {
                if (_activeEffects.ContainsKey(unit))
                {
                    _activeEffects.Remove(unit);
                }
            }

            _isProcessing = false;
        }

        private IStatusEffect FindEffect(UnitEntity target, string effectId)
        {
            if (!_activeEffects.TryGetValue(target, out var effects))
            {
                return null;
            }

            foreach (var effect in effects)
            {
                if (effect.EffectId == effectId)
                {
                    return effect;
                }
            }
            return null;
        }

        private void OnEnable()
        {
            // Subscribes only to managers that already exist when this component is enabled; one
            // created later is never subscribed to.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }

            if (CombatOrchestrator.Instance != null)
            {
                CombatOrchestrator.Instance.OnCombatEnded += OnCombatEnded;
            }
        }

        private void OnDisable() 
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }

            if (CombatOrchestrator.Instance != null)
            {
                CombatOrchestrator.Instance.OnCombatEnded -= OnCombatEnded;
            }
        }

        private void OnCombatEnded(bool playerWon)
        {
            ClearAllEffectsGlobal();
        }

        private void OnPhaseChanged(GamePhase phase)
        {
            if (phase == GamePhase.Resolution || phase == GamePhase.Setup)
            {
                ClearAllEffectsGlobal();
            }
        }
    }
}
