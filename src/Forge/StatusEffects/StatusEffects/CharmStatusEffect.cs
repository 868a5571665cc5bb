/*
 * Turns a unit against its own side. On apply, it finds the nearest living teammate through
 * BattleManager and sets that unit as the forced target in UnitCombatBrain. On removal, it clears
 * the forced target and makes the brain choose again.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Logic.Handlers;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class CharmStatusEffect : StatusEffectBase
    {
        private UnitEntity _charmedUnit;

        public CharmStatusEffect(string id, string name, float duration)
            : base(id, name, duration, false)
        {
        }

        public override void OnApply(UnitEntity target)
        {
            base.OnApply(target);
            _charmedUnit = target;
            ApplyCharmTargeting(target);
        }

        public override void OnRemove(UnitEntity target)
        {
            base.OnRemove(target);
            
            // Remove forced target
            var brain = target.GetComponent<UnitCombatBrain>();
            if (brain != null)
            {
                brain.ClearForcedTarget();
                brain.ForceRetarget();
            }
        }

        private void ApplyCharmTargeting(UnitEntity target)
        {
            var brain = target.GetComponent<UnitCombatBrain>();
            // A unit without a combat brain is left untouched, and if there is no BattleManager
            // instance or unit list, no target is forced.
            if (brain == null) return;

            // Encontra aliado mais próximo (do time original)
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            UnitEntity closestAlly = null;
            float minDistance = float.MaxValue;

            // The nearest ally is chosen once, at apply time. The strict less-than keeps the first
            // unit found when distances are equal, and if there is no living teammate, no forced
            // target is set.
            foreach (var unit in allUnits)
            {
                if (unit == null || unit == target) continue;
                if (unit.IsDead || unit.Team != target.Team) continue; // Apenas aliados originais

                float dist = Vector3.Distance(target.transform.position, unit.transform.position);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closestAlly = unit;
                }
            }

            if (closestAlly != null)
            {
                brain.SetForcedTarget(closestAlly);
            }
        }
    }
}
