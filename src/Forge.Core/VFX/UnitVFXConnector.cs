/*
 * Forwards a unit's damage, critical-hit, evolution and death events to the AbilityVFXOrchestrator
 * singleton, which plays a VFX on that unit for each one. Initialize subscribes the handlers to a
 * given UnitEntity and Cleanup removes them. OnDestroy calls Cleanup, so a destroyed connector no
 * longer receives the unit's events. Every handler does nothing while the orchestrator instance is
 * null.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Abilities;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Conecta eventos da engine (UnitEntity) com sistemas de VFX.
    /// Deve ser anexado a CADA unidade que precisa de efeitos visuais automáticos.
    /// </summary>
    [RequireComponent(typeof(UnitEntity))]
    public class UnitVFXConnector : MonoBehaviour
    {
        private UnitEntity _unit;

        public void Initialize(UnitEntity unit)
        {
            // Unhooks any previously bound unit first, so calling Initialize twice neither leaves
            // handlers on the old unit nor stacks duplicates on the same one.
            if (_unit != null) Cleanup();

            _unit = unit;

            // Subscrever aos eventos da unidade
            _unit.OnTakeDamage += HandleTakeDamage;
            _unit.OnCriticalHit += HandleCriticalHit;
            _unit.OnEvolution += HandleEvolution;
            _unit.OnDeath += HandleDeath;
        }

        public void Cleanup()
        {
            if (_unit == null) return;

            _unit.OnTakeDamage -= HandleTakeDamage;
            _unit.OnCriticalHit -= HandleCriticalHit;
            _unit.OnEvolution -= HandleEvolution;
            _unit.OnDeath -= HandleDeath;

            // Clearing the field makes repeated Cleanup calls return early at the null check.
            _unit = null;
        }

        private void OnDestroy()
        {
            Cleanup();
        }

        // =========================================================
        // HANDLERS
        // =========================================================

        private void HandleTakeDamage(float damage, GameObject attacker, bool isEffect)
        {
            // Damage flagged as coming from an effect plays no hit VFX.
            if (AbilityVFXOrchestrator.Instance != null && !isEffect)
            {
                AbilityVFXOrchestrator.Instance.PlayHitVFX(_unit);
            }
        }

        private void HandleCriticalHit(bool isCrit)
        {
            // Only hits reported with isCrit true play the critical VFX.
            if (isCrit && AbilityVFXOrchestrator.Instance != null)
            {
                AbilityVFXOrchestrator.Instance.PlayCriticalHitVFX(_unit);
            }
        }

        private void HandleEvolution(EvolutionStage stage)
        {
            if (AbilityVFXOrchestrator.Instance != null)
            {
                AbilityVFXOrchestrator.Instance.PlayEvolutionVFX(_unit);
            }
        }

        private void HandleDeath()
        {
            if (AbilityVFXOrchestrator.Instance != null)
            {
                AbilityVFXOrchestrator.Instance.PlayDeathVFX(_unit);
            }
        }
    }
}
