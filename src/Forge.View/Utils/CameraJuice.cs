using DG.Tweening;
using UnityEngine;

namespace Forge.View.CameraSystems
{
    /// <summary>
    /// Dynamic Camera Juice manager to enhance handheld camera feel and combat impact.
    /// Has two runtime paths:
    /// 1. Handheld Sway: Low-frequency procedural Perlin noise emulating human hand movement.
    /// 2. Trauma Shake: High-frequency shake whose intensity is the squared, linearly decaying trauma.
    ///
    /// Supports sequential Zoom combos via DOFieldOfView tweens.
    /// </summary>
    public class CameraJuice : MonoBehaviour
    {
        public static CameraJuice Instance { get; private set; }

        public bool ShakeEnabled { get; set; } = true;

        public bool SwayEnabled
        {
            get => _enableIdleSway;
            set => _enableIdleSway = value;
        }

        [Header("Handheld Sway")]
        [SerializeField] private bool _enableIdleSway = true;
        [SerializeField] private float _swaySpeed = 0.5f;
        [SerializeField] private float _swayPositionAmount = 0.15f;
        [SerializeField] private float _swayRotationAmount = 0.8f;

        [Header("Trauma Shake")]
        [SerializeField] private float _traumaDecay = 1.8f;
        [SerializeField] private float _maxShakeOffset = 0.50f;
        [SerializeField] private float _maxShakeRoll = 3.0f;
        [SerializeField] private float _shakeFrequency = 18f;

        [Header("Zoom")]
        [SerializeField] private float _defaultFOV = 60f;
        private Camera _camera;

        private Vector3 _basePos;
        private Quaternion _baseRot;

        private float _trauma;
        private float _seed;

        private Tween _zoomTween;

        private void Awake()
        {
            Instance = this;
            _seed = Random.value * 1000f;

            _basePos = transform.localPosition;
            _baseRot = transform.localRotation;

            _camera = GetComponent<Camera>();
            if (_camera == null)
            {
                _camera = GetComponentInChildren<Camera>();
            }
            if (_camera != null)
            {
                _defaultFOV = _camera.fieldOfView;
            }
        }

        private void Update()
        {
            ApplyShakeAndSway();
        }

        private void OnDestroy()
        {
            _zoomTween?.Kill();
        }

        private void ApplyShakeAndSway()
        {
            if (!ShakeEnabled)
            {
                _trauma = 0f;
            }
            else if (_trauma > 0f)
            {
                _trauma = Mathf.Clamp01(_trauma - Time.unscaledDeltaTime * _traumaDecay);
            }

            // 2. Calculate power (squared intensity)
            float power = _trauma * _trauma;

            // 3. Trauma Shake Offsets
            float time = Time.unscaledTime;
            float shakeTx = (Mathf.PerlinNoise(_seed + time * _shakeFrequency, 0f) - 0.5f) * 2f * _maxShakeOffset * power;
            float shakeTy = (Mathf.PerlinNoise(0f, _seed + time * _shakeFrequency) - 0.5f) * 2f * _maxShakeOffset * power;
            float shakeRz = (Mathf.PerlinNoise(_seed, time * _shakeFrequency * 0.7f) - 0.5f) * 2f * _maxShakeRoll * power;

            // 4. Handheld Sway Offsets
            float swayTx = 0f;
            float swayTy = 0f;
            float swayRy = 0f;

            if (_enableIdleSway)
            {
                swayTx = (Mathf.PerlinNoise(_seed + time * _swaySpeed, 100f) - 0.5f) * 2f * _swayPositionAmount;
                swayTy = (Mathf.PerlinNoise(100f, _seed + time * _swaySpeed) - 0.5f) * 2f * _swayPositionAmount;
                swayRy = (Mathf.PerlinNoise(_seed + 50f, time * _swaySpeed * 0.7f) - 0.5f) * 2f * _swayRotationAmount;
            }

            // 5. Combine and Apply
            transform.localPosition = _basePos + new Vector3(shakeTx + swayTx, shakeTy + swayTy, 0f);
            transform.localRotation = _baseRot * Quaternion.Euler(swayRy * 0.3f, swayRy * 0.3f, shakeRz + swayRy);
        }

        /// <summary>
        /// Adds a beat of trauma to trigger physical screen shake.
        /// </summary>
        /// <param name="amount">Trauma intensity (0.0 to 1.0).</param>
        public void AddTrauma(float amount)
        {
            _trauma = Mathf.Clamp01(_trauma + amount);
        }

        /// <summary>
        /// Performs a smooth Zoom-In, holds, and returns to default framing.
        /// </summary>
        /// <param name="target">Target transform.</param>
        /// <param name="zoomMultiplier">Multiplier to FOV (e.g. 1.35x closer).</param>
        /// <param name="duration">Total time duration for the zoom combo.</param>
        public void ZoomToTarget(Transform target, float zoomMultiplier, float duration)
        {
            if (_camera == null) return;

            _zoomTween?.Kill();

            float targetFOV = _defaultFOV / zoomMultiplier;

            // Sequential combo: Zoom In -> Hold -> Zoom Out
            _zoomTween = DOTween.Sequence()
                .Append(_camera.DOFieldOfView(targetFOV, duration * 0.4f).SetEase(Ease.OutCubic))
                .AppendInterval(duration * 0.2f)
                .Append(_camera.DOFieldOfView(_defaultFOV, duration * 0.4f).SetEase(Ease.OutCubic))
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        /// <summary>
        /// Performs a rapid punch zoom (snap-in then spring-elastic return).
        /// </summary>
        public void PunchZoom(float strength = 1f)
        {
            if (_camera == null) return;

            _zoomTween?.Kill();

            const float PUNCH_FOV = 4f;
            const float SNAP_DURATION = 0.05f;
            const float RETURN_DURATION = 0.15f;

            float punchFOV = _defaultFOV - (PUNCH_FOV * strength);

            _zoomTween = DOTween.Sequence()
                .Append(_camera.DOFieldOfView(punchFOV, SNAP_DURATION).SetEase(Ease.OutQuad))
                .Append(_camera.DOFieldOfView(_defaultFOV, RETURN_DURATION).SetEase(Ease.OutElastic, 0.5f, 0.2f))
                .SetUpdate(true)
                .SetLink(gameObject);
        }
    }
}
