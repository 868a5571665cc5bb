/*
 * Turns combat events from the current BattleEventBus into sounds played at a world position
 * through AudioManager.PlaySFX. Update compares the stored bus with BattleEventBus.Instance every
 * frame and moves all five handlers to the new instance whenever it changes; OnDestroy removes
 * them from the last bus. Each handler uses the unit's or ability's own cue when it exists and has
 * clips, and otherwise the inspector fallback. It plays nothing when neither is set.
 */
using Forge.Core.Logic;
using Forge.Core.Systems.Events;
using UnityEngine;

namespace Forge.Core.Audio
{
    /// <summary>
    /// Bridges the BattleEventBus with the AudioManager, playing combat SFX
    /// automatically when events occur (attacks, hits, deaths).
    /// </summary>
    public class CombatAudioBridge : MonoBehaviour
    {
        /// <summary>
        /// These cues are used when the unit or ability has no usable sound of its own, and a null
        /// field leaves that case silent. _critHitSound and _dodgeSound have no per-unit variant,
        /// so they are the only cues for crits and dodges.
        /// </summary>
        [Header("Global Fallbacks (Se a unidade não tiver som)")]
        [SerializeField] private AudioCueSO _fallbackAttackSound;
        [SerializeField] private AudioCueSO _fallbackHitSound;
        [SerializeField] private AudioCueSO _fallbackDeathSound;
        [SerializeField] private AudioCueSO _critHitSound;
        [SerializeField] private AudioCueSO _dodgeSound;
        [SerializeField] private AudioCueSO _fallbackAbilitySound;

        /// <summary>
        /// This is the bus the handlers are attached to. It starts null, so the first frame that
        /// finds an instance performs the first subscription.
        /// </summary>
        private BattleEventBus _currentBus;

        /// <summary>
        /// Unsubscribe must run before _currentBus is overwritten, so the handlers come off the old
        /// bus instead of it going on calling this component. If Instance becomes null, the
        /// handlers are removed and Subscribe does nothing until a new bus appears.
        /// </summary>
        private void Update()
        {
            if (_currentBus != BattleEventBus.Instance)
            {
                Unsubscribe();
                _currentBus = BattleEventBus.Instance;
                Subscribe();
            }
        }

        private void Subscribe()
        {
            if (_currentBus != null)
            {
                _currentBus.OnDamageDealt += HandleDamageDealt;
                _currentBus.OnEntityKilled += HandleEntityKilled;
                _currentBus.OnAttackPerformed += HandleAttackPerformed;
                _currentBus.OnAbilityExecuted += HandleAbilityExecuted;
                _currentBus.OnAttackDodged += HandleAttackDodged;
            }
        }

        private void Unsubscribe()
        {
            if (_currentBus != null)
            {
                _currentBus.OnDamageDealt -= HandleDamageDealt;
                _currentBus.OnEntityKilled -= HandleEntityKilled;
                _currentBus.OnAttackPerformed -= HandleAttackPerformed;
                _currentBus.OnAbilityExecuted -= HandleAbilityExecuted;
                _currentBus.OnAttackDodged -= HandleAttackDodged;
            }
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        /// <summary>
        /// The cue comes from the attacker's stats and plays at the attacker's position. A cue that
        /// exists but has no clips counts as missing; for example, an empty AttackSound falls back
        /// to _fallbackAttackSound.
        /// </summary>
        private void HandleAttackPerformed(GameObject attacker, GameObject target)
        {
            if (attacker == null) return;
            
            var unit = attacker.GetComponent<UnitEntity>();
            var finalAttackSound = (unit != null && unit.Stats?.AttackSound != null && unit.Stats.AttackSound.HasClips) 
                ? unit.Stats.AttackSound : _fallbackAttackSound;
            
            if (finalAttackSound != null)
            {
                AudioManager.Instance.PlaySFX(finalAttackSound, attacker.transform.position);
            }
        }

        /// <summary>
        /// The cue comes from the ability asset, not from the caster's stats; the caster only
        /// supplies the position. A null ability goes straight to the fallback.
        /// </summary>
        private void HandleAbilityExecuted(GameObject caster, Abilities.AbilitySO ability)
        {
            if (caster == null) return;
            
            var finalAbilitySound = (ability != null && ability.CastSound != null && ability.CastSound.HasClips) 
                ? ability.CastSound : _fallbackAbilitySound;
            
            if (finalAbilitySound != null)
            {
                AudioManager.Instance.PlaySFX(finalAbilitySound, caster.transform.position);
            }
        }

        /// <summary>
        /// A dodge plays its one global cue at the evader, not at the attacker.
        /// </summary>
        private void HandleAttackDodged(GameObject attacker, GameObject evader)
        {
            if (evader == null) return;
            if (_dodgeSound != null)
            {
                AudioManager.Instance.PlaySFX(_dodgeSound, evader.transform.position);
            }
        }

        private void HandleDamageDealt(DamageEventData data)
        {
            if (data.Target == null)
            {
                return;
            }

            // A critical hit plays the crit cue as well as the regular hit cue below, so two
            // sounds start at the target.
            if (data.IsCritical && _critHitSound != null)
            {
                AudioManager.Instance.PlaySFX(_critHitSound, data.Target.transform.position);
            }

            var unit = data.Target.GetComponent<UnitEntity>();
            var finalHitSound = (unit != null && unit.Stats?.HitSound != null && unit.Stats.HitSound.HasClips) 
                ? unit.Stats.HitSound : _fallbackHitSound;

            if (finalHitSound != null)
            {
                AudioManager.Instance.PlaySFX(finalHitSound, data.Target.transform.position);
            }
        }

        private void HandleEntityKilled(GameObject killer, GameObject victim)
        {
            if (victim == null) return;
            
            var unit = victim.GetComponent<UnitEntity>();
            
            // IGNORA completamente o death sound se a entidade foi absorvida via Canibalismo.
            if (unit != null && unit.WasAbsorbed)
            {
                return;
            }

            // A victim with no UnitEntity skips the absorption check and gets _fallbackDeathSound.
            var finalDeathSound = (unit != null && unit.Stats?.DeathSound != null && unit.Stats.DeathSound.HasClips) 
                ? unit.Stats.DeathSound : _fallbackDeathSound;
                
            if (finalDeathSound != null)
            {
                AudioManager.Instance.PlaySFX(finalDeathSound, victim.transform.position);
            }
        }
    }
}
