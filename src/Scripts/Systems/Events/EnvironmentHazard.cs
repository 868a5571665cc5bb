/*
 * Runs a ground hazard area: once configured, it tracks units of the allowed teams inside its
 * trigger collider. On entry it asks the status effect system to apply the configured effects, and
 * on exit it removes the ones that do not linger. Entry, exit and teardown share _unitsInZone, and
 * effect ids are built from a per-instance id so removal only targets this hazard's effects.
 * Configure must run before triggers do anything. PlaySpawnEffect fades and scales the hazard in,
 * while PlayDestroyEffect deactivates it, strips effects from tracked units and shrinks the object
 * before destroying it.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Audio;
using Forge.Core.Data.Events;
using Forge.Core.Logic;
using Forge.Core.StatusEffects;
using Forge.Core.Systems.Combat;

namespace Forge.Core.Systems.Events
{
    /// <summary>
    /// Ground hazard that applies status effects to units inside its trigger collider.
    /// </summary>
    public class EnvironmentHazard : MonoBehaviour
    {
        [Header("═══ VISUAL ═══")]
        [SerializeField] private SpriteRenderer _spriteRenderer = null;
        [SerializeField] private ParticleSystem _idleParticles = null;
        [SerializeField] private ParticleSystem _spawnParticles = null;
        [SerializeField] private ParticleSystem _destroyParticles = null;

        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _spawnSound;
        [SerializeField] private AudioCueSO _ambientLoopCue;

        private GroundHazardConfig _config;
        /// <summary>
        /// Built in Configure from the config name and Unity instance ID, e.g. "Spikes_1234", so
        /// hazards sharing one config still get distinct ids for the factory and GetEffectId.
        /// </summary>
        private string _hazardInstanceId;
        /// <summary>
        /// Units currently inside and affected; it is what exit and teardown consult to decide
        /// whose effects to remove.
        /// </summary>
        private readonly HashSet<UnitEntity> _unitsInZone = new HashSet<UnitEntity>();
        private bool _isActive;
        private AudioCuePlayback _ambientPlayback;

        public void Configure(GroundHazardConfig config)
        {
            _config = config;
            // Until this runs, _isActive is false and _config is null, so every trigger callback
            // returns early.
            _isActive = true;
            _hazardInstanceId = $"{config.HazardName}_{GetInstanceID()}";
        }

        private void OnDestroy()
        {
            // Covers destruction that skips PlayDestroyEffect; after PlayDestroyEffect the set is
            // already cleared, so this finds nothing to remove.
            ForceRemoveAllEffects();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!_isActive || _config == null)
                return;

            UnitEntity unit = other.GetComponent<UnitEntity>();
            if (unit == null || unit.IsDead)
                return;

            if (!ShouldAffect(unit))
                return;

            // Add returns false for a unit already tracked, so repeated enter events apply effects
            // only once per stay.
            if (_unitsInZone.Add(unit))
            {
                ApplyEffectsToUnit(unit);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            // Exit does not check _isActive, but only units still in the set are cleaned up here.
            if (_config == null)
                return;

            UnitEntity unit = other.GetComponent<UnitEntity>();
            if (unit == null)
                return;

            if (_unitsInZone.Remove(unit))
            {
                RemoveEffectsFromUnit(unit);
            }
        }

        private bool ShouldAffect(UnitEntity unit)
        {
            if (_config == null)
                return false;

            // Only Player and Enemy teams can qualify; any other team value yields false.
            return (unit.Team == Enums.Team.Player && _config.AffectsPlayer)
                || (unit.Team == Enums.Team.Enemy && _config.AffectsEnemy);
        }

        private void ApplyEffectsToUnit(UnitEntity unit)
        {
            if (_config == null || !_config.HasEffects)
                return;

            if (StatusEffectSystem.Instance == null)
                return;

            foreach (var effectConfig in _config.Effects)
            {
                // The factory may return null for a config entry; those entries are skipped.
                IStatusEffect effect = HazardEffectFactory.Create(effectConfig, _hazardInstanceId, gameObject);
                if (effect != null)
                {
                    StatusEffectSystem.Instance.ApplyEffect(unit, effect);
                }
            }
        }

        private void RemoveEffectsFromUnit(UnitEntity unit)
        {
            if (_config == null || !_config.HasEffects)
                return;

            if (StatusEffectSystem.Instance == null || unit == null)
                return;

            foreach (var effectConfig in _config.Effects)
            {
                // Effects with a positive linger duration stay on the unit after it leaves; only
                // non-lingering ones are removed here.
                if (effectConfig.LingerDuration <= 0f)
                {
                    string effectId = effectConfig.GetEffectId(_hazardInstanceId);
                    StatusEffectSystem.Instance.RemoveEffect(unit, effectId);
                }
            }
        }

        private void ForceRemoveAllEffects()
        {
            if (_config == null || !_config.HasEffects)
                return;

            if (StatusEffectSystem.Instance == null)
                return;

            foreach (var unit in _unitsInZone)
            {
                if (unit == null)
                    continue;

                foreach (var effectConfig in _config.Effects)
                {
                    // Unlike exit, teardown removes every configured effect, lingering ones
                    // included.
                    string effectId = effectConfig.GetEffectId(_hazardInstanceId);
                    StatusEffectSystem.Instance.RemoveEffect(unit, effectId);
                }
            }

            _unitsInZone.Clear();
        }

        public void PlayDestroyEffect()
        {
            // Clearing the flag first stops OnTriggerEnter from reapplying effects while the
            // hazard shrinks.
            _isActive = false;
            ForceRemoveAllEffects();

            if (_idleParticles != null)
                _idleParticles.Stop();
            _ambientPlayback.Stop();
            if (_destroyParticles != null)
            {
                // Unparenting lets the particles keep playing after DestroySequence destroys the
                // hazard object; they remove themselves after 3 seconds.
                _destroyParticles.transform.SetParent(null);
                _destroyParticles.Play();
                Destroy(_destroyParticles.gameObject, 3f);
            }

            StartCoroutine(DestroySequence());
        }

        public void PlaySpawnEffect()
        {
            if (_spawnParticles != null)
                _spawnParticles.Play();

            if (_spawnSound != null)
                AudioManager.Instance?.PlaySFX(_spawnSound, transform.position);

            if (_ambientLoopCue != null)
                _ambientPlayback = AudioManager.Instance?.PlaySFX(_ambientLoopCue, transform.position) ?? AudioCuePlayback.Invalid;

            if (_spriteRenderer != null)
            {
                // The sprite starts fully transparent and FadeIn raises alpha linearly over 0.3
                // seconds.
                _spriteRenderer.color = new Color(1f, 1f, 1f, 0f);
                StartCoroutine(FadeIn());
            }

            transform.localScale = Vector3.zero;
            StartCoroutine(ScaleIn());
        }

        private System.Collections.IEnumerator FadeIn()
        {
            float elapsed = 0f;
            const float fadeTime = 0.3f;

            while (elapsed < fadeTime)
            {
                elapsed += Time.deltaTime;
                float alpha = elapsed / fadeTime;
                _spriteRenderer.color = new Color(1f, 1f, 1f, alpha);
                yield return null;
            }

            // The loop's last alpha depends on frame timing, so the color is snapped to full
            // opacity at the end.
            _spriteRenderer.color = Color.white;
        }

        private System.Collections.IEnumerator ScaleIn()
        {
            float elapsed = 0f;
            const float scaleTime = 0.4f;

            while (elapsed < scaleTime)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / scaleTime;
                // Sine ease-out: at progress 0.5 the scale is sin(π/4) ≈ 0.71, so most growth
                // happens early.
                float scale = Mathf.Sin(progress * Mathf.PI * 0.5f);
                transform.localScale = Vector3.one * scale;
                yield return null;
            }

            transform.localScale = Vector3.one;
        }

        private System.Collections.IEnumerator DestroySequence()
        {
            float elapsed = 0f;
            const float shrinkTime = 0.3f;
            // Starts from the current scale, so a destroy during ScaleIn shrinks from wherever the
            // hazard reached.
            Vector3 startScale = transform.localScale;

            while (elapsed < shrinkTime)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / shrinkTime;
                transform.localScale = startScale * (1f - progress);

                if (_spriteRenderer != null)
                    _spriteRenderer.color = new Color(1f, 1f, 1f, 1f - progress);

                yield return null;
            }

            // This triggers OnDestroy, which finds _unitsInZone already empty.
            Destroy(gameObject);
        }
    }
}
