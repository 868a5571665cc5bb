/*
 * Runs one configurable movement ability. It either moves the caster itself (Dash, Teleport, Leap)
 * or pushes and pulls enemy units. Caster movement runs as a coroutine on the caster. The
 * coroutine works out a floor-level destination and can step back first. While moving it makes the
 * collider a trigger and the rigidbody kinematic, moves frame by frame while laying trail zones
 * and hitting enemies along the path, then puts those settings back. Displacement moves one
 * target, or every enemy inside a scaled radius, with a DOTween move after pausing that unit's
 * ground constraint. Both paths shorten endpoints at obstacles by raycast and take heights from
 * GetGroundedPosition.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Forge.Core.Logic;
using Forge.Core.Logic.Handlers;
using Forge.Core.VFX;
using Forge.Core.Logic.Components;
using Forge.View.CameraSystems;

namespace Forge.Core.Abilities
{
    [System.Serializable]
    public class MovementActionEffect : AbilityEffect
    {
        [Header("Movement Core")]
        public MovementActionType Type = MovementActionType.Dash;
        /// <summary>
        /// Caster moves use at least 2 m (see CalculateCasterDestination). Knockback pushes this
        /// far. Pull brings the unit this much closer to the centre, but never nearer than 0.5 m.
        /// </summary>
        public float Distance = 5f;
        /// <summary>
        /// Seconds of movement; also passed as the lock-break time and used to size
        /// ground-constraint pauses.
        /// </summary>
        public float Duration = 0.3f;

        /// <summary>
        /// Leap only: the extra height at the middle of the flight, from a sine curve that is zero
        /// at both ends.
        /// </summary>
        public float JumpHeight = 3f;

        /// <summary>
        /// For caster moves this picks the landing point relative to the target. For AOE
        /// displacement, FromTargetToCaster centres the area on the target; any other value centres
        /// it on the caster.
        /// </summary>
        public MovementDestination Destination = MovementDestination.FromTargetToCaster;
        
        [Header("Windup & Overshoot")]
        public bool WindupStepBack = false;
        public float WindupDistance = 1.5f;
        public float WindupDuration = 0.25f;
        /// <summary>
        /// Used only by BehindTarget: how far past the target's centre the caster lands, never less
        /// than 1.5 m.
        /// </summary>
        public float OvershootDistance = 4.5f;

        [Header("Burrow / Dig Settings")]
        public bool BurrowUnderground = false;
        /// <summary>
        /// Negative value sinks the caster along a sine curve. With -0.8, the caster is 0.8 m below
        /// the straight path at the halfway time.
        /// </summary>
        public float BurrowDepth = -0.8f;

        [Header("Damage & Trail")]
        public float ImpactDamage = 0f;
        /// <summary>
        /// Drops an AbilityZone roughly every 0.8 m of ground covered. If TrailZonePrefab is set,
        /// it is also spawned once as a continuous visual that follows the caster.
        /// </summary>
        public bool LeaveTrail = false;
        public GameObject TrailZonePrefab; // Optional custom prefab
        /// <summary>
        /// Scaled and passed to each trail zone as its baseDamage.
        /// </summary>
        public float TrailDPS = 30f;
        /// <summary>
        /// Lifetime of each trail zone, and the delay before the continuous trail visual is
        /// destroyed.
        /// </summary>
        public float TrailDuration = 3f;
        /// <summary>
        /// Passed unchanged to every trail zone, which shares these list instances.
        /// </summary>
        public List<ApplyStatusEffect> EntryEffects = new List<ApplyStatusEffect>();
        public List<ApplyStatusEffect> TickEffects = new List<ApplyStatusEffect>();

        [Header("AOE (For Knockback/Pull)")]
        public bool IsAOE = false;
        /// <summary>
        /// Scaled by the context before use, so the real radius can differ from this value.
        /// </summary>
        public float AOERadius = 5f;

        /// <summary>
        /// Self-movement types start a coroutine and return at once, so their effects land over
        /// later frames. Displacement types act right away. In AOE mode every living non-ally
        /// within the radius is moved; otherwise only a living target is moved, away from or toward
        /// the caster.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null || context.Caster.IsDead) return;

            // Handle Self-Movement (Dash, Teleport, Leap)
            if (Type == MovementActionType.Dash || Type == MovementActionType.Teleport || Type == MovementActionType.Leap)
            {
                // The first MonoBehaviour found on the caster hosts the coroutine. If there is
                // none or it is inactive, the ability does nothing but still returns.
                var monoBehaviour = context.Caster.GetComponent<MonoBehaviour>();
                if (monoBehaviour != null && monoBehaviour.isActiveAndEnabled)
                {
                    monoBehaviour.StartCoroutine(MoveCasterRoutine(context, target));
                }
                return;
            }

            // Handle Displacement / Area Movement (Knockback, Pull)
            if (IsAOE)
            {
                // Units are chosen by 3D distance from centerPos, not from the caster.
                float scaledRadius = context.GetScaledRadius(AOERadius);
                Vector3 centerPos = (target != null && Destination == MovementDestination.FromTargetToCaster) 
                    ? target.transform.position : context.Caster.transform.position;

                // A missing BattleManager skips unit selection, but the VFX and camera shake below
                // still play.
                var allUnits = BattleManager.Instance?.GetAllUnits();
                if (allUnits != null)
                {
                    foreach (var unit in allUnits)
                    {
                        // Skips the caster's own team, so the caster and its allies are never
                        // displaced.
                        if (unit == null || unit.IsDead || unit.Team == context.Caster.Team) continue;

                        float distToCaster = Vector3.Distance(centerPos, unit.transform.position);
                        if (distToCaster <= scaledRadius)
                        {
                            MoveTarget(context, unit, centerPos);
                        }
                    }
                }
                
                // Plays even when no unit was inside the radius.
                PlayAOEVFX(context, centerPos, scaledRadius);
                if (CameraJuice.Instance != null) CameraJuice.Instance.AddTrauma(0.4f);
            }
            else if (target != null && !target.IsDead)
            {
                // Single target displacement
                MoveTarget(context, target, context.Caster.transform.position);
            }
        }

        /// <summary>
        /// Order matters. The destination is fixed first, then physics is switched off, VFX are
        /// spawned, one frame passes, and only then does the caster move. Collider, rigidbody and
        /// visual offsets are put back at the end, and the combat brain is told where the caster
        /// landed.
        /// </summary>
        private IEnumerator MoveCasterRoutine(AbilityContext context, UnitEntity target)
        {
            // Break lock and FREEZE NavMeshAgent velocities to prevent navigational drift overriding manual transform position
            context.Caster.GetComponent<UnitCombatBrain>()?.BreakLockForDisplacement(Duration);

            // Starting position; replaced by the windup point if a windup runs.
            Vector3 startPos = context.Caster.transform.position;
            // Computed before the windup so the step-back direction can point away from it;
            // computed again after the windup.
            Vector3 endPos = CalculateCasterDestination(context, target, startPos);
            // Only the height is replaced; x and z stay as CalculateCasterDestination returned
            // them.
            endPos = GetGroundedPosition(endPos, startPos.y); // Snap final destination to arena floor

            // 1. Anticipation Windup (Step Back)
            if (WindupStepBack)
            {
                // Points away from the destination on the flat plane. It is not re-normalized
                // after y is zeroed, so a height difference shortens the step.
                Vector3 backDir = (startPos - endPos).normalized;
                backDir.y = 0;
                // Falls back to stepping straight backwards when start and destination coincide.
                if (backDir.sqrMagnitude < 0.001f) backDir = -context.Caster.transform.forward;
                
                Vector3 windupPos = startPos + backDir * WindupDistance;
                windupPos = GetGroundedPosition(windupPos, startPos.y); // Snap windup height to prevent floating

                float wElapsed = 0f;

                // Straight-line step back. It stops at once if the caster dies, before any
                // collider or rigidbody setting has been changed.
                while (wElapsed < WindupDuration)
                {
                    if (context.Caster == null || context.Caster.IsDead) yield break;
                    wElapsed += Time.deltaTime;
                    float wT = Mathf.Clamp01(wElapsed / WindupDuration);
                    context.Caster.transform.position = Vector3.Lerp(startPos, windupPos, wT);
                    yield return null;
                }

                // Start dash from windup position
                startPos = windupPos;
                // Recomputed because every mode measures from startPos. For example, a forward
                // dash with no target now ends actualDistance beyond the windup point, not the
                // original spot.
                endPos = CalculateCasterDestination(context, target, startPos);
                endPos = GetGroundedPosition(endPos, startPos.y);
            }

            // Pause ground constraint for the entire movement including windup
            var groundConstraint = context.Caster.GetComponent<Forge.Core.Logic.Components.UnitGroundConstraint>();
            // Covers windup and movement plus 0.15 s of margin. WindupDuration is added even when
            // no windup runs.
            groundConstraint?.PauseForDisplacementTime(Duration + WindupDuration + 0.15f);

            // Control collisions and visuals during movement
            var casterCol = context.Caster.GetComponent<Collider>();
            // Original flags are saved here so they can be put back after teleport or after the
            // movement loop.
            bool originalIsTrigger = casterCol != null ? casterCol.isTrigger : false;
            if (casterCol != null) casterCol.isTrigger = true; // Ghost mode: prevents jitter on blocking obstacles

            var casterRb = context.Caster.GetComponent<Rigidbody>();
            bool originalIsKinematic = casterRb != null ? casterRb.isKinematic : false;
            if (casterRb != null) casterRb.isKinematic = true; // Prevents external physics forces from jerking caster

            Transform visualTransform = null;
            Vector3 originalVisualLocalPos = Vector3.zero;
            var renderer = context.Caster.GetComponentInChildren<SpriteRenderer>();
            if (renderer != null)
            {
                // Uses the sprite's parent as the visual root unless that parent is the caster
                // itself; its local offset is restored after the move.
                visualTransform = renderer.transform.parent != null && renderer.transform.parent != context.Caster.transform ? renderer.transform.parent : renderer.transform;
                originalVisualLocalPos = visualTransform.localPosition;
            }

            // Spawn Dash VFX bound to caster transform
            GameObject dashVFX = PlayEffectVFX(context, context.Caster);
            // Parented one unit above the caster's origin so it follows the caster during the
            // move.
            if (dashVFX != null)
            {
                dashVFX.transform.SetParent(context.Caster.transform);
                dashVFX.transform.localPosition = Vector3.up;
            }

            // Movement starts only after this frame has passed.
            yield return null; // Wait 1 frame to ensure VFX particles and collider handlers are fully initialized

            // 2. Continuous Trail VFX
            GameObject continuousTrailVFX = null;
            if (LeaveTrail && TrailZonePrefab != null)
            {
                // Left unparented and moved by hand in the loop below, so it lags nothing and can
                // be left behind to fade.
                continuousTrailVFX = Object.Instantiate(TrailZonePrefab, new Vector3(startPos.x, startPos.y, startPos.z), Quaternion.identity);
                // We do NOT parent it to transform so it stays behind where the caster dashed.
            }

            // TELEPORT: Instant display, no Slowmo, no particle trail tracking
            if (Type == MovementActionType.Teleport)
            {
                // Teleport jumps straight to the end and returns. It therefore skips trail zones,
                // path damage, the landing VFX, visual restore and the brain notification further
                // down.
                context.Caster.transform.position = endPos;
                LookAt(context.Caster, target);

                if (dashVFX != null)
                {
                    dashVFX.transform.SetParent(null);
                    Object.Destroy(dashVFX, 2f);
                }

                // Snap ground constraint for teleport
                groundConstraint?.ForceSnapToGround();

                if (casterCol != null) casterCol.isTrigger = originalIsTrigger;
                if (casterRb != null) casterRb.isKinematic = originalIsKinematic;
                yield break;
            }

            // 3. Smooth Ease-Out Movement (DASH / LEAP)
            float elapsed = 0f;
            // Distance to the last dropped trail zone is measured from here, on ground height.
            Vector3 lastZonePos = startPos;
            // Each enemy takes path damage at most once per dash, even though the check runs every
            // frame.
            HashSet<UnitEntity> damagedUnits = new HashSet<UnitEntity>(); // Prevent double hit on same target
            
            // The loop counts in real frame time; if the caster dies it breaks early.
            while (elapsed < Duration)
            {
                if (context.Caster == null || context.Caster.IsDead) break;

                elapsed += Time.deltaTime;
                // Clamped so an overlong last frame cannot carry the caster past endPos.
                float t = Mathf.Clamp01(elapsed / Duration);
                
                // Smooth ease-out quadratic interpolation (Fast start → Slows down at target)
                float easedT = 1.0f - Mathf.Pow(1.0f - t, 2.0f);
                
                // Calculate horizontal position
                Vector3 pos = Vector3.Lerp(startPos, endPos, easedT);

                // Apply Vertical displacement based on movement type
                if (Type == MovementActionType.Leap)
                {
                    // PARABOLIC LEAP
                    float yOffset = Mathf.Sin(t * Mathf.PI) * JumpHeight;
                    // The floor height is eased like x and z, and the arc is added on top. For
                    // example, with JumpHeight 3 and t = 0.5 the caster is 3 m above the line
                    // between the two floor heights.
                    pos.y = Mathf.Lerp(startPos.y, endPos.y, easedT) + yOffset;
                }
                else if (BurrowUnderground)
                {
                    // DIG: Descends underground and resurfaces at the destination
                    float yOffset = Mathf.Sin(t * Mathf.PI) * BurrowDepth;
                    // Same shape as the leap but using BurrowDepth, so with a negative depth the
                    // arc goes down instead of up.
                    pos.y = Mathf.Lerp(startPos.y, endPos.y, easedT) + yOffset;

                    // Keep dashVFX on the surface above the burrowing unit
                    if (dashVFX != null)
                    {
                        // Kept 0.05 m above the destination's floor height so the effect stays
                        // visible on the surface while the caster is below it.
                        dashVFX.transform.position = new Vector3(pos.x, endPos.y + 0.05f, pos.z);
                    }
                }

                // Dash with no burrow keeps the eased straight-line height here.
                context.Caster.transform.position = pos;

                // Project trail VFX to ground level so it trails behind naturally
                Vector3 trailPos = new Vector3(pos.x, endPos.y, pos.z);
                if (continuousTrailVFX != null)
                {
                    continuousTrailVFX.transform.position = trailPos;
                }

                // Add new logical trail zone blocks every 0.8m (mapped on ground)
                if (LeaveTrail && Vector3.Distance(trailPos, lastZonePos) >= 0.8f)
                {
                    SpawnTrailZone(context, trailPos, spawnVisual: true);
                    lastZonePos = trailPos;
                }

                // Real-time collision check for ground-level slam attacks (DASH, DIG)
                if (ImpactDamage > 0f)
                {
                    // Hits only enemies within 1.5 m of the ground point this frame. The shared
                    // set stops repeat hits.
                    DamageUnitsInPath(context, trailPos, damagedUnits);
                }

                yield return null;
            }

            // Snap exactly to calculated destination
            context.Caster.transform.position = endPos;
            // Faces the target on the horizontal plane only; does nothing when there was no
            // target.
            LookAt(context.Caster, target);

            // Detached and kept for 2 s so its particles can finish instead of vanishing with the
            // move.
            if (dashVFX != null)
            {
                dashVFX.transform.SetParent(null);
                Object.Destroy(dashVFX, 2f);
            }

            // IMPACT BURST VFX: Play final landing impact effect for DASH / DIG / LEAP
            PlayEffectVFX(context, context.Caster);

            // Smoothly fade out continuous trail VFX before destroying
            if (continuousTrailVFX != null)
            {
                // Emission is stopped first so particles already emitted fade out during the
                // TrailDuration delay.
                var particleSystems = continuousTrailVFX.GetComponentsInChildren<ParticleSystem>();
                foreach (var ps in particleSystems)
                {
                    var emission = ps.emission;
                    emission.enabled = false;
                }
                Object.Destroy(continuousTrailVFX, TrailDuration);
            }

            // Restore visual local position offset if burrowing
            if (visualTransform != null)
            {
                // Undoes any local offset on the visual root, taking it back to the value saved
                // before the move.
                visualTransform.localPosition = originalVisualLocalPos;
            }

            // Restore collider settings after dash completes
            if (casterCol != null) casterCol.isTrigger = originalIsTrigger;
            // Restores only when the loop reaches its end.
            if (casterRb != null) casterRb.isKinematic = originalIsKinematic;

            // Force stable realignment on ground after finish
            groundConstraint?.ForceUpdateValidPosition();
            // Reports the computed destination, not the caster's actual position.
            context.Caster.GetComponent<UnitCombatBrain>()?.NotifyDisplacementCompleted(endPos);
        }

        /// <summary>
        /// Pushes or pulls one unit along the flat direction from centerPos to it, then applies hit
        /// damage and VFX. Damage and VFX happen for any type that reaches here; only Knockback and
        /// Pull move the unit.
        /// </summary>
        private void MoveTarget(AbilityContext context, UnitEntity target, Vector3 centerPos)
        {
            Vector3 dir = (target.transform.position - centerPos).normalized;
            dir.y = 0;
            // A unit standing on the centre gets a random flat direction so it still moves.
            if (dir.sqrMagnitude < 0.001f) dir = new Vector3(Random.insideUnitSphere.x, 0, Random.insideUnitSphere.z).normalized;

            var brain = target.GetComponent<UnitCombatBrain>();
            // The unit's combat brain gives up control for Duration, as done for the caster.
            brain?.BreakLockForDisplacement(Duration);

            var targetGroundConstraint = target.GetComponent<Forge.Core.Logic.Components.UnitGroundConstraint>();

            if (Type == MovementActionType.Knockback)
            {
                ApplyKnockbackTween(target, dir, targetGroundConstraint);
            }
            else if (Type == MovementActionType.Pull)
            {
                ApplyPullTween(target, centerPos, dir, targetGroundConstraint);
            }

            // Optional Impact Damage
            if (ImpactDamage > 0f)
            {
                // Hit damage lands at once, before the movement tween has finished.
                target.TakeDamage(GetScaledValue(ImpactDamage, context), context.Caster.gameObject);
            }

            PlayEffectVFX(context, target);
        }

        /// <summary>
        /// Aims Distance along the direction but stops 0.5 m short of the first obstacle. For
        /// example, Distance 5 with a wall 3 m away ends about 2.5 m out. The height is then taken
        /// from the floor.
        /// </summary>
        private void ApplyKnockbackTween(UnitEntity target, Vector3 direction, Forge.Core.Logic.Components.UnitGroundConstraint groundConstraint)
        {
            Vector3 startPos = target.transform.position;
            Vector3 targetPos = startPos + direction * Distance;

            // Collision check with obstacles
            if (Physics.Raycast(startPos + Vector3.up * 0.5f, direction, out RaycastHit hit, Distance, LayerMask.GetMask("Arena", "Default", "Ground")))
            {
                targetPos = hit.point - direction * 0.5f;
            }

            targetPos = GetGroundedPosition(targetPos, startPos.y); // Snap height to arena floor

            // Cancel tween and pause physics for exact displacement
            int displacementFrames = Mathf.CeilToInt(Duration / Time.fixedDeltaTime) + 5;
            groundConstraint?.PauseForDisplacement(displacementFrames);

            // Any running tween on this transform is ended at its final value first, so two
            // displacements never fight over the position.
            DOTween.Kill(target.transform, true);
            // Sets the exact end position again and snaps to the ground in the completion
            // callback.
            target.transform.DOMove(targetPos, Duration).SetEase(Ease.OutQuad).OnComplete(() => {
                if (target == null || target.gameObject == null) return;
                target.transform.position = targetPos;
                
                // Snap immediately to ground to prevent floating/hovering before gravity/NavMesh pulls it
                groundConstraint?.ForceSnapToGround();
            });
        }

        /// <summary>
        /// Sets the new distance from the centre to the current distance minus Distance, never less
        /// than 0.5 m, keeping the same direction. With Distance 5, a unit 7 m away ends 2 m out
        /// and one 4 m away ends 0.5 m out. A unit already closer than 0.5 m is pushed outward to
        /// 0.5 m.
        /// </summary>
        private void ApplyPullTween(UnitEntity target, Vector3 centerPos, Vector3 direction, Forge.Core.Logic.Components.UnitGroundConstraint groundConstraint)
        {
            Vector3 startPos = target.transform.position;
            float currentDist = Vector3.Distance(startPos, centerPos);
            float pullDist = Mathf.Max(0.5f, currentDist - Distance); // Can pull to a minimum of 0.5m distance
            Vector3 finalPos = centerPos + direction * pullDist;

            // Collision check with target's own path / surroundings
            Vector3 checkDir = (finalPos - startPos).normalized;
            float checkDist = Vector3.Distance(startPos, finalPos);
            // Checks the unit's own route to finalPos, starting 0.5 m up, and stops 0.5 m short of
            // any hit.
            if (Physics.Raycast(startPos + Vector3.up * 0.5f, checkDir, out RaycastHit hit, checkDist, LayerMask.GetMask("Arena", "Default", "Ground")))
            {
                finalPos = hit.point - checkDir * 0.5f;
            }

            finalPos = GetGroundedPosition(finalPos, startPos.y); // Snap height to arena floor

            // Cancel tween and pause physics for exact pull displacement
            int displacementFrames = Mathf.CeilToInt(Duration / Time.fixedDeltaTime) + 5;
            groundConstraint?.PauseForDisplacement(displacementFrames);

            DOTween.Kill(target.transform, true);
            target.transform.DOMove(finalPos, Duration).SetEase(Ease.OutQuad).OnComplete(() => {
                if (target == null || target.gameObject == null) return;
                target.transform.position = finalPos;
                
                // Immediately snap to ground after displacement
                groundConstraint?.ForceSnapToGround();
            });
        }

        /// <summary>
        /// Keeps x and z and replaces y. The y comes from a downward ray starting 5 m above pos and
        /// reaching 20 m, which ignores triggers. Without a hit it uses the arena's ground height,
        /// or fallbackY when there is no ArenaBoundsManager.
        /// </summary>
        private Vector3 GetGroundedPosition(Vector3 pos, float fallbackY)
        {
            float floorY = ArenaBoundsManager.Instance?.GetGroundY() ?? fallbackY;
            Ray ray = new Ray(new Vector3(pos.x, pos.y + 5f, pos.z), Vector3.down);
            if (Physics.Raycast(ray, out RaycastHit hit, 20f, LayerMask.GetMask("Arena", "Default", "Ground"), QueryTriggerInteraction.Ignore))
            {
                floorY = hit.point.y;
            }
            return new Vector3(pos.x, floorY, pos.z);
        }

        /// <summary>
        /// Gives the caster's end point for the chosen Destination, then shortens it at the first
        /// obstacle. With a target and a Destination value not handled below, endPos stays at
        /// startPos and the caster does not travel.
        /// </summary>
        private Vector3 CalculateCasterDestination(AbilityContext context, UnitEntity target, Vector3 startPos)
        {
            Vector3 endPos = startPos;
            // A Distance below 2 still dashes 2 m.
            float actualDistance = Mathf.Max(Distance, 2f); // Ensure minimum dash distance

            // No target: dash forward
            if (target == null)
            {
                // With no target every Destination dashes forward, including AwayFromCaster.
                endPos = startPos + context.Caster.transform.forward * actualDistance;
            }
            // Targeted dashes (Behind Target, To Target)
            else if (Destination == MovementDestination.BehindTarget)
            {
                // Lands past the target along the approach line. The fallback test uses 0.1 here
                // but 0.001 in the next branch.
                Vector3 dirToTarget = (target.transform.position - startPos).normalized;
                dirToTarget.y = 0;
                if (dirToTarget.sqrMagnitude < 0.1f) dirToTarget = context.Caster.transform.forward;
                
                // Allows overshoot landing slightly past center of enemy
                float overshoot = Mathf.Max(OvershootDistance, 1.5f);
                endPos = target.transform.position + dirToTarget * overshoot;
            }
            else if (Destination == MovementDestination.FromTargetToCaster)
            {
                Vector3 dirToTarget = (target.transform.position - startPos).normalized;
                dirToTarget.y = 0;
                if (dirToTarget.sqrMagnitude < 0.001f) dirToTarget = context.Caster.transform.forward;
                
                // Lands actualDistance past the target on the side away from the caster, so the
                // total travel is the gap plus actualDistance.
                endPos = target.transform.position + dirToTarget * actualDistance;
            }
            else if (Destination == MovementDestination.AwayFromCaster)
            {
                // Moves backwards from the caster's facing.
                endPos = startPos - context.Caster.transform.forward * actualDistance;
            }

            // Raycast path to prevent passing through obstacles
            Vector3 pathDir = (endPos - startPos).normalized;
            float pathDist = Vector3.Distance(startPos, endPos);
            // The ray starts 0.5 m up. On a hit, the end point is set 0.5 m short of the obstacle
            // at the start height; the caller then replaces that height from the floor.
            if (Physics.Raycast(startPos + Vector3.up * 0.5f, pathDir, out RaycastHit hit, pathDist, LayerMask.GetMask("Arena", "Default", "Ground")))
            {
                endPos = hit.point - pathDir * 0.5f;
                endPos.y = startPos.y; // Maintain height
            }

            return endPos;
        }

        /// <summary>
        /// Builds a new object holding an AbilityZone at position. Its visual is TrailZonePrefab if
        /// set; otherwise the VFXLibrary entry named by the ability's override id, falling back to
        /// the library's zone entry for the ability's element.
        /// </summary>
        private void SpawnTrailZone(AbilityContext context, Vector3 position, bool spawnVisual = true)
        {
            GameObject trailObj = new GameObject("TrailZone");
            trailObj.transform.position = position;
            
            var zone = trailObj.AddComponent<AbilityZone>();
            if (spawnVisual)
            {
                GameObject visualPrefab = TrailZonePrefab;
                
                // Resolve VFXLibrary visual fallback
                if (visualPrefab == null && context.Ability != null)
                {
                    string vfxId = context.Ability.VFXOverride?.OverrideDefinitionId;
                    // Loaded from Resources each time a zone is spawned without a prefab.
                    var vfxLib = Resources.Load<VFXLibrary>("Config/VFXLibrary");
                    VFXDefinition stateDef = string.IsNullOrEmpty(vfxId) ? null : vfxLib?.GetById(vfxId);
                    
                    if (stateDef == null)
                    {
                        stateDef = vfxLib?.Get(context.Ability.Element, VFXCategory.Zone);
                    }
                    
                    if (stateDef != null) visualPrefab = stateDef.MainPrefab;
                }
                
                if (visualPrefab != null)
                {
                    GameObject visual = Object.Instantiate(visualPrefab, position, Quaternion.identity);
                    visual.transform.SetParent(trailObj.transform);
                }
            }

            // Radius 1.5 m, lifetime TrailDuration, and scaled TrailDPS as the only damage source;
            // healing, attack scaling and pull force are all zero.
            zone.Initialize(
                context.Caster,
                1.5f, // Trail radius
                TrailDuration,
                attackScaling: 0f,
                baseDamage: GetScaledValue(TrailDPS, context),
                baseHeal: 0f,
                entryEffects: EntryEffects,
                tickEffects: TickEffects,
                continuousPullForce: 0f,
                context: context
            );
        }

        /// <summary>
        /// Hits every living enemy within 1.5 m of position not yet in alreadyDamaged and adds it
        /// to the set. The damage is scaled once per call.
        /// </summary>
        private void DamageUnitsInPath(AbilityContext context, Vector3 position, HashSet<UnitEntity> alreadyDamaged)
        {
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return;

            float damage = GetScaledValue(ImpactDamage, context);
            float checkRadius = 1.5f; // Impact radius of the dasher

            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead || unit.Team == context.Caster.Team) continue;
                if (alreadyDamaged.Contains(unit)) continue;

                float dist = Vector3.Distance(position, unit.transform.position);
                if (dist <= checkRadius)
                {
                    unit.TakeDamage(damage, context.Caster.gameObject);
                    alreadyDamaged.Add(unit);
                }
            }
        }

        /// <summary>
        /// Rotates only around the vertical axis. It does nothing when the target is missing, on
        /// top of the entity, or the entity has no Stats or ModelPrefab.
        /// </summary>
        private void LookAt(UnitEntity entity, UnitEntity target)
        {
            if (target == null) return;
            Vector3 dir = (target.transform.position - entity.transform.position).normalized;
            dir.y = 0;
            if (dir.sqrMagnitude > 0.001f && entity.Stats != null && entity.Stats.ModelPrefab != null)
            {
                entity.transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        /// <summary>
        /// Reports only the type and the unscaled impact damage.
        /// </summary>
        public override string GetDescription()
        {
            return $"{Type} action. Impact Dmg: {ImpactDamage}.";
        }
    }
}
