/*
 * Flies a spawned projectile each frame and detects hits by distance checks against units, not
 * physics colliders. On a hit it applies damage or healing with bonus scaling, elemental, crit and
 * status rolls, then plays impact feedback and removes itself. Initialize must run first because
 * Update does nothing until it has. Update drives UpdateMovement and then CheckCollision, and
 * CheckCollision calls OnHitTarget, which either keeps the projectile flying while it can still
 * pierce or ends it through DestroyProjectile. The _hasHit flag is shared by these steps: once
 * set, Update stops and any further destroy request is ignored.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Systems.Combat;
using Forge.Core.Audio;

namespace Forge.Core.Abilities.VFX
{
    /// <summary>
    /// Robust projectile that handles its own movement, tracking, and hitting.
    /// </summary>
    public class AbilityProjectile : MonoBehaviour
    {
        /// <summary>
        /// Every visual reference below is optional, and each use of one is null-checked.
        /// </summary>
        [Header("Visual")]
        [SerializeField] private TrailRenderer _trail;
        [SerializeField] private ParticleSystem _particles;
        /// <summary>
        /// Tinted to the element colour in ApplyElementVisuals, pulsed during flight, then faded
        /// and disabled by ImpactLightFlashCoroutine on destroy.
        /// </summary>
        [SerializeField] private Light _light; // Elemental light glow
        [SerializeField] private GameObject _impactVFX;
        
        [Header("Audio")]
        [SerializeField] private AudioCueSO _impactAudioCue;
        
        [Header("Settings")]
        [SerializeField] private float _hitRadius = 0.5f;
        /// <summary>
        /// Seconds of flight, counted in Update, after which the projectile destroys itself without
        /// hitting anything.
        /// </summary>
        [SerializeField] private float _maxLifetime = 10f;
        [SerializeField] private LayerMask _hitLayers = ~0;
        
        /// <summary>
        /// Kept as a reference for the whole flight; piercing writes IsHoming = false back into it
        /// after a hit.
        /// </summary>
        private AbilityProjectileConfig _config;
        private bool _initialized;
        private Vector3 _direction;
        /// <summary>
        /// Starts at config.Damage and shrinks on each pierce, e.g. 100 with a 0.25 reduction gives
        /// 75 and then 56.25. ApplyExplosion ignores it and uses config.Damage.
        /// </summary>
        private float _currentDamage;
        /// <summary>
        /// Units already struck this flight. Primary, broad-phase and explosion checks all skip
        /// them, so no unit is hit twice. Initialize clears it.
        /// </summary>
        private HashSet<UnitEntity> _hitTargets = new HashSet<UnitEntity>();
        private int _pierceCount;
        private float _lifetime;
        /// <summary>
        /// Set only by DestroyProjectile. It stops Update and makes a second destroy request a
        /// no-op.
        /// </summary>
        private bool _hasHit;
        /// <summary>
        /// Aim point, refreshed while the target lives. When the target dies it freezes, so the
        /// projectile carries on to the last place the target was seen.
        /// </summary>
        private Vector3 _lastKnownTargetPos;
        private float _initialLightIntensity = 1f;
        /// <summary>
        /// Captured at Initialize so the scale effects multiply the authored scale each frame
        /// instead of compounding on themselves.
        /// </summary>
        private Vector3 _baseScale;
        private float _spawnTime;
        /// <summary>
        /// Static, so it is shared by all projectiles and loaded at most once, on the first heal
        /// impact that needs it.
        /// </summary>
        private static Forge.Core.VFX.VFXLibrary _cachedLibrary;
        
        /// <summary>
        /// Resets all per-flight state and picks the aim point. The order of preference is a live
        /// Target, then an explicit TargetPosition, then a point ahead of the caster. If none
        /// applies, the previous aim point is kept, which is zero on first use.
        /// </summary>
        public void Initialize(AbilityProjectileConfig config)
        {
            _config = config;
            _direction = config.Direction.normalized;
            _currentDamage = config.Damage;
            _pierceCount = 0;
            _hitTargets.Clear();
            _lifetime = 0f;
            _hasHit = false;
            _initialized = true;
            
            if (config.Target != null)
            {
                // Aim slightly above target center to prevent ground-skimming
                _lastKnownTargetPos = config.Target.transform.position + Vector3.up * 0.5f;
            }
            else if (config.TargetPosition != Vector3.zero)
            {
                // A TargetPosition equal to Vector3.zero counts as unset, so a point exactly at
                // the world origin falls through to the caster-forward fallback.
                _lastKnownTargetPos = config.TargetPosition;
            }
            else if (config.Caster != null)
            {
                // The fallback aim is 15 units along the launch direction from the caster, raised
                // 0.5 like the target aim.
                _lastKnownTargetPos = config.Caster.transform.position + _direction * 15f + Vector3.up * 0.5f;
            }
            
            _baseScale = transform.localScale;
            _spawnTime = Time.time;
            
            // A light authored at zero or negative intensity falls back to 2 as the pulse base, so
            // the glow is still visible.
            if (_light != null) _initialLightIntensity = _light.intensity > 0 ? _light.intensity : 2f;

            ApplyElementVisuals(config.Element);
            
            // Clears trail points left over from before the projectile was positioned.
            if (_trail != null) _trail.Clear();
        }
        
        /// <summary>
        /// A single colour per element is used for trail, particles, light, mesh and impact VFX.
        /// Elements not listed get white.
        /// </summary>
        private Color GetElementColor(ElementType element)
        {
            switch (element)
            {
                case ElementType.Wood: return new Color(0.2f, 0.9f, 0.3f);
                case ElementType.Fire: return new Color(1.0f, 0.4f, 0.1f);
                case ElementType.Earth: return new Color(0.8f, 0.6f, 0.2f);
                case ElementType.Metal: return new Color(0.8f, 0.8f, 0.9f);
                case ElementType.Water: return new Color(0.2f, 0.5f, 1.0f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// The trail fades from the element colour to fully transparent. Reading Renderer.material
        /// gives each renderer its own material instance, so tinting here does not change shared
        /// materials.
        /// </summary>
        private void ApplyElementVisuals(ElementType element)
        {
            Color color = GetElementColor(element);
            
            if (_trail != null)
            {
                _trail.startColor = color;
                _trail.endColor = new Color(color.r, color.g, color.b, 0f);
                if (_trail.material != null) 
                {
                    _trail.material.EnableKeyword("_EMISSION");
                    _trail.material.SetColor("_EmissionColor", color);
                }
            }
            
            if (_particles != null)
            {
                var main = _particles.main;
                main.startColor = color;
            }
            
            if (_light != null)
            {
                _light.color = color;
            }

            // Apply element color to projectile mesh/visual if possible
            var renderers = GetComponentsInChildren<Renderer>();
            foreach (var r in renderers)
            {
                // Trail and particle renderers are skipped because they were tinted above through
                // their own settings.
                if (r is TrailRenderer || r is ParticleSystemRenderer) continue;
                if (r.material != null)
                {
                    r.material.color = color;
                    r.material.EnableKeyword("_EMISSION");
                    r.material.SetColor("_EmissionColor", color);
                }
            }
        }

        /// <summary>
        /// Before Initialize, and after the projectile has been destroyed, nothing happens. The
        /// lifetime check runs before movement, so an expired projectile does not move on its last
        /// frame.
        /// </summary>
        private void Update()
        {
            if (!_initialized) return;
            
            if (_hasHit)
            {
                return;
            }
            
            _lifetime += Time.deltaTime;
            if (_lifetime > _maxLifetime)
            {
                DestroyProjectile();
                return;
            }
            
            UpdateMovement();
            CheckCollision();
        }
        
        private void UpdateMovement()
        {
            Vector3 targetPos = GetTargetPosition();
            
            // A zero aim point means there is nothing to home on, so the projectile keeps its
            // current direction.
            if (_config.IsHoming && targetPos != Vector3.zero)
            {
                // Prevent steering during the first 100ms of flight so it doesn't look "backwards"
                float timeAlive = Time.time - _spawnTime;
                if (timeAlive > 0.1f) 
                {
                    Vector3 toTarget = (targetPos - transform.position).normalized;
                    // Steering ramps from 0 at 0.1 s to the full HomingStrength at 0.5 s, since
                    // (0.5 - 0.1) * 2.5 = 1 and Lerp clamps beyond that. For example, a strength
                    // of 5 at a 0.016 s frame turns the direction 8% of the way toward the target
                    // that frame.
                    float steering = Mathf.Lerp(0f, _config.HomingStrength, (timeAlive - 0.1f) * 2.5f);
                    _direction = Vector3.Lerp(_direction, toTarget, steering * Time.deltaTime);
                    _direction.Normalize();
                }
            }
            
            transform.position += _direction * _config.Speed * Time.deltaTime;
            // LookRotation needs a non-zero vector, so rotation is left unchanged if the direction
            // has collapsed.
            if (_direction.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(_direction);
            
            UpdateJuiceVisuals();
        }
        
        /// <summary>
        /// Scale and light effects are purely cosmetic. At 0.075 s the sine peaks and the scale is
        /// 1.3x; from 0.15 s on the scale is a fixed stretch of 0.8, 0.8, 1.3.
        /// </summary>
        private void UpdateJuiceVisuals()
        {
            float timeSinceSpawn = Time.time - _spawnTime;
            if (timeSinceSpawn < 0.15f)
            {
                // Spawn Pop: Scale up from 1.0x to 1.3x then back to 1.0x
                float t = timeSinceSpawn / 0.15f;
                float popScale = 1f + Mathf.Sin(t * Mathf.PI) * 0.3f;
                transform.localScale = _baseScale * popScale;
            }
            else
            {
                // Velocity Stretching: Elongate along Z
                transform.localScale = new Vector3(_baseScale.x * 0.8f, _baseScale.y * 0.8f, _baseScale.z * 1.3f);
            }
            
            // The light pulses between 70% and 130% of its base intensity at 25 rad/s, a period of
            // about 0.25 s.
            if (_light != null)
            {
                // Subtle pulse glow
                _light.intensity = _initialLightIntensity * (1f + 0.3f * Mathf.Sin(timeSinceSpawn * 25f));
            }
        }
        
        /// <summary>
        /// Updates the aim point only while the target exists and is alive; otherwise it returns
        /// the last stored point.
        /// </summary>
        private Vector3 GetTargetPosition()
        {
            if (_config.Target != null && !_config.Target.IsDead)
            {
                _lastKnownTargetPos = _config.Target.transform.position + Vector3.up * 0.5f;
            }
            return _lastKnownTargetPos;
        }
        
        private void CheckCollision()
        {
            if (_hasHit && !_config.IsPiercing) return;
            
            Vector3 targetPos = GetTargetPosition();
            // The distance travelled this frame. It lets a fast projectile count as arriving even
            // when one step would carry it past the point.
            float frameDist = _config.Speed * Time.deltaTime;
            Vector3 currentPos = transform.position;

            // 1. Arrival at the target position when there is no live target
            if (_config.Target == null || _config.Target.IsDead)
            {
                float dSqr = (currentPos - targetPos).sqrMagnitude;
                float hitThreshold = _hitRadius * 2f;
                // Arrival means being within twice the hit radius (1.0 by default) or within one
                // frame's travel, e.g. speed 30 at 0.02 s gives 0.6. Arrival deals no direct
                // damage; only an explosion, if enabled, harms units.
                if (dSqr <= (hitThreshold * hitThreshold) || dSqr < (frameDist * frameDist))
                {
                    if (_config.ExplodeOnImpact) ApplyExplosion(currentPos);
                    _config.OnHitCallback?.Invoke();
                    SpawnImpactVFX(currentPos);
                    DestroyProjectile();
                    return;
                }
            }

            // 2. Precise Path Check (Segment-Sphere)
            float checkRadius = _hitRadius * 1.2f; 
            // The primary target counts as hit when the projectile is within 1.2 times the hit
            // radius (0.6 by default) of its raised aim point.
            float checkRadiusSqr = checkRadius * checkRadius;

            // Check Primary Target
            if (_config.Target != null && !_config.Target.IsDead && !_hitTargets.Contains(_config.Target))
            {
                float dSqr = (currentPos - targetPos).sqrMagnitude;
                float dNextSqr = (currentPos + _direction * frameDist - targetPos).sqrMagnitude;
                if (dSqr <= checkRadiusSqr || (dSqr < checkRadiusSqr && dNextSqr > dSqr))
                {
                    OnHitTarget(_config.Target);
                    // Stops checking unless piercing still has capacity left. OnHitTarget has
                    // already raised the pierce count or destroyed the projectile.
                    if (!_config.IsPiercing || _pierceCount >= _config.MaxPierceTargets) return;
                }
            }
            
            // 3. Broad Phase Check (Only if not already dead from primary hit)
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits != null)
            {
                int unitCount = allUnits.Count;
                Team? casterTeam = _config.Caster?.Team;

                for (int i = 0; i < unitCount; i++)
                {
                    UnitEntity unit = allUnits[i];
                    if (unit == null || unit.IsDead) continue;
                    
                    // Team & Ally Check
                    if (!_config.IsHeal && unit.Team == casterTeam) continue;
                    if (_config.IsHeal && unit.Team != casterTeam) continue;
                    // This excludes the caster from a heal passing through it, unless the caster
                    // is the intended target, as in a self-heal.
                    if (unit == _config.Caster && _config.Target != _config.Caster) continue;
                    if (_hitTargets.Contains(unit)) continue;
                    
                    // Units are measured from 0.5 above their pivot, matching the target aim
                    // height.
                    Vector3 uPos = unit.transform.position + Vector3.up * 0.5f;
                    if ((currentPos - uPos).sqrMagnitude <= checkRadiusSqr)
                    {
                        OnHitTarget(unit);
                        if (!_config.IsPiercing || _pierceCount >= _config.MaxPierceTargets) return;
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds the amount in a fixed order: the current (pierce-reduced) damage, plus target
        /// max-HP and caster max-HP bonuses, then the elemental adjustment (damage only), then the
        /// crit multiplier. Example: 50 base plus 2% of a 1000 HP target gives 70, and a 1.5x crit
        /// makes it 105.
        /// </summary>
        private void OnHitTarget(UnitEntity target)
        {
            if (target == null || _hitTargets.Contains(target)) return;
            _hitTargets.Add(target);
            
            float damage = _currentDamage;
            
            // Bonus scaling
            if (_config.TargetMaxHPScaling > 0f) damage += target.MaxHealth * _config.TargetMaxHPScaling;
            if (_config.CasterMaxHPScaling > 0f && _config.Caster != null) damage += _config.Caster.MaxHealth * _config.CasterMaxHPScaling;

            // Elemental Modifiers
            if (!_config.IsHeal && _config.ApplyElementalDamage && ElementalDamageSystem.Instance != null && _config.Caster != null)
            {
                var res = ElementalDamageSystem.Instance.CalculateDamage(damage, _config.Caster.Element, target.Element);
                damage = res.FinalDamage;
            }
            
            bool isCrit = false;
            // A CritChance of 0 never crits. Heals can crit as well, but only damage receives the
            // isCrit flag.
            if (_config.CanCrit && Random.value < _config.CritChance)
            {
                damage *= _config.CritMultiplier;
                isCrit = true;
            }
            
            if (_config.IsHeal) target.Heal(damage);
            else target.TakeDamage(damage, _config.Caster != null ? _config.Caster.gameObject : null, isCrit);
            
            // Status Effects (Bleed, Burn, etc.)
            if (_config.ApplyStatus && Random.value < _config.StatusChance)
            {
                ApplyStatusEffect(target);
            }
            
            // One impact effect per struck unit, so a piercing shot shows one at each unit it
            // passes.
            SpawnImpactVFX(target.transform.position + Vector3.up * 0.5f);
            
            // Extensive Hit Feedback
            if (_impactAudioCue != null && Audio.AudioManager.Instance != null)
                Audio.AudioManager.Instance.PlaySFX(_impactAudioCue, target.transform.position);
            
            if (View.CameraSystems.CameraJuice.Instance != null)
                View.CameraSystems.CameraJuice.Instance.AddTrauma(isCrit ? 0.2f : 0.05f);
            
            _config.OnHitCallback?.Invoke();
            
            // MaxPierceTargets counts pass-throughs. With 2, the first two hits continue and the
            // third ends the flight. Homing is switched off so the projectile goes straight on
            // after the first hit.
            if (_config.IsPiercing && _pierceCount < _config.MaxPierceTargets)
            {
                _pierceCount++;
                _currentDamage *= (1f - _config.PierceDamageReduction);
                _config.IsHoming = false; // No auto-tracking for other units
                return; // Keep flying!
            }
            
            // The explosion is centred on the unit's pivot, not the raised aim point, and skips
            // the unit just hit because it is already in _hitTargets.
            if (_config.ExplodeOnImpact) ApplyExplosion(target.transform.position);
            DestroyProjectile();
        }
        
        /// <summary>
        /// Damage-over-time values of 1 or less are a fraction of the target's max HP, and larger
        /// values are flat. For example, 0.05 on 2000 HP gives 100, while 25 gives 25. Slow and
        /// Weakness apply the value as a negative stat change. Status types not listed add nothing.
        /// </summary>
        private void ApplyStatusEffect(UnitEntity target)
        {
            if (StatusEffectSystem.Instance == null) return;
            GameObject caster = _config.Caster != null ? _config.Caster.gameObject : null;
            
            StatusEffects.IStatusEffect effect = _config.StatusType switch
            {
                StatusType.Burn => new StatusEffects.DamageOverTimeStatusEffect("debuff_burn", "debuff_burn", _config.StatusDuration, (_config.StatusValue <= 1f ? target.MaxHealth * _config.StatusValue : _config.StatusValue), caster, false, 1f, 0f),
                StatusType.Poison => new StatusEffects.DamageOverTimeStatusEffect("debuff_poison", "debuff_poison", _config.StatusDuration, (_config.StatusValue <= 1f ? target.MaxHealth * _config.StatusValue : _config.StatusValue), caster, false, 1f, 0f),
                StatusType.Bleed => new StatusEffects.DamageOverTimeStatusEffect("debuff_bleed", "debuff_bleed", _config.StatusDuration, (_config.StatusValue <= 1f ? target.MaxHealth * _config.StatusValue : _config.StatusValue), caster, false, 1f, 0f),
                StatusType.Slow => new StatusEffects.StatModifierStatusEffect("debuff_slow", "debuff_slow", _config.StatusDuration, false, new StatusEffects.StatModData[] { new StatusEffects.StatModData { Stat = Enums.StatType.Speed, Value = -_config.StatusValue } }),
                StatusType.Stun => new StatusEffects.CrowdControlStatusEffect("debuff_stun", "debuff_stun", _config.StatusDuration, StatusEffects.CCType.Stun, null),
                StatusType.Root => new StatusEffects.CrowdControlStatusEffect("debuff_root", "debuff_root", _config.StatusDuration, StatusEffects.CCType.Root, null),
                StatusType.Weakness => new StatusEffects.StatModifierStatusEffect("debuff_weakness", "debuff_weakness", _config.StatusDuration, false, new StatusEffects.StatModData[] { new StatusEffects.StatModData { Stat = Enums.StatType.Attack, Value = -_config.StatusValue } }),
                _ => null
            };

            if (effect != null)
            {
                // Set the interaction-specific status type
                effect.StatusType = _config.StatusType;
                StatusEffectSystem.Instance.ApplyEffect(target, effect);
            }
        }
        
        /// <summary>
        /// Explosion damage is config.Damage times the explosion percent, with no elemental
        /// adjustment or crit. Falloff is linear from full at the centre to half at the edge; for
        /// example, radius 4 at distance 2 gives 0.75.
        /// </summary>
        private void ApplyExplosion(Vector3 center)
        {
            float explosionDamage = _config.Damage * _config.ExplosionDamagePercent;
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead) continue;
                // Only the caster's team is excluded. The IsHeal setting is not checked here, so
                // an exploding heal still damages the other teams.
                if (unit.Team == _config.Caster?.Team) continue; 
                if (_hitTargets.Contains(unit)) continue;
                
                float dist = Vector3.Distance(center, unit.transform.position);
                if (dist <= _config.ExplosionRadius)
                {
                    // Falloff
                    float falloff = 1f - (dist / _config.ExplosionRadius * 0.5f);
                    unit.TakeDamage(explosionDamage * falloff, _config.Caster != null ? _config.Caster.gameObject : null, false);
                }
            }
            
            if (View.CameraSystems.CameraJuice.Instance != null)
                View.CameraSystems.CameraJuice.Instance.AddTrauma(0.3f);
        }
        
        /// <summary>
        /// Loads lazily. If the asset is absent the cache stays null, and each later call tries the
        /// load again.
        /// </summary>
        private static Forge.Core.VFX.VFXLibrary GetLibrary()
        {
            if (_cachedLibrary == null)
            {
                _cachedLibrary = Resources.Load<Forge.Core.VFX.VFXLibrary>("Config/VFXLibrary");
            }
            return _cachedLibrary;
        }

        /// <summary>
        /// Heals prefer a pooled library effect and fall back to the prefab. Damage instantiates
        /// the prefab and either plays it through its controller, sized by the explosion radius or
        /// else the hit radius, or tints its particles directly. Either way the instantiated prefab
        /// is destroyed after 2 s.
        /// </summary>
        private void SpawnImpactVFX(Vector3 position)
        {
            if (_config.IsHeal)
            {
                Forge.Core.VFX.VFXDefinition healDef = GetLibrary()?.GetById("vfx_global_heal");
                if (healDef != null)
                {
                    var controller = Forge.Core.VFX.VFXPoolManager.Instance?.Get(healDef);
                    controller?.Play(Forge.Core.VFX.VFXPlayParams.ForImpact(position, 0.6f, GetElementColor(_config.Element), 0.5f));
                }
                else if (_impactVFX != null)
                {
                    var vfx = Instantiate(_impactVFX, position, Quaternion.identity);
                    Destroy(vfx, 2f);
                }
                return;
            }
            
            if (_impactVFX != null)
            {
                var vfx = Instantiate(_impactVFX, position, Quaternion.identity);
                var vfxController = vfx.GetComponent<Forge.Core.VFX.VFXPrefabController>();
                if (vfxController != null) 
                {
                    Color impactColor = GetElementColor(_config.Element);
                    var playParams = Forge.Core.VFX.VFXPlayParams.ForImpact(position, 
                        _config.ExplosionRadius > 0 ? _config.ExplosionRadius : _hitRadius, 
                        impactColor, 
                        1f);
                    vfxController.Play(playParams);
                }
                else
                {
                    Color impactColor = GetElementColor(_config.Element);
                    var pTransform = vfx.GetComponentsInChildren<ParticleSystem>();
                    for(int i=0; i < pTransform.Length; i++)
                    {
                        var main = pTransform[i].main;
                        main.startColor = impactColor;
                     }
                }
                Destroy(vfx, 2f);
            }
        }
        
        /// <summary>
        /// The mesh hides at once while the trail and light fade over 0.15 s. Destroying the object
        /// after 0.2 s gives those fades time to finish before it disappears.
        /// </summary>
        private void DestroyProjectile()
        {
            if (_hasHit) return;
            _hasHit = true;
            
            // Stop emission so trail and particles don't "skip" across space during fade
            if (_particles != null) _particles.Stop();
            if (_light != null) StartCoroutine(ImpactLightFlashCoroutine());
            
            // Hide core mesh instantly for a clear "hit flash" feedback
            var mainRend = GetComponentsInChildren<Renderer>();
            foreach (var r in mainRend)
            {
                if (r is TrailRenderer || r is ParticleSystemRenderer) continue;
                r.enabled = false;
            }
            
            // Smoothly fade out the trail width
            if (_trail != null)
            {
                StartCoroutine(FadeOutTrailCoroutine());
            }
            
            Destroy(gameObject, 0.2f);
        }
        
        /// <summary>
        /// Shrinks the trail width to zero over the fade. The null check ends the loop if the trail
        /// is destroyed first.
        /// </summary>
        private System.Collections.IEnumerator FadeOutTrailCoroutine()
        {
            float duration = 0.15f;
            float timer = 0f;
            float startWidth = _trail.widthMultiplier;
            
            while (timer < duration && _trail != null)
            {
                timer += Time.deltaTime;
                _trail.widthMultiplier = Mathf.Lerp(startWidth, 0f, timer / duration);
                yield return null;
            }
        }

        /// <summary>
        /// Fades from whatever the pulse left the intensity at down to zero, then disables the
        /// light so no residual glow remains.
        /// </summary>
        private System.Collections.IEnumerator ImpactLightFlashCoroutine()
        {
            float timer = 0f;
            float duration = 0.15f;
            float startIntensity = _light.intensity;
            
            while (timer < duration && _light != null)
            {
                timer += Time.deltaTime;
                _light.intensity = Mathf.Lerp(startIntensity, 0f, timer / duration);
                yield return null;
            }
            if (_light != null) _light.enabled = false;
        }
    }
}
