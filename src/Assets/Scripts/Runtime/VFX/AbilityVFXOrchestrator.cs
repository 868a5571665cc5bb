/*
 * Plays visual effects for abilities and for unit hit, critical, evolution and death events. It
 * picks a VFXDefinition from a VFXLibrary and plays it through a controller taken from
 * VFXPoolManager. PlayAbilityVFX starts a coroutine that shows the cast effect at the caster and
 * waits CastDelay, or one frame when there is none. It then lets DetectActionType choose one
 * main-effect handler from the ability's effects and plays the impact sound at the first resolved
 * target. Projectiles fly in their own per-frame coroutines and go back to the pool on a hit or a
 * timeout. The area preview is instantiated outside the pool, and only HidePreview removes it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Forge.Core.Abilities;
using Forge.Core.Abilities.VFX;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Audio;
using Forge.Core.Systems.Effects;

namespace Forge.Core.VFX
{
    public class AbilityVFXOrchestrator : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake or by the first read of Instance, and shared by every caller of the static
        /// accessor.
        /// </summary>
        private static AbilityVFXOrchestrator _instance;
        /// <summary>
        /// Lazily resolves the singleton: it first looks for an existing component in the scene and
        /// otherwise creates a dedicated GameObject and adds the component, so callers always get a
        /// non-null instance.
        /// </summary>
        public static AbilityVFXOrchestrator Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<AbilityVFXOrchestrator>();
                    if (_instance == null)
                    {
                        var go = new GameObject("[VFX] AbilityVFXOrchestrator");
                        _instance = go.AddComponent<AbilityVFXOrchestrator>();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Can be assigned in the inspector. Awake loads it from Resources when it is left empty.
        /// If it is still null, every lookup through ?. yields null, and the play methods return
        /// without showing anything.
        /// </summary>
        [SerializeField] private VFXLibrary _library;
        private GameObject _previewInstance;

        private void Awake()
        {
            // A second instance destroys its own GameObject and returns before the library load,
            // so only the first registered instance keeps handling calls.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;

            if (_library == null)
            {
                _library = Resources.Load<VFXLibrary>("Config/VFXLibrary");
            }
        }

        /// <summary>
        /// Needs a non-null ability and caster. Everything else is checked per phase inside the
        /// sequence.
        /// </summary>
        public void PlayAbilityVFX(AbilitySO ability, AbilityContext context)
        {
            if (ability == null || context.Caster == null) return;
            // The sequence runs as a coroutine on this component, so ClearAll's StopAllCoroutines
            // also cancels sequences that are still waiting on their cast delay.
            StartCoroutine(PlaySequence(ability, context));
        }

        /// <summary>
        /// Plays the target element's Impact definition half a unit above the target, with size
        /// 0.5, white tint and a duration of 0.5.
        /// </summary>
        public void PlayHitVFX(UnitEntity target)
        {
            var def = _library?.Get(target.Element, VFXCategory.Impact);
            if (def == null) return;

            var ctrl = VFXPoolManager.Instance?.Get(def);
            if (ctrl == null) return;

            ctrl.Play(VFXPlayParams.ForImpact(
                target.transform.position + Vector3.up * 0.5f,
                0.5f, Color.white, 0.5f));
        }

        /// <summary>
        /// Uses the same Impact definition as a normal hit, but with size 0.8, red tint and a
        /// duration of 0.6, so a critical hit stands out.
        /// </summary>
        public void PlayCriticalHitVFX(UnitEntity target)
        {
            var def = _library?.Get(target.Element, VFXCategory.Impact);
            if (def == null) return;

            var ctrl = VFXPoolManager.Instance?.Get(def);
            if (ctrl == null) return;

            ctrl.Play(VFXPlayParams.ForImpact(
                target.transform.position + Vector3.up * 0.5f,
                0.8f, Color.red, 0.6f));
        }

        /// <summary>
        /// Looks up the Cast definition for ElementType.None whatever the target's element is, and
        /// plays it yellow for one second.
        /// </summary>
        public void PlayEvolutionVFX(UnitEntity target)
        {
            var def = _library?.Get(ElementType.None, VFXCategory.Cast);
            if (def == null) return;

            var ctrl = VFXPoolManager.Instance?.Get(def);
            if (ctrl == null) return;

            ctrl.Play(VFXPlayParams.ForImpact(
                target.transform.position + Vector3.up * 0.5f,
                1.0f, Color.yellow, 1.0f));
        }

        /// <summary>
        /// Uses the target element's Cast category, not Impact, and plays it gray for one second.
        /// </summary>
        public void PlayDeathVFX(UnitEntity target)
        {
            var def = _library?.Get(target.Element, VFXCategory.Cast);
            if (def == null) return;

            var ctrl = VFXPoolManager.Instance?.Get(def);
            if (ctrl == null) return;

            ctrl.Play(VFXPlayParams.ForImpact(
                target.transform.position + Vector3.up * 0.5f,
                1.0f, Color.gray, 1.0f));
        }

        /// <summary>
        /// Keeps at most one preview alive by hiding any previous one first. The preview is a plain
        /// Instantiate, not a pooled controller, so it stays until HidePreview destroys it.
        /// </summary>
        public void ShowPreview(AbilitySO ability, Vector3 center)
        {
            HidePreview();
            var def = _library?.Get(ability.Element, VFXCategory.AOE);
            if (def != null && def.MainPrefab != null)
            {
                _previewInstance = Instantiate(def.MainPrefab, center, Quaternion.identity);
                var ctrl = _previewInstance.GetComponent<VFXPrefabController>();
                if (ctrl != null)
                {
                    // Tints the preview white at half alpha so it reads as a marker and not as the
                    // live effect.
                    ctrl.ApplyColor(new Color(1, 1, 1, 0.5f)); 
                }
                // Scale
                Transform scaleRoot = _previewInstance.transform;
                // Scales the controller's AreaScaleRoot when it has one, otherwise the prefab
                // root. For example, an EffectRange of 4 gives a localScale of (4, 4, 4).
                if (ctrl != null && ctrl.AreaScaleRoot != null) scaleRoot = ctrl.AreaScaleRoot;
                
                scaleRoot.localScale = Vector3.one * ability.EffectRange;
            }
        }

        public void HidePreview()
        {
            if (_previewInstance != null)
            {
                // Clearing the field after Destroy lets the next ShowPreview or HidePreview see
                // that no preview exists.
                Destroy(_previewInstance);
                _previewInstance = null;
            }
        }

        private IEnumerator PlaySequence(AbilitySO ability, AbilityContext context)
        {
            // The color is resolved once, so the cast and the main effect share the same tint.
            var col = GetColor(ability);

            // Phase 1: Cast
            PlayCast(ability, context, col);

            // Wait CastDelay
            if (ability.CastDelay > 0)
            {
                yield return new WaitForSeconds(ability.CastDelay);
            }
            else
            {
                // Even with no cast delay, the main effect starts at least one frame after the
                // cast effect.
                yield return null; // 1-frame wait
            }

            // Phase 2: Main effect
            PlayMainEffect(ability, context, col);

            // Audio Impact
            if (ability.ImpactSound != null && context.ResolvedTargets.Count > 0)
            {
                // The sound plays only at the first resolved target, and only when the list is
                // non-empty and that entry is not null.
                var mainTarget = context.ResolvedTargets[0];
                if (mainTarget != null)
                {
                    AudioManager.Instance?.PlaySFX(ability.ImpactSound, mainTarget.transform.position);
                }
            }
        }

        private void PlayCast(AbilitySO ability, AbilityContext context, Color col)
        {
            VFXDefinition def = null;

            // Priority chain: VFXOverride > VFXDefinitionSet > Element fallback
            if (ability.VFXOverride != null && !string.IsNullOrEmpty(ability.VFXOverride.OverrideDefinitionId))
            {
                var overrideDef = _library?.GetById(ability.VFXOverride.OverrideDefinitionId);
                // The override is only taken when its category is Cast, so an override id meant
                // for another category falls through to the definition set and then to the
                // element's Cast definition.
                if (overrideDef != null && overrideDef.Category == VFXCategory.Cast)
                    def = overrideDef;
            }
            if (def == null)
            {
                // The definition set is looked up by the ability asset's name. Its CastVFX wins
                // over the element default when present.
                var defSet = _library?.GetSetByAbilityId(ability.name);
                def = defSet?.CastVFX ?? _library?.Get(ability.Element, VFXCategory.Cast);
            }

            if (def != null)
            {
                var ctrl = VFXPoolManager.Instance?.Get(def, context);
                // ScaleOverride from the override asset scales the cast effect. Without an
                // override the multiplier is 1.
                var scaleMult = ability.VFXOverride != null ? ability.VFXOverride.ScaleOverride : 1f;
                if (ctrl == null) return;
                // The cast covers 40% of EffectRange, and its duration spans the cast delay plus
                // 0.2 with a floor of 0.5. A CastDelay of 0.1 gives max(0.3, 0.5) = 0.5, and a
                // CastDelay of 1 gives 1.2.
                ctrl.Play(new VFXPlayParams
                {
                    StartPosition = context.Caster.transform.position + Vector3.up * 0.5f,
                    AbilityRange = ability.EffectRange * 0.4f,
                    Duration = Mathf.Max(ability.CastDelay + 0.2f, 0.5f),
                    Color = col,
                    ApplyColor = def.ApplyElementColor,
                    ScaleMultiplier = scaleMult
                });
            }
        }

        private void PlayMainEffect(AbilitySO ability, AbilityContext context, Color col)
        {
            // Exactly one handler runs per sequence. An action type not listed here plays no main
            // effect.
            var type = DetectActionType(ability);

            switch (type)
            {
                case VFXActionType.SingleDamage:
                    PlayImpactOnTargets(ability, context, col);
                    break;
                case VFXActionType.AOE:
                    PlayAOE(ability, context, col);
                    break;
                case VFXActionType.Heal:
                    PlayHeal(ability, context, col);
                    break;
                case VFXActionType.Beam:
                    PlayBeam(ability, context, col);
                    break;
                case VFXActionType.Cone:
                    PlayCone(ability, context, col);
                    break;
                case VFXActionType.Zone:
                    PlayZone(ability, context, col);
                    break;
                case VFXActionType.Dash:
                    PlayDash(ability, context, col);
                    break;
                case VFXActionType.Projectile:
                    PlayProjectiles(ability, context, col);
                    break;
                default:
                    break;
            }
        }

        private void PlayImpactOnTargets(AbilitySO ability, AbilityContext context, Color col)
        {
            // One pooled Impact controller is taken per living target, sized at 30% of
            // EffectRange. No effect is played at all when the element has no Impact definition.
            var def = _library?.Get(ability.Element, VFXCategory.Impact);
            foreach (var target in context.ResolvedTargets)
            {
                if (target == null || target.IsDead || def == null) continue;
                var ctrl = VFXPoolManager.Instance?.Get(def, context);
                if (ctrl == null) continue;
                
                ctrl.Play(VFXPlayParams.ForImpact(
                    target.transform.position + Vector3.up * 0.5f,
                    ability.EffectRange * 0.3f, col,
                    def.GetEffectiveDuration(0.5f)));
            }
        }

        private void PlayAOE(AbilitySO ability, AbilityContext context, Color col)
        {
            // The area is centered on the average position of the non-null targets, or on the
            // caster when no targets were resolved.
            var center = context.ResolvedTargets.Count > 0
                ? GetCenter(context.ResolvedTargets)
                : context.Caster.transform.position;

            // Defaults to 3.5 unless an effect supplies a positive radius. The first qualifying
            // effect in list order wins. For example, [DamageActionEffect with IsAOE and Radius 0,
            // CreateZoneEffect with Radius 5] skips the first effect and takes 5.
            var radius = 3.5f;
            if (ability.Effects != null)
            {
                foreach (var e in ability.Effects)
                {
                    if (e is ApplyStatusEffect applyEffect && applyEffect.IsAOE && applyEffect.AOERadius > 0f)
                    {
                        radius = applyEffect.AOERadius;
                        break;
                    }
                    if (e is DamageActionEffect dmgEffect && dmgEffect.IsAOE && dmgEffect.Radius > 0f)
                    {
                        radius = dmgEffect.Radius;
                        break;
                    }
                    if (e is HealActionEffect healEffect && healEffect.IsAOE && healEffect.Radius > 0f)
                    {
                        radius = healEffect.Radius;
                        break;
                    }
                    if (e is CreateZoneEffect zoneEffect && zoneEffect.Radius > 0f)
                    {
                        radius = zoneEffect.Radius;
                        break;
                    }
                }
            }

            // Zone/AOE VFX
            VFXDefinition def = null;
            // Unlike PlayCast, the override is accepted here whatever its category. The element's
            // AOE definition is used only when there is no override or its id is not found.
            if (ability.VFXOverride != null && !string.IsNullOrEmpty(ability.VFXOverride.OverrideDefinitionId))
            {
                def = _library?.GetById(ability.VFXOverride.OverrideDefinitionId);
            }
            if (def == null)
                def = _library?.Get(ability.Element, VFXCategory.AOE);
            if (def != null)
            {
                var ctrl = VFXPoolManager.Instance?.Get(def, context);
                // The area effect is lifted 0.05 above the center so it sits just over the ground.
                var playParams = VFXPlayParams.ForAOE(center + Vector3.up * 0.05f,
                    radius, col, def.GetEffectiveDuration(1.0f));
                // The reference transform is the first target when any exist, otherwise the
                // caster.
                playParams.ReferenceTransform = context.ResolvedTargets.Count > 0
                    ? context.ResolvedTargets[0].transform
                    : context.Caster.transform;
                if (ctrl != null)
                    ctrl.Play(playParams);
            }

            // Impact on each target
            VFXDefinition impactDef = null;
            // Impacts have their own override id, separate from the area override, falling back to
            // the element's Impact definition.
            if (ability.VFXOverride != null && !string.IsNullOrEmpty(ability.VFXOverride.ImpactDefinitionId))
            {
                impactDef = _library?.GetById(ability.VFXOverride.ImpactDefinitionId);
            }
            if (impactDef == null)
                impactDef = _library?.Get(ability.Element, VFXCategory.Impact);
            foreach (var target in context.ResolvedTargets)
            {
                // Each living target gets its own fixed-size impact, with size 0.5 and a duration
                // of 0.4, whatever the radius is. Dead and null entries are skipped.
                if (target == null || target.IsDead) continue;
                var proj = VFXPoolManager.Instance?.Get(impactDef, context);
                var playParams = VFXPlayParams.ForImpact(
                    target.transform.position + Vector3.up * 0.5f,
                    0.5f, col, 0.4f);
                playParams.ReferenceTransform = target.transform;
                if (proj == null) continue;
                proj.Play(playParams);
            }
        }

        private void PlayHeal(AbilitySO ability, AbilityContext context, Color col)
        {
            // Plays an Aura attached to each non-null target's transform. Unlike impacts, dead
            // targets are not filtered out. The duration falls back to 0.8 when no definition
            // exists.
            var def = _library?.Get(ability.Element, VFXCategory.Aura);
            foreach (var target in context.ResolvedTargets)
            {
                if (target == null) continue;
                var ctrl = VFXPoolManager.Instance?.Get(def, context);
                if (ctrl == null) continue;
                
                ctrl.Play(VFXPlayParams.ForAura(
                    target.transform, ability.EffectRange * 0.3f,
                    col, def?.GetEffectiveDuration(0.8f) ?? 0.8f));
            }
        }

        private void PlayBeam(AbilitySO ability, AbilityContext context, Color col)
        {
            // A beam needs at least one target. It runs from the caster to the first target only,
            // with both ends 0.8 above their positions.
            if (context.ResolvedTargets.Count == 0) return;

            var def = _library?.Get(ability.Element, VFXCategory.Beam);
            var target = context.ResolvedTargets[0];
            if (target == null) return;

            var start = context.Caster.transform.position + Vector3.up * 0.8f;
            var end = target.transform.position + Vector3.up * 0.8f;

            if (def != null)
            {
                var ctrl = VFXPoolManager.Instance?.Get(def, context);
                if (ctrl == null) return;
                ctrl.Play(VFXPlayParams.ForBeam(start, end, col,
                    def.GetEffectiveDuration(0.6f)));
            }
        }

        private void PlayCone(AbilitySO ability, AbilityContext context, Color col)
        {
            var def = _library?.Get(ability.Element, VFXCategory.Cone);
            if (def == null) return;

            // The cone points at the first target when one exists, otherwise along the caster's
            // facing.
            var dir = (context.ResolvedTargets.Count > 0
                ? (context.ResolvedTargets[0].transform.position - context.Caster.transform.position).normalized
                : context.Caster.transform.forward);

            // Direction pointing back toward the camera
            var camForward = Camera.main != null
                ? -Camera.main.transform.forward
                : Vector3.back;

            // Build spawn position: action direction + camera direction
            var fxOffset = Vector3.up * 0.5f + dir * 0.6f + camForward * 0.3f;

            // If the catalog definition has a PositionOffset, also add it
            if (def.PositionOffset != Vector3.zero)
                fxOffset += def.PositionOffset;

            // The spawn position already contains the offset, and the same offset is also passed
            // as PositionOffset for when the effect is attached.
            var casterPos = context.Caster.transform.position + fxOffset;

            var ctrl = VFXPoolManager.Instance?.Get(def, context);

            // Get ability config for dynamic params
            float coneAoe = ability.EffectRange;
            float coneDur = def.GetEffectiveDuration(0.7f);
            // A FlamethrowerEffect replaces the range and duration only with positive values, and
            // a positive cone angle is pushed to the controller before Play. The loop does not
            // break, so a later FlamethrowerEffect overrides an earlier one.
            if (ability.Effects != null)
            {
                foreach (var e in ability.Effects)
                {
                    if (e is FlamethrowerEffect fe)
                    {
                        if (fe.Range > 0f) coneAoe = fe.Range;
                        if (fe.Duration > 0f) coneDur = fe.Duration;
                        if (fe.ConeAngle > 0f && ctrl != null)
                            ctrl.ApplyConeAngle(fe.ConeAngle);
                    }
                }
            }

            // The effect attaches to the caster when the definition asks for it. Otherwise it
            // attaches to the first target if AttachToTarget is set and a target exists, else to
            // nothing.
            ctrl?.Play(new VFXPlayParams
            {
                StartPosition = casterPos,
                Direction = dir,
                AbilityRange = coneAoe,
                Duration = coneDur,
                Color = col,
                ApplyColor = def.ApplyElementColor,
                AttachTo = def.AttachToCaster ? context.Caster.transform
                    : (def.AttachToTarget && context.ResolvedTargets.Count > 0) ? context.ResolvedTargets[0].transform : null,
                PositionOffset = fxOffset,
                ReferenceTransform = context.Caster.transform
            });
        }

        private void PlayZone(AbilitySO ability, AbilityContext context, Color col)
        {
            // The zone is centered on the first target, or on the caster when there are none. Its
            // size is EffectRange, not the zone effect's radius.
            var center = context.ResolvedTargets.Count > 0
                ? context.ResolvedTargets[0].transform.position
                : context.Caster.transform.position;

            var def = _library?.Get(ability.Element, VFXCategory.Zone);
            if (def == null) return;

            // Get zone duration from CreateZoneEffect
            float zoneDur = 0f;
            // Only the first CreateZoneEffect supplies the duration. A missing or non-positive
            // duration becomes 3 seconds.
            foreach (var e in ability.Effects)
            {
                if (e is CreateZoneEffect ze)
                {
                    zoneDur = ze.Duration;
                    break;
                }
            }

            var ctrl = VFXPoolManager.Instance?.Get(def, context);
            if (ctrl == null) return;
            
            ctrl.Play(VFXPlayParams.ForAOE(center, ability.EffectRange, col, zoneDur > 0f ? zoneDur : 3.0f));
        }

        /// <summary>
        /// Plays a zone without an ability context, for callers that already know the center,
        /// radius and duration. The lookup order is override id, then the element's Zone
        /// definition, then its AOE definition. A duration of zero or less becomes 3 seconds.
        /// </summary>
        public void PlayStandaloneZone(AbilitySO ability, Vector3 center, float radius, float duration)
        {
            // Try zone-specific VFX first, fall back to AOE
            VFXDefinition def = null;
            if (ability.VFXOverride != null && !string.IsNullOrEmpty(ability.VFXOverride.OverrideDefinitionId))
            {
                def = _library?.GetById(ability.VFXOverride.OverrideDefinitionId);
            }
            if (def == null)
                def = _library?.Get(ability.Element, VFXCategory.Zone);
            if (def == null)
                def = _library?.Get(ability.Element, VFXCategory.AOE);
            if (def == null) return;

            var col = GetColor(ability);
            var ctrl = VFXPoolManager.Instance?.Get(def);
            if (ctrl == null) return;
            
            ctrl.Play(VFXPlayParams.ForAOE(center, radius, col, duration > 0f ? duration : 3.0f));
        }

        private void PlayDash(AbilitySO ability, AbilityContext context, Color col)
        {
            VFXDefinition def = null;
            if (ability.VFXOverride != null && !string.IsNullOrEmpty(ability.VFXOverride.OverrideDefinitionId))
            {
                def = _library?.GetById(ability.VFXOverride.OverrideDefinitionId);
            }
            if (def == null)
                def = _library?.Get(ability.Element, VFXCategory.Dash);
            if (def == null) return;

            var start = context.Caster.transform.position;
            // The dash ends at the first target, or EffectRange ahead of the caster when there are
            // no targets.
            var end = context.ResolvedTargets.Count > 0 
                ? context.ResolvedTargets[0].transform.position 
                : start + context.Caster.transform.forward * ability.EffectRange;

            var ctrl = VFXPoolManager.Instance?.Get(def, context);
            if (ctrl == null) return;

            var dir = (end - start).normalized;
            // Normalizing a near-zero vector gives zero, as happens when the target stands on the
            // caster, so the caster's facing is used instead.
            if (dir.sqrMagnitude < 0.001f) dir = context.Caster.transform.forward;

            // The range is the real start-to-end distance. The effect stays attached to the
            // caster, raised 0.1.
            ctrl.Play(new VFXPlayParams
            {
                StartPosition = start,
                Direction = dir,
                AbilityRange = Vector3.Distance(start, end),
                Duration = def.GetEffectiveDuration(0.8f),
                Color = col,
                ApplyColor = def.ApplyElementColor,
                AttachTo = context.Caster.transform,
                PositionOffset = Vector3.up * 0.1f,
                ReferenceTransform = context.Caster.transform
            });
        }

        private void PlayProjectiles(AbilitySO ability, AbilityContext context, Color col)
        {
            // If ability has ProjectileEffect, let OnProjectileEvent handle VFX per projectile
            // to avoid double projectiles from both the ability action and the effect handler
            if (ability != null && ability.Effects != null)
            {
                foreach (var e in ability.Effects)
                {
                    if (e is ProjectileEffect)
                        return; // Skip ability-level VFX; OnProjectileEvent handles it
                }
            }

            var def = _library?.Get(ability.Element, VFXCategory.Projectile);
            var count = 1;
            var speed = 15f;

            foreach (var effect in ability.Effects)
            {
                if (effect is ProjectileEffect proj)
                {
                    count = proj.Count;
                    if (proj.Speed > 0f) speed = proj.Speed;
                    break;
                }
            }

            // Apply SPD modifier
            if (context.Caster != null)
            {
                // The speed modifier scales projectile speed with a floor of 0.1×. A modifier of
                // 0.2 turns 15 into 18, and a modifier of -1.5 is clamped to 0.1, giving 1.5.
                var spdMod = StatModifierCalculator.GetSpeedModifier(context.Caster);
                var spdMult = Mathf.Max(0.1f, 1f + spdMod);
                speed *= spdMult;
            }

            // No more projectiles are launched than there are resolved targets, so each projectile
            // goes to a distinct target index.
            for (int i = 0; i < Mathf.Min(count, context.ResolvedTargets.Count); i++)
            {
                var target = context.ResolvedTargets[i % context.ResolvedTargets.Count];
                if (target == null || def == null) continue;

                var proj = VFXPoolManager.Instance?.Get(def, context);
                if (proj != null)
                {
                    // Each projectile gets its own coroutine, starting 0.4 above the caster and
                    // living at most the definition's effective duration, which defaults to 3.
                    StartCoroutine(ProjectileRoutine(proj,
                        context.Caster.transform.position + Vector3.up * 0.4f,
                        target, speed, col,
                        def.GetEffectiveDuration(3.0f), ability, context));
                }
            }
        }

        /// <summary>
        /// Homes toward the target's current position every frame. Within 0.4 of the target it
        /// plays an impact and returns the controller to the pool. If time runs out or the target
        /// is destroyed or dies, the controller is returned without an impact.
        /// </summary>
        private IEnumerator ProjectileRoutine(VFXPrefabController ctrl,
            Vector3 start, UnitEntity target, float speed, Color col,
            float maxDur, AbilitySO ability, AbilityContext context)
        {
            ctrl.transform.position = start;
            ctrl.ApplyColor(col);

            float elapsed = 0f;
            while (elapsed < maxDur && target != null && !target.IsDead)
            {
                var targetPos = target.transform.position + Vector3.up * 0.4f;
                var currentPos = ctrl.transform.position;
                var diff = targetPos - currentPos;

                if (diff.magnitude < 0.4f)
                {
                    // Impact — use ability-specific override if available
                    VFXDefinition impactDef = null;
                    // An impact override id on the ability takes priority. Otherwise the element's
                    // Impact definition is used, with the default element when the ability is
                    // null.
                    if (ability != null && ability.VFXOverride != null && !string.IsNullOrEmpty(ability.VFXOverride.ImpactDefinitionId))
                    {
                        impactDef = _library?.GetById(ability.VFXOverride.ImpactDefinitionId);
                    }
                    else
                    {
                        impactDef = _library?.Get(ability?.Element ?? default(ElementType), VFXCategory.Impact);
                    }
                    var impact = VFXPoolManager.Instance?.Get(impactDef, context);
                    if (impact != null)
                        impact.Play(VFXPlayParams.ForImpact(ctrl.transform.position, 0.5f, col, 0.4f));
                    VFXPoolManager.Instance?.Return(ctrl);
                    yield break;
                }

                // The projectile faces its travel direction. MoveTowards never overshoots, and at
                // speed 18 with a 0.02 frame time it moves 0.36 per frame.
                ctrl.transform.rotation = Quaternion.LookRotation(diff.normalized);
                ctrl.transform.position = Vector3.MoveTowards(currentPos, targetPos, speed * Time.deltaTime);

                elapsed += Time.deltaTime;
                yield return null; // 1-frame in projectile routine — intentional for smooth per-frame movement
            }

            VFXPoolManager.Instance?.Return(ctrl);
        }

        /// <summary>
        /// The first non-null effect that matches a check decides the action type, so the order of
        /// the Effects list matters. A non-AOE ApplyStatusEffect does not decide anything, and the
        /// loop moves on.
        /// </summary>
        private VFXActionType DetectActionType(AbilitySO ability)
        {
            foreach (var effect in ability.Effects)
            {
                if (effect == null) continue;

                if (effect is TsunamiEffect) return VFXActionType.Beam;
                if (effect is ProjectileEffect) return VFXActionType.Projectile;
                if (effect is CreateZoneEffect) return VFXActionType.Zone;
                if (effect is FlamethrowerEffect) return VFXActionType.Cone;
                if (effect is MovementActionEffect) return VFXActionType.Dash;
                
                if (effect is HealActionEffect he)
                    return he.IsAOE ? VFXActionType.AOE : VFXActionType.Heal;
                if (effect is DamageActionEffect dmg)
                    return dmg.IsAOE ? VFXActionType.AOE : VFXActionType.SingleDamage;
                if (effect is ApplyStatusEffect buff && buff.IsAOE)
                    return VFXActionType.AOE;
            }

            // Multi-target with range → Cone fallback
            if (ability.MaxTargets > 1 && ability.EffectRange > 0f)
            {
                // Check if ability legitimately wants an AOE (e.g. TargetSelection.All)
                if (ability.TargetSelection == TargetSelection.All)
                    return VFXActionType.AOE;
                return VFXActionType.Cone; // Directional ability with range = cone-like
            }
            // Reached only when MaxTargets is 1 or less, or EffectRange is 0 or less. MaxTargets 2
            // with range 0 gives SingleDamage, while MaxTargets 3 with range 0 gives AOE.
            if (ability.MaxTargets <= 2)
                return VFXActionType.SingleDamage;

            return VFXActionType.AOE;
        }

        private Color GetColor(AbilitySO ability)
        {
            // Uses the effective color from AbilityVFXSystem when that system exists, and white
            // otherwise.
            if (AbilityVFXSystem.Instance != null)
                return AbilityVFXSystem.Instance.GetEffectiveColor(ability);
            return Color.white;
        }

        /// <summary>
        /// Averages the non-null positions. For example, (0,0,0) and (4,0,2) give (2,0,1). An empty
        /// or all-null list gives the world origin.
        /// </summary>
        private Vector3 GetCenter(List<UnitEntity> targets)
        {
            var center = Vector3.zero;
            var count = 0;
            foreach (var t in targets)
            {
                if (t != null)
                {
                    center += t.transform.position;
                    count++;
                }
            }
            return count > 0 ? center / count : Vector3.zero;
        }

        /// <summary>
        /// Stops the pending ability sequences and the projectiles in flight, then clears the pool.
        /// The preview instance lives outside the pool, and only HidePreview removes it.
        /// </summary>
        public void ClearAll()
        {
            StopAllCoroutines();
            VFXPoolManager.Instance?.ClearAll();
        }
    }
}
