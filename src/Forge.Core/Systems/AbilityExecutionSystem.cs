/*
 * Runs abilities and single effects after a delay, as a scene singleton. A call with a delay of
 * zero or less acts at once. Other calls are queued with an absolute Time.time deadline, and each
 * Update first runs due abilities, then due effects. A change to the Resolution or Setup phase
 * empties both queues, and CancelForUnit drops entries tied to one unit. A delayed cast puts the
 * caster's UnitCombatBrain into Casting, and the brain is returned to Idle after the ability runs.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Logic.Handlers;
using Forge.Core.Systems;

namespace Forge.Core.Abilities
   {
    /// <summary>
    /// Gerencia a execução de habilidades e efeitos com delay.
    /// Cancela automaticamente quando a fase do jogo muda.
    /// </summary>
    public class AbilityExecutionSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. A second instance destroys its own GameObject and leaves the first in
        /// place.
        /// </summary>
        public static AbilityExecutionSystem Instance { get; private set; }

        // Fila de habilidades agendadas
        List<ScheduledAbility> _scheduledAbilities = new List<ScheduledAbility>();
        /// <summary>
        /// Entries store absolute deadlines, not remaining time, so a pause in Time.time also holds
        /// them back.
        /// </summary>
        List<ScheduledEffect> _scheduledEffects = new List<ScheduledEffect>();

        // Lists pré-alocadas — zero GC por frame (ProcessScheduledAbilities/Effects chamados todo Update)
        List<ScheduledAbility> _abilitiesToExecute = new List<ScheduledAbility>();
        /// <summary>
        /// Due entries are copied here before they run. Entries scheduled during execution
        /// therefore go into the main queues without disturbing the loop, and a ClearAll during
        /// execution does not stop entries already copied.
        /// </summary>
        List<ScheduledEffect>  _effectsToExecute   = new List<ScheduledEffect>();

        struct ScheduledAbility
        {
            public AbilitySO Ability;
            public AbilityContext Context;
            public float ExecuteTime;
            public System.Action OnExecuted; // Callback after execution (for combo tracking)
        }

        struct ScheduledEffect
        {
            public AbilityEffect Effect;
            public AbilityContext Context;
            public UnitEntity Target;
            public float ExecuteTime;
        }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        void Update()
        {
            ProcessScheduledAbilities();
            ProcessScheduledEffects();
        }

        void OnEnable()
        {
            // Subscribe to game phase changes to cancel scheduled actions
            if (GameLoopManager.Instance != null)
            {
                // The subscription happens only if GameLoopManager already exists when this
                // component is enabled; a manager created later is never subscribed to.
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }
        }

        void OnDisable()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }
        }

        void OnPhaseChanged(GamePhase phase)
        {
            // Clear all scheduled abilities when entering non-combat phases
            if (phase == GamePhase.Resolution || phase == GamePhase.Setup)
            {
                ClearAll();
            }
        }

        /// <summary>
        /// Agenda execução de uma habilidade com delay.
        /// </summary>
        public void ScheduleAbilityWithCallback(AbilitySO ability, AbilityContext context, float delay, System.Action onExecuted)
        {
            if (ability == null) return;

            // An immediate run skips the Casting state entirely, and the callback fires right
            // after Execute.
            if (delay <= 0)
            {
                ability.Execute(context);
                onExecuted?.Invoke();
                return;
            }

            // Mark unit as casting so their movement/attack is suspended
            if (context.Caster != null)
            {
                // Only delayed casts suspend the caster's movement and attack through its brain.
                var brain = context.Caster.GetComponent<UnitCombatBrain>();
                if (brain != null)
                    brain.SetState(UnitMovementState.Casting);
            }

            _scheduledAbilities.Add(new ScheduledAbility
            {
                Ability = ability,
                Context = context,
                ExecuteTime = Time.time + delay,
                OnExecuted = onExecuted
            });
        }

        /// <summary>
        /// Agenda execução de uma habilidade com delay (legacy, no callback).
        /// </summary>
        public void ScheduleAbility(AbilitySO ability, AbilityContext context, float delay)
        {
            // Same as the callback version with no callback.
            ScheduleAbilityWithCallback(ability, context, delay, null);
        }

        /// <summary>
        /// Agenda execução de um efeito em um alvo específico com delay.
        /// </summary>
        public void ScheduleEffect(AbilityEffect effect, AbilityContext context, UnitEntity target, float delay)
        {
            // A null target drops the effect even when the delay is zero.
            if (effect == null || target == null) return;

            if (delay <= 0)
            {
                effect.Apply(context, target);
                return;
            }

            _scheduledEffects.Add(new ScheduledEffect
            {
                Effect = effect,
                Context = context,
                Target = target,
                ExecuteTime = Time.time + delay
            });
        }

        /// <summary>
        /// Cancela todas as execuções agendadas.
        /// </summary>
        public void ClearAll()
        {
            // The brains that scheduled casts put into Casting are not reset here.
            _scheduledAbilities.Clear();
            _scheduledEffects.Clear();
        }

        /// <summary>
        /// Cancela execuções para um alvo específico (ex: caster morreu).
        /// </summary>
        public void CancelForUnit(UnitEntity unit)
        {
            if (unit == null) return;

            // Abilities are matched by caster only, while effects are matched by either their
            // target or their caster.
            _scheduledAbilities.RemoveAll(s => s.Context.Caster == unit);
            _scheduledEffects.RemoveAll(s => s.Target == unit || s.Context.Caster == unit);
        }

        void ProcessScheduledAbilities()
        {
            if (_scheduledAbilities.Count == 0) return;

            float now = Time.time;
            _abilitiesToExecute.Clear();

            // Iterating backwards keeps RemoveAt(i) from shifting entries not yet visited. As a
            // result, entries due in the same frame run in reverse order of scheduling.
            for (int i = _scheduledAbilities.Count - 1; i >= 0; i--)
            {
                var scheduled = _scheduledAbilities[i];

                if (now >= scheduled.ExecuteTime)
                {
                    _abilitiesToExecute.Add(scheduled);
                    _scheduledAbilities.RemoveAt(i);
                }
            }

            // Execute abilities that are ready
            foreach (var scheduled in _abilitiesToExecute)
            {
                // Entries whose caster is no longer valid are discarded silently: no callback, and
                // no brain reset.
                if (scheduled.Context.IsCasterValid())
                {
                    try
                    {
                        // If Execute throws, the callback and the brain reset are both skipped,
                        // and only the exception message is logged.
                        scheduled.Ability.Execute(scheduled.Context);
                        scheduled.OnExecuted?.Invoke();

                        // Restore movement after cast completes
                        if (scheduled.Context.Caster != null)
                        {
                            var brain = scheduled.Context.Caster.GetComponent<UnitCombatBrain>();
                            // The brain is reset only if it is still in Casting, so a state set by
                            // something else while waiting is kept.
                            if (brain != null && brain.MovementState == UnitMovementState.Casting)
                                brain.SetState(UnitMovementState.Idle);
                        }
                    }
                    catch (System.Exception e)
                    {
                        UnityEngine.Debug.LogError($"[AbilityExecutionSystem] Error executing scheduled ability: {e.Message}");
                    }
                }
            }
        }

        void ProcessScheduledEffects()
        {
            if (_scheduledEffects.Count == 0) return;

            float now = Time.time;
            _effectsToExecute.Clear();

            for (int i = _scheduledEffects.Count - 1; i >= 0; i--)
            {
                var scheduled = _scheduledEffects[i];

                if (now >= scheduled.ExecuteTime)
                {
                    _effectsToExecute.Add(scheduled);
                    _scheduledEffects.RemoveAt(i);
                }
            }

            // Execute effects that are ready
            foreach (var scheduled in _effectsToExecute)
            {
                // Effects check only that the target exists and is alive; the caster's validity is
                // not checked here.
                if (scheduled.Target != null && !scheduled.Target.IsDead)
                {
                    try
                    {
                        scheduled.Effect.Apply(scheduled.Context, scheduled.Target);
                    }
                    catch (System.Exception e)
                    {
                        UnityEngine.Debug.LogError($"[AbilityExecutionSystem] Error executing scheduled effect: {e.Message}");
                    }
                }
            }
        }
    }
}
