/*
 * Draws and animates a ground cursor for bench slots, built entirely in code: Awake creates two
 * LineRenderer circles and a chevron sprite, each with its own runtime material, then hides the
 * object. Callers drive it through AttachToSlot or MoveToPosition, which show it, pick a color
 * through SetState and tween the root transform toward the target. SetState maps the state to a
 * palette color and blends all three materials toward it over 0.15 seconds. Bob and pulse loops
 * run from creation, and OnDestroy kills the stored tweens and destroys the three materials.
 */
namespace Forge.View.UI.Juice
{
    using DG.Tweening;
    using Forge.Core.Systems.Bench;
    using UnityEngine;

    /// <summary>
    /// World-space cursor projected on the battlefield ground.
    /// Consists of an outer ring, a pulsing inner ring and a bobbing chevron pointer facing the camera,
    /// with tweened color changes per state and eased movement between slots.
    /// </summary>
    [AddComponentMenu("UI/Juice/Gamepad Reticle Visual")]
    public class GamepadReticleVisual : MonoBehaviour
    {
        /// <summary>
        /// One color per ReticleState; the inner pulse ring shows each at 60% of its alpha.
        /// </summary>
        [Header("═══ PALETTE ═══")]
        [SerializeField] private Color _neutralColor = new Color(0f, 0.9f, 1f, 0.95f);
        [SerializeField] private Color _validDropColor = new Color(0f, 1f, 0.53f, 1f);
        [SerializeField] private Color _validMergeColor = new Color(0.74f, 0f, 1f, 1f);
        [SerializeField] private Color _swapColor = new Color(1f, 0.7f, 0f, 1f);
        [SerializeField] private Color _consumableColor = new Color(0.20f, 0.6f, 1f, 1f);
        [SerializeField] private Color _invalidColor = new Color(1f, 0.20f, 0.25f, 1f);

        [Header("═══ DIMENSIONS ═══")]
        [SerializeField] private float _ringRadius = 0.85f;
        [SerializeField] private float _ringWidth = 0.05f;
        /// <summary>
        /// Used twice: as the local y of every ring point and as the world y that AttachToSlot
        /// forces on its target.
        /// </summary>
        [SerializeField] private float _groundYOffset = 0.05f;
        /// <summary>
        /// Resting local height of the pointer; the bob loop rises from here to this value plus
        /// 0.28.
        /// </summary>
        [SerializeField] private float _pointerHeight = 1.3f;
        /// <summary>
        /// A duration in seconds for the move tweens, not a speed, so longer jumps travel faster.
        /// </summary>
        [SerializeField] private float _moveSpeed = 0.12f;

        // Visual Elements
        private LineRenderer _outerRing;
        private LineRenderer _innerPulseRing;
        private Transform _pointerRoot;
        private SpriteRenderer _pointerSprite;

        // Materials
        private Material _ringMaterial;
        private Material _pulseMaterial;
        private Material _pointerMaterial;

        // State
        private ReticleState _currentState = ReticleState.Neutral;
        /// <summary>
        /// Cleared by AttachToSlot(null); MoveToPosition leaves it unchanged.
        /// </summary>
        private BenchSlot _currentSlot;
        /// <summary>
        /// Starts true so the SetVisible(false) call in Awake gets past its early return and
        /// actually hides the object.
        /// </summary>
        private bool _isVisible = true;

        public BenchSlot CurrentSlot => _currentSlot;
        public ReticleState CurrentState => _currentState;

        // Tweens
        private Tween _moveTween;
        private Tween _bobbingTween;
        private Tween _pulseTween;
        private Tween _colorTween;
        private Tween _fadeTween;

        private void Awake()
        {
            BuildProceduralVisuals();
            // Shrinks to zero over 0.12 s, then deactivates the object, which also stops
            // LateUpdate until it is shown again.
            SetVisible(false);
        }

        private void LateUpdate()
        {
            // Orient the pointer towards the camera plane
            if (_pointerRoot != null && Camera.main != null)
            {
                Vector3 forward = Camera.main.transform.forward;
                Vector3 up = Camera.main.transform.up;
                // LookRotation aligns the pointer's forward with the camera's, so the sprite lies
                // in the view plane, and a fixed -90° roll about that axis is then added.
                _pointerRoot.rotation = Quaternion.LookRotation(forward, up) * Quaternion.Euler(0f, 0f, -90f);
            }
        }

        private void OnDestroy()
        {
            KillAllTweens();
            // These materials were created with new Material in BuildProceduralVisuals, so this
            // component owns them and must destroy them.
            if (_ringMaterial != null) Destroy(_ringMaterial);
            if (_pulseMaterial != null) Destroy(_pulseMaterial);
            if (_pointerMaterial != null) Destroy(_pointerMaterial);
        }

        private void BuildProceduralVisuals()
        {
            // Find a shader that supports material color
            Shader shader = Shader.Find("Sprites/Default");
            // Fallback when the sprite shader is not available.
            if (shader == null) shader = Shader.Find("Unlit/Color");

            // 1. Outer circle border
            GameObject outerObj = new GameObject("Reticle_OuterRing");
            outerObj.transform.SetParent(transform, false);
            _ringMaterial = new Material(shader);
            _outerRing = outerObj.AddComponent<LineRenderer>();
            // 40 points for the outer ring.
            ConfigureCircleLine(_outerRing, _ringMaterial, _ringRadius, _ringWidth, 40);

            // 2. Inner pulse circle
            GameObject innerObj = new GameObject("Reticle_PulseRing");
            innerObj.transform.SetParent(transform, false);
            _pulseMaterial = new Material(shader);
            _innerPulseRing = innerObj.AddComponent<LineRenderer>();
            // With the defaults, the inner ring has radius 0.6375 and width 0.035, drawn with 32
            // points.
            ConfigureCircleLine(_innerPulseRing, _pulseMaterial, _ringRadius * 0.75f, _ringWidth * 0.7f, 32);

            // 3. Floating chevron pointer
            GameObject pointerRootObj = new GameObject("Reticle_PointerRoot");
            pointerRootObj.transform.SetParent(transform, false);
            pointerRootObj.transform.localPosition = new Vector3(0f, _pointerHeight, 0f);
            _pointerRoot = pointerRootObj.transform;

            GameObject spriteObj = new GameObject("Pointer_BillboardChevron");
            spriteObj.transform.SetParent(_pointerRoot, false);
            _pointerSprite = spriteObj.AddComponent<SpriteRenderer>();
            _pointerSprite.sprite = UIJuiceSelectionArrow.GetOrCreateProceduralArrowSprite();
            _pointerMaterial = new Material(shader);
            _pointerSprite.material = _pointerMaterial;
            _pointerSprite.sortingOrder = 100; // Draw over environment board
            spriteObj.transform.localScale = Vector3.one * 1.6f;

            // Start looping animations
            StartContinuousAnimations();
        }

        private void ConfigureCircleLine(LineRenderer line, Material mat, float radius, float width, int segments)
        {
            // Local-space points make each circle follow the root transform, and they let the
            // pulse tween scale the inner circle by scaling its transform.
            line.useWorldSpace = false;
            line.material = mat;
            line.loop = true;
            line.positionCount = segments;
            line.startWidth = width;
            line.endWidth = width;
            line.numCapVertices = 4;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            // With 40 segments the step is 2π/40, about 0.157 rad (9°); loop = true joins the last
            // point to the first, so no point is placed at 2π.
            float angleStep = 2f * Mathf.PI / segments;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * angleStep;
                float x = radius * Mathf.Cos(angle);
                float z = radius * Mathf.Sin(angle);
                line.SetPosition(i, new Vector3(x, _groundYOffset, z));
            }
        }

        private void StartContinuousAnimations()
        {
            // Floating hover on the pointer root
            if (_pointerRoot != null)
            {
                // Yoyo between _pointerHeight and _pointerHeight + 0.28, 0.45 s each way;
                // SetUpdate(true) runs it on unscaled time, so it keeps bobbing when
                // Time.timeScale is 0.
                _bobbingTween = _pointerRoot.DOLocalMoveY(_pointerHeight + 0.28f, 0.45f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetUpdate(true)
                    .SetTarget(this);
            }

            // Scaling pulse on the inner ring
            if (_innerPulseRing != null)
            {
                // Scales the inner ring's transform between 1 and 1.15 in 0.8 s each way, on
                // scaled time.
                _pulseTween = _innerPulseRing.transform.DOScale(1.15f, 0.8f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetTarget(this);
            }
        }

        /// <summary>
        /// Binds the reticle onto a slot target, moving there with an eased transition unless immediate.
        /// </summary>
        public void AttachToSlot(BenchSlot slot, ReticleState state = ReticleState.Neutral, bool immediate = false)
        {
            // A null slot hides the reticle and forgets the slot.
            if (slot == null)
            {
                SetVisible(false);
                _currentSlot = null;
                return;
            }

            _currentSlot = slot;
            Vector3 targetPos = slot.transform.position;
            // Only x and z come from the slot; the height is replaced with the ground offset.
            targetPos.y = _groundYOffset;

            SetVisible(true);
            SetState(state);

            // Stops any previous move so two tweens never drive the position at once.
            _moveTween?.Kill();
            if (immediate)
            {
                transform.position = targetPos;
            }
            else
            {
                _moveTween = transform.DOMove(targetPos, _moveSpeed).SetEase(Ease.OutCubic).SetTarget(this);
            }
        }

        /// <summary>
        /// Directly sets target world position and state (for mouse dragging preview).
        /// </summary>
        public void MoveToPosition(Vector3 worldPos, ReticleState state)
        {
            SetVisible(true);
            SetState(state);
            _moveTween?.Kill();
            // The position is used as given, without the ground-height clamp that AttachToSlot
            // applies.
            _moveTween = transform.DOMove(worldPos, _moveSpeed).SetEase(Ease.OutCubic).SetTarget(this);
        }

        public void SetState(ReticleState state)
        {
            _currentState = state;
            Color color = GetColorForState(state);
            ApplyColor(color);
        }

        public void SetVisible(bool visible)
        {
            // Repeated calls with the same value return here, so an ongoing pop-in or shrink is
            // not restarted.
            if (_isVisible == visible) return;
            _isVisible = visible;

            _fadeTween?.Kill();
            if (visible)
            {
                gameObject.SetActive(true);
                // Pops in from 0.7 scale, and OutBack overshoots slightly before settling at 1.
                transform.localScale = Vector3.one * 0.7f;
                _fadeTween = transform.DOScale(Vector3.one, 0.18f).SetEase(Ease.OutBack).SetTarget(this);
            }
            else
            {
                // Deactivation waits for the shrink to finish; a later SetVisible(true) kills this
                // tween first, so its OnComplete does not fire.
                _fadeTween = transform.DOScale(Vector3.zero, 0.12f).SetEase(Ease.InBack).OnComplete(() => {
                    gameObject.SetActive(false);
                }).SetTarget(this);
            }
        }

        public void PlayActionPulse()
        {
            // The fade tween targets this component, not the transform, so transform.DOKill would
            // miss it; it is completed explicitly so the scale is at its end value before the
            // punch.
            _fadeTween?.Complete();
            // Jumps any earlier punch or shake on the transform to its end before the new one
            // starts.
            transform.DOKill(true);
            transform.DOPunchScale(Vector3.one * 0.25f, 0.22f, 15, 0.8f).SetTarget(transform);
            if (_pointerRoot != null)
            {
                _pointerRoot.DOKill(true);
                // Kicks the pointer down 0.35 units; DOKill(true) first completes the bob loop and
                // any earlier punch on this transform.
                _pointerRoot.DOPunchPosition(Vector3.down * 0.35f, 0.2f, 10, 0.5f).SetTarget(_pointerRoot);
            }
        }

        public void PlayInvalidShake()
        {
            // Finishes the move so the shake runs around the final position rather than a point
            // still in motion.
            _moveTween?.Complete();
            transform.DOKill(true);
            transform.DOShakePosition(0.25f, 0.18f).SetTarget(transform);
            // The shake is followed by a switch to the invalid color, which stays until another
            // SetState call.
            SetState(ReticleState.Invalid);
        }

        private Color GetColorForState(ReticleState state)
        {
            switch (state)
            {
                case ReticleState.ValidDrop: return _validDropColor;
                case ReticleState.ValidMerge: return _validMergeColor;
                case ReticleState.SwapUnit: return _swapColor;
                case ReticleState.Consumable: return _consumableColor;
                case ReticleState.Invalid: return _invalidColor;
                case ReticleState.Neutral:
                // Neutral and any unlisted state use the neutral color.
                default: return _neutralColor;
            }
        }

        private void ApplyColor(Color color)
        {
            _colorTween?.Kill();
            // The blend starts from the outer ring's color, which stands for all three materials
            // because they are always given the same value.
            Color startCol = _ringMaterial != null ? _ringMaterial.color : color;
            _colorTween = DOTween.To(() => startCol, (x) => {
                // Keeps the getter in step, so the tween reads back the value it last wrote.
                startCol = x;
                if (_ringMaterial != null) _ringMaterial.color = x;
                if (_pulseMaterial != null)
                {
                    Color pulseCol = x;
                    // Example: the neutral alpha 0.95 gives the pulse ring 0.57.
                    pulseCol.a = x.a * 0.6f;
                    _pulseMaterial.color = pulseCol;
                }
                if (_pointerMaterial != null) _pointerMaterial.color = x;
            }, color, 0.15f).SetTarget(this);

            if (_pointerSprite != null)
            {
                _pointerSprite.DOKill();
                // The renderer's own color is blended over the same 0.15 s as the materials.
                _pointerSprite.DOColor(color, 0.15f).SetTarget(this);
            }
        }

        private void KillAllTweens()
        {
            _moveTween?.Kill();
            _bobbingTween?.Kill();
            _pulseTween?.Kill();
            _colorTween?.Kill();
            _fadeTween?.Kill();
            // Also catches the punch and shake tweens, which target the transform and are not kept
            // in fields.
            transform.DOKill();
        }
    }
}
