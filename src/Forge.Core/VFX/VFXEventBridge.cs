/*
 * Routes gameplay events from the combat orchestrator, the status-effect system and the battle
 * event bus to the VFX systems. Start subscribes to whichever of those singletons exist at that
 * moment, and OnDisable unsubscribes from the same ones. When combat ends, all pooled, status and
 * ability VFX are cleared. Status changes are passed to StatusEffectVFXSystem. A spawn binds the
 * unit's UnitVFXConnector and a kill unbinds the victim's.
 */
using UnityEngine;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Events;
using Forge.Core.StatusEffects;
using Forge.Core.StatusEffects.VFX;
using Forge.Core.Logic;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Ponte entre os eventos de gameplay e os sistemas de VFX.
    /// </summary>
    public class VFXEventBridge : MonoBehaviour
    {
        private void Start()
        {
            // A source whose singleton is null when Start runs is never subscribed, because Start
            // is called once per component, so these systems must exist before this component
            // starts.
            if (CombatOrchestrator.Instance != null)
            {
                CombatOrchestrator.Instance.OnCombatEnded += OnCombatEnded;
            }

            if (StatusEffectSystem.Instance != null)
            {
                StatusEffectSystem.Instance.OnEffectApplied += OnEffectApplied;
                StatusEffectSystem.Instance.OnEffectRemoved += OnEffectRemoved;
            }

            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnEntitySpawned += OnEntitySpawned;
                BattleEventBus.Instance.OnEntityKilled += OnEntityKilled;
            }
        }

        private void OnDisable()
        {
            if (CombatOrchestrator.Instance != null)
            {
                CombatOrchestrator.Instance.OnCombatEnded -= OnCombatEnded;
            }

            if (StatusEffectSystem.Instance != null)
            {
                StatusEffectSystem.Instance.OnEffectApplied -= OnEffectApplied;
                StatusEffectSystem.Instance.OnEffectRemoved -= OnEffectRemoved;
            }

            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnEntitySpawned -= OnEntitySpawned;
                BattleEventBus.Instance.OnEntityKilled -= OnEntityKilled;
            }
        }

        private void OnCombatEnded(bool playerWon)
        {
            // The result flag is ignored, so every ending clears all three systems.
            // VFXPoolManager.Instance creates a manager when none exists, while the other two are
            // skipped when null.
            VFXPoolManager.Instance?.ClearAll();
            StatusEffectVFXSystem.Instance?.ClearAll();
            AbilityVFXOrchestrator.Instance?.ClearAll();
        }

        private void OnEffectApplied(UnitEntity unit, IStatusEffect effect)
        {
            StatusEffectVFXSystem.Instance?.OnEffectAppliedExternal(unit, effect);
        }

        private void OnEffectRemoved(UnitEntity unit, IStatusEffect effect)
        {
            StatusEffectVFXSystem.Instance?.OnEffectRemovedExternal(unit, effect);
        }

        private void OnEntitySpawned(GameObject entityGo)
        {
            // Only spawned objects that carry both a UnitEntity and a UnitVFXConnector are bound;
            // no connector is added here.
            UnitEntity unit = entityGo.GetComponent<UnitEntity>();
            if (unit != null)
            {
                UnitVFXConnector connector = unit.GetComponent<UnitVFXConnector>();
                if (connector != null)
                {
                    connector.Initialize(unit);
                }
            }
        }

        private void OnEntityKilled(GameObject killerGo, GameObject victimGo)
        {
            if (victimGo != null)
            {
                // Only the victim's connector is released, so it stops relaying that unit's
                // events; the killer object is not used.
                UnitEntity victim = victimGo.GetComponent<UnitEntity>();
                if (victim != null)
                {
                    UnitVFXConnector connector = victim.GetComponent<UnitVFXConnector>();
                    if (connector != null)
                    {
                        connector.Cleanup();
                    }
                }
            }
        }
    }
}
