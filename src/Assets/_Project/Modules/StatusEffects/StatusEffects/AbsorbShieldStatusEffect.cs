/*
 * Runs a timed shield status effect that soaks a fixed fraction of each hit, grows from it and
 * lets the rest through. AbsorbDamage is the entry point: it updates the shield and, when the
 * remaining damage reaches the shield, ends the effect by zeroing RemainingDuration, first calling
 * Explode to hurt nearby enemy units from BattleManager.
 */
using UnityEngine;
using Forge.Core.Logic;

namespace Forge.Core.StatusEffects
{
    [System.Serializable]
    public class AbsorbShieldStatusEffect : StatusEffectBase
    {
        private float _currentShield;
        public float CurrentShield => _currentShield;
        
        private float _absorbPercent;
        private float _maxShield;
        private bool _explodeOnBreak;
        private float _explosionRadius;
        private Forge.Core.Abilities.AbilityContext _context;

        public AbsorbShieldStatusEffect(string id, string name, float duration, float initialShield, float absorbPct, float maxShield, bool explodeOnBreak, float explosionRadius, Forge.Core.Abilities.AbilityContext context)
            : base(id, name, duration, true)
        {
            _currentShield = initialShield;
            _absorbPercent = absorbPct;
            _maxShield = maxShield;
            _explodeOnBreak = explodeOnBreak;
            _explosionRadius = explosionRadius;
            _context = context;
        }

        public float AbsorbDamage(float incomingDamage, UnitEntity owner)
        {
            // The absorbed portion never reaches the shield or HP; only 30% of it is added to the
            // shield.
            float absorbed = incomingDamage * _absorbPercent;
            _currentShield += absorbed * 0.3f; // Cresce 30% do dano absorvido
            _currentShield = Mathf.Min(_currentShield, _maxShield);
            
            float remainingDamage = incomingDamage - absorbed;
            // Example: 100 incoming, 0.4 absorb, shield 20, cap 50: absorbed 40, shield grows to
            // 32, remaining 60, overflow 28, and the shield breaks.
            float overflowDamage = Mathf.Max(0, remainingDamage - _currentShield);
            
            // Se a shield quebrou (recebeu mais dano que a shield suporta)
            if (remainingDamage >= _currentShield)
            {
                // Runs before the subtraction below, so the blast uses the shield value after
                // growth.
                if (_explodeOnBreak) Explode(owner);
                RemainingDuration = 0;
            }
            
            _currentShield = Mathf.Max(0, _currentShield - remainingDamage);
            return overflowDamage;
        }

        private void Explode(UnitEntity owner)
        {
            if (owner == null) return;
            float explosionDamage = _currentShield;
            
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            foreach (var u in allUnits)
            {
                if (u == null || u.IsDead || u.Team == owner.Team) continue;
                float dist = Vector3.Distance(owner.transform.position, u.transform.position);
                if (dist <= _explosionRadius)
                {
                    // Linear falloff: full damage at the owner's position, half at the radius
                    // edge.
                    u.TakeDamage(explosionDamage * (1f - (dist / _explosionRadius) * 0.5f), owner.gameObject, false);
                }
            }
            // Screen Shake
            Forge.View.CameraSystems.CameraJuice.Instance?.AddTrauma(0.3f);
        }
    }
}
