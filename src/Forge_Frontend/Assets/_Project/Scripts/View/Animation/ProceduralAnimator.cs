/*
 * Drives a child visual pivot with motion built in code rather than keyframed clips. While idle it
 * runs a breathing and sway loop, while moving a bobbing squash-and-stretch cycle, and for attack,
 * hit and death it plays DOTween sequences. Each frame Update moves the pivot's local pose toward
 * targets that are offsets from a base pose captured at start, but only while no action sequence
 * runs and the unit is not dead, so the loops and tweens never write the pivot together. Every
 * action kills the previous action tween, sets a busy flag and clears it when its sequence
 * completes or is killed. A clamped momentum multiplier and the combat orchestrator's speed
 * multiplier rescale timing, and the reset, evolution and refresh methods restore or re-capture
 * the base state.
 */
using System;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Systems.Combat;

namespace Forge.View.Animation
{
    /// <summary>
    /// Animador Procedural HYPER-BRUTAL v3.0
    /// Squash & Stretch TCG EXAGERADO com SHAKE forte e FEEDBACK visceral!
    /// - Idle: "Respira??o Consciente" - Indica prontid?o em combate
    /// - Walk: "Passo Dan?ante" - Peda?o vibrante na velocidade do walk
    /// - Attack: "Directional Lunge" - Puxa pra tr?s forte + bate com PUNCH!
    /// - Hit: "Visceral Impact" - Knockback EXTREMO + shake sandwich + flash branco!
    /// - Death: "Dram?tico Ascend" - Sobe + rotaciona + sucumbe com estilo!
    /// </summary>
    public class ProceduralAnimator : MonoBehaviour
    {
        /// <summary>
        /// Must be a child of this object, not the root itself; InitializeAnimator disables the
        /// component otherwise.
        /// </summary>
        [Header("--- SETUP (Obrigat?rio) ---")]
        [SerializeField] private Transform _visualPivot;

        [Header("--- IDLE - Respira??o Org?nica ---")]
        [SerializeField] private float _breathSpeed = 2.2f;
        /// <summary>
        /// Fraction of base scale the breath adds to Y; X moves half as much the other way, so
        /// 0.025 gives Y between 0.975 and 1.025 and X between 0.9875 and 1.0125.
        /// </summary>
        [SerializeField] private float _breathScaleAmount = 0.025f;
        /// <summary>
        /// Peak local-position offset of the Perlin sway on each axis, in pivot-local units.
        /// </summary>
        [SerializeField] private float _idleSwayAmount = 0.008f;
        [SerializeField] private float _idleSwaySpeed = 1.5f;

        [Header("--- WALK - Movimento Din?mico ---")]
        [SerializeField] private float _walkBobSpeed = 8.5f;
        [SerializeField] private float _walkBobHeight = 0.10f;
        /// <summary>
        /// Squash at foot contact and, scaled by 0.7, stretch at the top of the bob.
        /// </summary>
        [SerializeField] private float _walkSquashAmount = 0.06f;
        /// <summary>
        /// Held as a constant forward pitch on X while walking; 0.3 of it is also the side-to-side
        /// roll amplitude.
        /// </summary>
        [SerializeField] private float _walkLeanAngle = 10f;
        [SerializeField] private float _walkBounceElasticity = 0.08f;

        [Header("--- ATTACK ---")]
        [SerializeField] private float _attackAnticDuration = 0.08f;
        [SerializeField] private float _attackStrikeDuration = 0.06f;
        [SerializeField] private float _attackRecoverDuration = 0.20f;
        /// <summary>
        /// Uniform factor on the base scale during the wind-up.
        /// </summary>
        [SerializeField] private float _attackAnticScale = 0.88f;
        /// <summary>
        /// Pivot-local distance the strike travels along the attack direction from the base
        /// position.
        /// </summary>
        [SerializeField] private float _attackStrikeDistance = 0.4f;
        /// <summary>
        /// Uniform scale reached just after the hit frame, before settling back to the base scale.
        /// </summary>
        [SerializeField] private float _attackOvershoot = 1.12f;

        [Header("--- HIT (Sem Slow-Mo) ---")]
        [SerializeField] private float _hitKnockbackDistance = 0.12f;
        [SerializeField] private float _hitSquashAmount = 0.2f;
        /// <summary>
        /// Length of the shake step between knockback and recovery.
        /// </summary>
        [SerializeField] private float _hitShakeDuration = 0.10f;
        [SerializeField] private int _hitShakeVibrato = 20;

        [Header("--- DEATH ---")]
        [SerializeField] private float _deathDuration = 0.6f;
        [SerializeField] private float _deathJumpHeight = 0.3f;

        [Header("--- PERSONALITY ---")]
        [SerializeField] private AnimationPersonality _personality = AnimationPersonality.Balanced;

        [Header("--- FEEDBACK ---")]
        [SerializeField] private Renderer _targetRenderer;
        /// <summary>
        /// Swapped in for the hit flash only when the renderer's material lacks a _HitFlashAmount
        /// property.
        /// </summary>
        [SerializeField] private Material _flashMaterial;

        /// <summary>
        /// Base pose of the pivot: every loop and tween aims at offsets from these values and
        /// returns to them.
        /// </summary>
        private Vector3 _initialLocalPos;
        private Vector3 _initialLocalScale;
        private Quaternion _initialLocalRot;
        /// <summary>
        /// Material put back after a flash swap and by ResetToInitial; the later setters skip
        /// materials tied to Silhouette.
        /// </summary>
        private Material _originalMaterial;
        private Vector3 _lastFrameWorldPos;
        private SpriteRenderer _spriteRenderer;
        private Color _originalColor;

        /// <summary>
        /// The current attack, hit or death sequence; a new action kills it, so only one runs at a
        /// time.
        /// </summary>
        private Tween _actionTween;
        private Tween _flashTween;
        private bool _isMoving = false;
        /// <summary>
        /// True while an attack or hit sequence owns the pivot; Update skips the loops meanwhile.
        /// </summary>
        private bool _isPerformingAction = false;
        /// <summary>
        /// Set by PlayDeath; it blocks further actions and the loops until a reset method clears
        /// it.
        /// </summary>
        private bool _isDead = false;

        private float _walkTimer = 0f;
        private float _idleTimer = 0f;
        /// <summary>
        /// Per-instance Perlin offsets so units with the same settings do not sway in step.
        /// </summary>
        private float _noiseSeedX;
        private float _noiseSeedY;

        /// <summary>
        /// Tempo multiplier kept in 0.5 to 2 by SetMomentumAnimationSpeed; it speeds breathing,
        /// sway, walk and attack timing.
        /// </summary>
        private float _momentumSpeedMultiplier = 1f;

        /// <summary>
        /// Records a material to restore later, ignoring null and any material whose shader name
        /// contains Silhouette.
        /// </summary>
        public void UpdateOriginalMaterial(Material mat)
        {
            if (mat == null) return;
            if (mat.shader != null && mat.shader.name.Contains("Silhouette")) return;
            _originalMaterial = mat;
        }

        /// <summary>
        /// Raised inside the attack sequence right after the strike movement ends and before the
        /// recovery steps.
        /// </summary>
        public event Action OnAttackHitFrame;
        /// <summary>
        /// Raised only when the death sequence runs to its end; a death sequence killed earlier
        /// never raises it.
        /// </summary>
        public event Action OnDeathComplete;

        public Transform VisualPivot => _visualPivot;
        public bool IsPerformingAction => _isPerformingAction;

        private void Start()
        {
            InitializeAnimator();
        }

        private void Update()
        {
            // While an action or death tween controls the pivot the loops must not write to it, or
            // they would fight the tween each frame.
            if (_visualPivot == null || _isDead || _isPerformingAction)
                return;

            if (_isMoving)
            {
                UpdateWalkAnimation();
            }
            else
            {
                UpdateIdleAnimation();
            }
        }

        private void OnDisable()
        {
            // Stopping tweens here freezes the pivot mid-pose; OnEnable restores the base pose
            // only when the unit was dead.
            KillAllTweens();
        }

        private void OnEnable()
        {
            // A dead unit's pivot may be shrunk to zero, so re-enabling it runs a full reset to
            // bring it back.
            if (_isDead) ResetToInitial();
        }

        private void OnDestroy()
        {
            KillAllTweens();
        }

        private void InitializeAnimator()
        {
            if (_visualPivot == null)
            {
                Debug.LogError($"[ProceduralAnimator] Visual Pivot NULL em {name}!");
                enabled = false;
                return;
            }

            // Directions are worked out in the root's space while the pivot is what moves, so the
            // pivot has to be a separate child.
            if (_visualPivot == transform)
            {
                Debug.LogError("[ProceduralAnimator] Visual Pivot n?o pode ser a pr?pria raiz!");
                enabled = false;
                return;
            }

            _initialLocalPos = _visualPivot.localPosition;
            _initialLocalScale = _visualPivot.localScale;
            _initialLocalRot = _visualPivot.localRotation;

            _noiseSeedX = UnityEngine.Random.Range(0f, 100f);
            _noiseSeedY = UnityEngine.Random.Range(0f, 100f);

            if (_targetRenderer == null)
            {
                _targetRenderer = _visualPivot.GetComponentInChildren<Renderer>();
            }

            if (_targetRenderer != null)
            {
                // Takes the renderer's current material as the one to restore after flashes and
                // resets.
                _originalMaterial = _targetRenderer.material;
                _spriteRenderer = _targetRenderer as SpriteRenderer;
                if (_spriteRenderer != null)
                {
                    _originalColor = _spriteRenderer.color;
                }
            }

            // Runs after the base pose is captured; because it changes serialized values in place,
            // it must run only once per instance.
            ApplyPersonalityModifiers();
        }

        private void ApplyPersonalityModifiers()
        {
            // Balanced and any other value leave the fields unchanged. Example: Aggressive turns a
            // 2.2 breath speed into 2.86 and a 0.08 s wind-up into 0.056 s.
            switch (_personality)
            {
                case AnimationPersonality.Aggressive:
                    _breathSpeed *= 1.3f;
                    _attackAnticDuration *= 0.7f;
                    _walkLeanAngle *= 1.4f;
                    break;
                case AnimationPersonality.Calm:
                    _breathSpeed *= 0.7f;
                    _idleSwayAmount *= 1.5f;
                    _walkBobSpeed *= 0.8f;
                    break;
                case AnimationPersonality.Energetic:
                    _walkBobHeight *= 1.4f;
                    _walkBounceElasticity *= 1.5f;
                    break;
                case AnimationPersonality.Heavy:
                    _breathSpeed *= 0.6f;
                    _walkBobSpeed *= 0.7f;
                    _hitKnockbackDistance *= 0.6f;
                    break;
            }
        }

        private void UpdateIdleAnimation()
        {
            float combatMult = 1f;
            // During active combat the orchestrator's multiplier speeds both the breath phase and
            // how fast the pose chases its target.
            if (CombatOrchestrator.Instance != null && CombatOrchestrator.Instance.IsCombatActive)
            {
                combatMult = CombatOrchestrator.Instance.GetCurrentSpeedMultiplier();
            }

            _idleTimer += Time.deltaTime * combatMult;

            float effectiveBreathSpeed = _breathSpeed * _momentumSpeedMultiplier;
            // Two sines at different rates make the breath irregular; dividing by 1.3, the largest
            // possible sum, keeps breathProgress within -1 to 1.
            float rawBreath = Mathf.Sin(_idleTimer * effectiveBreathSpeed);
            float secondaryBreath = Mathf.Sin(_idleTimer * effectiveBreathSpeed * 0.7f + 0.5f);
            float breathProgress = (rawBreath + secondaryBreath * 0.3f) / 1.3f;

            float targetScaleY = 1f + breathProgress * _breathScaleAmount;
            float targetScaleX = 1f - breathProgress * _breathScaleAmount * 0.5f;

            float swaySpeed = _idleSwaySpeed * _momentumSpeedMultiplier;
            // PerlinNoise gives values around 0 to 1, so centring and doubling yields a drift of
            // about plus or minus _idleSwayAmount that changes smoothly as the sample point creeps
            // forward.
            float noiseX = (Mathf.PerlinNoise(_noiseSeedX + _idleTimer * swaySpeed, 0f) - 0.5f) * 2f * _idleSwayAmount;
            float noiseY = (Mathf.PerlinNoise(0f, _noiseSeedY + _idleTimer * swaySpeed * 0.8f) - 0.5f) * 2f * _idleSwayAmount;
            // Slow roll of at most half a degree.
            float rotationWobble = Mathf.Sin(_idleTimer * swaySpeed * 0.6f) * 0.5f;

            Vector3 targetScale = new Vector3(
                _initialLocalScale.x * targetScaleX,
                _initialLocalScale.y * targetScaleY,
                _initialLocalScale.z
            );

            Vector3 targetPos = _initialLocalPos + new Vector3(noiseX, noiseY, 0f);
            Quaternion targetRot = _initialLocalRot * Quaternion.Euler(0, 0, rotationWobble);

            // Lerp closes a fraction of the remaining gap each frame; at 60 fps and combatMult 1,
            // 8/60 closes about 13 percent. Position uses MoveTowards instead, capped at 6 units
            // per second.
            _visualPivot.localScale = Vector3.Lerp(_visualPivot.localScale, targetScale, Time.deltaTime * 8f * combatMult);
            _visualPivot.localPosition = Vector3.MoveTowards(_visualPivot.localPosition, targetPos, Time.deltaTime * 6f * combatMult);
            _visualPivot.localRotation = Quaternion.Slerp(_visualPivot.localRotation, targetRot, Time.deltaTime * 5f * combatMult);
        }

        private void UpdateWalkAnimation()
        {
            float combatMult = 1f;
            if (CombatOrchestrator.Instance != null && CombatOrchestrator.Instance.IsCombatActive)
            {
                combatMult = CombatOrchestrator.Instance.GetCurrentSpeedMultiplier();
            }

            float walkSpeed = _walkBobSpeed * _momentumSpeedMultiplier * combatMult;
            _walkTimer += Time.deltaTime * walkSpeed;

            // Absolute sine gives two bumps per 2π of timer: 0 at foot contact, 1 at the peak.
            float walkCycle = Mathf.Abs(Mathf.Sin(_walkTimer));
            // Exponent 0.6 lifts the curve so the body lingers near the top: at walkCycle 0.5 the
            // bob is about 0.66 of full height, 0.066 with the default 0.10.
            float bounceY = Mathf.Pow(walkCycle, 0.6f) * _walkBobHeight;
            float elasticBounce = Mathf.Sin(_walkTimer * 2f) * _walkBounceElasticity * walkCycle;
            float squashAtContact = (1f - walkCycle) * _walkSquashAmount;
            float stretchAtLift = walkCycle * _walkSquashAmount * 0.7f;

            // At contact (walkCycle 0) scaleY is 1 - 0.06 = 0.94 and scaleX 1.018; at the peak
            // scaleY is 1.042 and scaleX 0.979 with the default 0.06.
            float scaleY = 1f + stretchAtLift - squashAtContact;
            float scaleX = 1f - stretchAtLift * 0.5f + squashAtContact * 0.3f;

            // Roll swings plus or minus 0.3 of the lean angle, 3 degrees with the default 10.
            float lean = Mathf.Sin(_walkTimer + Mathf.PI / 4f) * _walkLeanAngle * 0.3f; // 45 deg phase
            float pitch = _walkLeanAngle;

            Vector3 targetPos = _initialLocalPos + new Vector3(0f, bounceY + elasticBounce, 0f);
            Vector3 targetScale = new Vector3(_initialLocalScale.x * scaleX, _initialLocalScale.y * scaleY, _initialLocalScale.z);
            Quaternion targetRot = _initialLocalRot * Quaternion.Euler(pitch, 0, lean);

            // Follow rates far above idle keep the pose close to the fast cycle; at 60 fps a rate
            // of 30 closes half the gap each frame. Only the timer is scaled by combatMult here,
            // not these rates.
            _visualPivot.localPosition = Vector3.Lerp(_visualPivot.localPosition, targetPos, Time.deltaTime * 30f);
            _visualPivot.localScale = Vector3.Lerp(_visualPivot.localScale, targetScale, Time.deltaTime * 24f);
            _visualPivot.localRotation = Quaternion.Slerp(_visualPivot.localRotation, targetRot, Time.deltaTime * 20f);
        }

        public void SetMoving(bool moving)
        {
            // Repeated calls with the same value do nothing, so calling this every frame does not
            // reset the timers.
            if (_isMoving == moving) return;
            _isMoving = moving;

            if (!moving)
            {
                // Breath restarts from phase zero after a walk; the walk timer keeps its phase for
                // the next walk.
                _idleTimer = 0f;
            }
        }

        /// <summary>
        /// Without a direction the lunge goes along the root's forward axis.
        /// </summary>
        public void PlayAttack(float speedMod = 1f)
        {
            if (_isDead) return;
            PlayAttackInternal(null, speedMod);
        }

        public void PlayAttack(Vector3 targetDirection, float speedMod = 1f)
        {
            if (_isDead) return;
            PlayAttackInternal(targetDirection, speedMod);
        }

        /// <summary>
        /// Passing null knocks the pivot back along the root's backward direction.
        /// </summary>
        public void PlayHit(Vector3? damageSource)
        {
            if (_isDead) return;
            PlayHitInternal(damageSource);
        }

        public void PlayDeath()
        {
            // Only the first call has effect; _isDead is set before the sequence so later attacks
            // and hits are ignored.
            if (_isDead) return;
            _isDead = true;
            PlayDeathInternal();
        }

        private void PlayAttackInternal(Vector3? targetDirection, float speedMod = 1f)
        {
            if (_visualPivot == null) return;

            // Order matters: the old sequence's OnKill clears the busy flag, and setting it
            // afterwards keeps it true for the new sequence.
            KillActionTween();
            _isPerformingAction = true;

            // The direction is flattened to the horizontal plane; if nothing remains, as with a
            // straight up or down target, the root's forward is used.
            Vector3 worldDir = targetDirection.HasValue ? targetDirection.Value.normalized : transform.forward;
            worldDir.y = 0f;
            if (worldDir == Vector3.zero) worldDir = transform.forward;

            // Converted into the root's local space, then used as an offset on the pivot's local
            // position.
            Vector3 dir = transform.InverseTransformDirection(worldDir);

            // For sprite renderers a forward component above 0.1 also lifts the lunge: a local
            // direction of (0, 0, 1) becomes (0, 0.35, 1).
            if (_spriteRenderer != null && dir.z > 0.1f)
            {
                dir.y += dir.z * 0.35f;
            }

            Sequence sequence = DOTween.Sequence();

            // A higher speedMod or momentum shortens every step; the 0.1 floor keeps zero or
            // negative input from dividing by zero. Example: speedMod 2 with momentum 1 gives 0.5,
            // so the 0.08 s wind-up takes 0.04 s.
            float speedFactor = 1f / Mathf.Max(0.1f, speedMod * _momentumSpeedMultiplier);

            // Wind-up: shrink and pull back 0.12 along the direction together, since Join starts a
            // tween alongside the one appended before it.
            sequence.Append(
                _visualPivot.DOScale(_initialLocalScale * _attackAnticScale, _attackAnticDuration * speedFactor)
                .SetEase(Ease.OutQuad)
            );
            sequence.Join(
                _visualPivot.DOLocalMove(_initialLocalPos - (dir * 0.12f), _attackAnticDuration * speedFactor)
                .SetEase(Ease.OutQuad)
            );

            // Strike: fast ease-out forward to the strike distance while stretching tall and
            // narrow.
            sequence.Append(
                _visualPivot.DOLocalMove(_initialLocalPos + (dir * _attackStrikeDistance), _attackStrikeDuration * speedFactor)
                .SetEase(Ease.OutExpo)
            );
            sequence.Join(
                _visualPivot.DOScale(new Vector3(
                    _initialLocalScale.x * 0.88f,
                    _initialLocalScale.y * 1.2f,
                    _initialLocalScale.z
                ), _attackStrikeDuration * speedFactor)
                .SetEase(Ease.OutExpo)
            );

            // Placed after the strike so listeners can act at the moment of contact.
            sequence.AppendCallback(() => OnAttackHitFrame?.Invoke());

            // Recovery: overshoot scale for 0.3 of the recover time, then move and scale back to
            // base over the other 0.7. At defaults the whole attack lasts 0.08 + 0.06 + 0.06 +
            // 0.14 = 0.34 s.
            sequence.Append(
                _visualPivot.DOScale(_initialLocalScale * _attackOvershoot, _attackRecoverDuration * 0.3f * speedFactor)
                .SetEase(Ease.OutQuad)
            );
            sequence.Append(
                _visualPivot.DOLocalMove(_initialLocalPos, _attackRecoverDuration * 0.7f * speedFactor)
                .SetEase(Ease.OutBack, 0.8f)
            );
            sequence.Join(
                _visualPivot.DOScale(_initialLocalScale, _attackRecoverDuration * 0.7f * speedFactor)
                .SetEase(Ease.OutBack, 0.5f)
            );

            sequence.OnComplete(() => _isPerformingAction = false);
            // OnKill fires both when auto-kill removes the finished sequence and when a new action
            // or reset kills it early, so the flag cannot stay stuck.
            sequence.OnKill(() => _isPerformingAction = false);
            // Linking kills the sequence if the pivot's GameObject is destroyed.
            sequence.SetLink(_visualPivot.gameObject);
            sequence.SetAutoKill(true);

            _actionTween = sequence;
        }

        private void PlayHitInternal(Vector3? damageSource)
        {
            if (_visualPivot == null) return;

            KillActionTween();
            _isPerformingAction = true;

            // Default knockback is the root's backward direction.
            Vector3 sourceDir = transform.forward * -1f;
            if (damageSource.HasValue)
            {
                // Points from the damage source to this unit, flattened; a source at the same
                // horizontal spot falls back to backward.
                sourceDir = (transform.position - damageSource.Value).normalized;
                sourceDir.y = 0f;
                if (sourceDir == Vector3.zero) sourceDir = transform.forward * -1f;
            }

            Vector3 localKnockback = transform.InverseTransformDirection(sourceDir);

            // The flash runs on its own tween, so it survives KillActionTween.
            PlayFlash(0.06f);

            Sequence sequence = DOTween.Sequence();

            // Impact: widen and flatten by the squash amount while jumping 0.22 along the
            // knockback; with 0.2 the scale becomes 1.2 by 0.8 of base. The joined 0.04 s move
            // sets this step's length.
            sequence.Append(
                _visualPivot.DOScale(new Vector3(
                    _initialLocalScale.x * (1f + _hitSquashAmount),
                    _initialLocalScale.y * (1f - _hitSquashAmount),
                    _initialLocalScale.z
                ), 0.03f)
                .SetEase(Ease.OutQuad)
            );
            sequence.Join(
                _visualPivot.DOLocalMove(_initialLocalPos + (localKnockback * 0.22f), 0.04f)
                .SetEase(Ease.OutQuad)
            );

            // The shake jitters around wherever the knockback left the pivot.
            sequence.Append(
                _visualPivot.DOShakePosition(_hitShakeDuration, strength: 0.08f, vibrato: _hitShakeVibrato, randomness: 90f)
            );

            // Recover: elastic scale back to base while easing position home; a default hit lasts
            // 0.04 + 0.10 + 0.15 = 0.29 s.
            sequence.Append(
                _visualPivot.DOScale(_initialLocalScale, 0.15f)
                .SetEase(Ease.OutElastic, 0.5f, 0.2f)
            );
            sequence.Join(
                _visualPivot.DOLocalMove(_initialLocalPos, 0.12f)
                .SetEase(Ease.OutQuad)
            );

            sequence.OnComplete(() => _isPerformingAction = false);
            sequence.OnKill(() => _isPerformingAction = false);
            sequence.SetLink(_visualPivot.gameObject);
            sequence.SetAutoKill(true);

            _actionTween = sequence;
        }

        private void PlayFlash(float duration)
        {
            if (_targetRenderer == null) return;

            // A shader with _HitFlashAmount is flashed by setting it to 1 and back to 0; otherwise
            // the whole material is swapped.
            if (_targetRenderer.material.HasProperty("_HitFlashAmount"))
            {
                // Killing the old flash first runs its OnKill, which writes 0, before this call
                // writes 1 again.
                _flashTween?.Kill();

                _targetRenderer.material.SetFloat("_HitFlashAmount", 1f);
                // The delayed call does nothing itself; auto-kill at the end of the delay, or any
                // earlier kill, triggers OnKill, which clears the flash.
                _flashTween = DOVirtual.DelayedCall(duration, () =>
                {
                })
                .OnKill(() =>
                {
                    if (_targetRenderer != null)
                        _targetRenderer.material.SetFloat("_HitFlashAmount", 0f);
                })
                .SetLink(this.gameObject);
            }
            else if (_flashMaterial != null)
            {
                // Captured now so the delayed restore puts back the stored original rather than
                // the flash material.
                Material original = _originalMaterial;
                _targetRenderer.material = _flashMaterial;

                DOVirtual.DelayedCall(duration, () =>
                {
                    if (_targetRenderer != null && original != null)
                        _targetRenderer.material = original;
                })
                .SetLink(this.gameObject);
            }
        }

        private void PlayDeathInternal()
        {
            if (_visualPivot == null) return;

            // Death replaces everything, including a running flash tween.
            KillAllTweens();

            Sequence sequence = DOTween.Sequence();

            // At the default 0.6 s duration: 0.05 pause, 0.08 pop to 1.2, a 0.24 rise joined with
            // a 0.48 full spin, 0.18 fall, 0.06 squash, 0.1 pause, 0.15 shrink; about 1.1 s in
            // all.
            sequence.AppendInterval(0.05f);

            sequence.Append(
                _visualPivot.DOScale(_initialLocalScale * 1.2f, 0.08f)
                .SetEase(Ease.OutQuad)
            );

            sequence.Append(
                _visualPivot.DOLocalMoveY(_initialLocalPos.y + _deathJumpHeight, _deathDuration * 0.4f)
                .SetEase(Ease.OutQuad)
            );
            // FastBeyond360 makes a 360-degree target produce a full turn instead of no rotation.
            sequence.Join(
                _visualPivot.DOLocalRotate(new Vector3(0, 0, 360f), _deathDuration * 0.8f, RotateMode.FastBeyond360)
                .SetEase(Ease.Linear)
            );

            sequence.Append(
                _visualPivot.DOLocalMoveY(_initialLocalPos.y - 0.15f, _deathDuration * 0.3f)
                .SetEase(Ease.InQuad)
            );
            sequence.Append(
                _visualPivot.DOScale(new Vector3(_initialLocalScale.x * 1.3f, _initialLocalScale.y * 0.3f, 1f), 0.06f)
                .SetEase(Ease.OutQuad)
            );

            sequence.AppendInterval(0.1f);

            // Ends at zero scale; the pivot stays hidden until ResetToInitial or
            // PrepareForEvolution restores the base scale.
            sequence.Append(_visualPivot.DOScale(Vector3.zero, 0.15f).SetEase(Ease.InBack));

            // No OnKill here; Update is already blocked by _isDead.
            sequence.OnComplete(() => OnDeathComplete?.Invoke());
            sequence.SetLink(_visualPivot.gameObject);

            _actionTween = sequence;
        }

        private void KillActionTween()
        {
            // IsActive guards against killing a tween that auto-kill has already removed.
            if (_actionTween != null && _actionTween.IsActive())
            {
                _actionTween.Kill();
            }
            _actionTween = null;
        }

        private void KillAllTweens()
        {
            _actionTween?.Kill();
            _flashTween?.Kill();
            // Also stops any other DOTween tween targeting the pivot or the root transform, not
            // only those held in the fields.
            if (_visualPivot != null)
                _visualPivot.DOKill();
            transform.DOKill();
        }

        /// <summary>
        /// Full return to the living base state: tweens stopped, flags and timers cleared, base
        /// pose, flash value, stored material and sprite colour restored.
        /// </summary>
        public void ResetToInitial()
        {
            KillAllTweens();
            _isDead = false;
            _isPerformingAction = false;
            _isMoving = false;
            _walkTimer = 0f;
            _idleTimer = 0f;

            if (_visualPivot != null)
            {
                _visualPivot.localPosition = _initialLocalPos;
                _visualPivot.localScale = _initialLocalScale;
                _visualPivot.localRotation = _initialLocalRot;
            }

            if (_targetRenderer != null && _targetRenderer.material.HasProperty("_HitFlashAmount"))
            {
                _targetRenderer.material.SetFloat("_HitFlashAmount", 0f);
            }

            // The stored material is put back only if it is not tied to the Silhouette shader.
            if (_targetRenderer != null && _originalMaterial != null && (_originalMaterial.shader == null || !_originalMaterial.shader.name.Contains("Silhouette")))
            {
                _targetRenderer.material = _originalMaterial;
            }

            if (_spriteRenderer != null)
            {
                _spriteRenderer.color = _originalColor;
            }
        }

        /// <summary>
        /// Reset r?pido para evolu??o - LIMPA QUALQUER ESTADO QUE IMPE?A A ANIMA??O DE BORN!
        /// </summary>
        public void PrepareForEvolution()
        {
            // Mata todos os tweens para que a anima??o de evolu??o possa tomar o controle
            KillAllTweens();

            // Limpa qualquer estado que bloqueie a anima??o
            _isPerformingAction = false;
            _isDead = false;
            _isMoving = false;
            _walkTimer = 0f;
            _idleTimer = 0f;

            // Unlike ResetToInitial, this leaves the current material and sprite colour as they
            // are.
            if (_visualPivot != null)
            {
                _visualPivot.localPosition = _initialLocalPos;
                _visualPivot.localScale = _initialLocalScale;
                _visualPivot.localRotation = _initialLocalRot;
            }

            // Reseta flash
            if (_targetRenderer != null && _targetRenderer.material.HasProperty("_HitFlashAmount"))
            {
                _targetRenderer.material.SetFloat("_HitFlashAmount", 0f);
            }
        }

        public void RefreshInitialValues()
        {
            if (_visualPivot == null) return;

            // Clearing the flags lets the loops and actions run again at once.
            _isPerformingAction = false;
            _isDead = false;

            // Takes the pivot's pose at this moment as the new base, so later loops and actions
            // return to it; tweens are not stopped first, so a call mid-animation captures a
            // mid-animation pose.
            _initialLocalPos = _visualPivot.localPosition;
            _initialLocalScale = _visualPivot.localScale;
            _initialLocalRot = _visualPivot.localRotation;

            if (_targetRenderer == null)
            {
                _targetRenderer = _visualPivot.GetComponentInChildren<Renderer>();
            }

            if (_targetRenderer != null)
            {
                // CORRE??O: N?o captura shader de silhueta como original
                // O original deve ser o shader NORMAL, n?o o de efeito
                if (_targetRenderer.sharedMaterial != null &&
                    !_targetRenderer.sharedMaterial.name.Contains("Silhouette"))
                {
                    // Skipped when the shared material's name contains Silhouette, leaving the
                    // previous original in place.
                    _originalMaterial = _targetRenderer.material;
                }

                _spriteRenderer = _targetRenderer as SpriteRenderer;
                if (_spriteRenderer != null)
                {
                    _originalColor = _spriteRenderer.color;
                }
            }
        }

        public void SetMomentumAnimationSpeed(float multiplier)
        {
            // Clamped to 0.5 to 2: a request of 3 becomes 2 and 0.2 becomes 0.5.
            _momentumSpeedMultiplier = Mathf.Clamp(multiplier, 0.5f, 2f);
        }

        public void ResetMomentumSpeed()
        {
            // Returns tempo to neutral; personality changes made at startup stay.
            _momentumSpeedMultiplier = 1f;
        }
    }
}
