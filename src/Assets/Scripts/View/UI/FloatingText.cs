/*
 * Shows a pooled world-space text popup, such as a damage number, that rises, shrinks, fades and
 * faces the camera. Awake caches the TextMeshPro and its starting font. The spawner calls SetPool
 * and then Setup, and Setup places, colors and sizes the text and resets its timer, so a reused
 * instance starts over. Each Update moves the text up, drives its scale and alpha from curves over
 * the lifetime, and hands it back to the pool, or deactivates it, once the timer reaches that
 * lifetime.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Pool;
using Forge.Core.Localization;

namespace Forge.View.UI
{
    public class FloatingText : MonoBehaviour
    {
        [Header("Animation")]
        [SerializeField] private float _lifetime = 1.0f;
        [SerializeField] private float _riseSpeed = 2.0f;
        [SerializeField] private AnimationCurve _scaleCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
        [SerializeField] private AnimationCurve _alphaCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
        [SerializeField] private Vector3 _randomOffset = new Vector3(0.3f, 0f, 0.3f);

        private TextMeshPro _textMesh;
        private IObjectPool<FloatingText> _pool;
        private float _timer;
        private Vector3 _baseScale;
        private Color _baseColor;
        private float _currentLifetime;
        private float _currentRiseSpeed;
        private TMP_FontAsset _originalFont;

        private void Awake()
        {
            _textMesh = GetComponent<TextMeshPro>();
            // Falls back to a child, so the text mesh may sit on a nested object.
            if (_textMesh == null) _textMesh = GetComponentInChildren<TextMeshPro>();
            
            if (_textMesh != null)
            {
                // 32000 is close to the top of the 16-bit signed range (32767), so this text draws
                // above almost every other sorting order.
                _textMesh.sortingOrder = 32000;
                // Kept so that each Setup passes the font found at Awake to the font override.
                _originalFont = _textMesh.font;
            }
            
            // Setup overwrites this value, so it only matters until the first Setup.
            _baseScale = transform.localScale;
        }

        public void SetPool(IObjectPool<FloatingText> pool)
        {
            _pool = pool;
        }

        public void Setup(float damage, Vector3 position)
        {
            // Default red damage
            Setup(Mathf.RoundToInt(damage).ToString(), position, Color.red, 1f);
        }

        public void Setup(string text, Vector3 position, Color color, float scale, float customLifetime = -1f, float customRiseSpeed = -1f)
        {
            // Random spread
            Vector3 randomOffset = new Vector3(
                UnityEngine.Random.Range(-_randomOffset.x, _randomOffset.x),
                UnityEngine.Random.Range(0.2f, 0.5f), // Start slightly higher
                UnityEngine.Random.Range(-_randomOffset.z, _randomOffset.z)
            );
            
            transform.position = position + randomOffset;
            _timer = 0;
            // A lifetime of zero or less falls back to the default. Rise speed accepts 0 (text
            // that does not rise), and only a negative value selects the default.
            _currentLifetime = customLifetime > 0 ? customLifetime : _lifetime;
            _currentRiseSpeed = customRiseSpeed >= 0 ? customRiseSpeed : _riseSpeed;
            _baseColor = color;
            // This replaces the prefab's own scale, so a scale of 1.5 gives (1.5, 1.5, 1.5)
            // whatever the original size was.
            _baseScale = Vector3.one * scale;

            if (_textMesh != null)
            {
                _textMesh.text = text;
                _textMesh.color = color;
                FontSwapUtility.ApplyFontOverride(_textMesh, _originalFont);
            }

            transform.localScale = _baseScale;
            
            // Face camera immediately
            if (Camera.main != null)
            {
                // Set here so the first rendered frame already faces the camera, before Update
                // runs.
                transform.rotation = Camera.main.transform.rotation;
            }
        }

        private void Update()
        {
            _timer += Time.deltaTime;
            // Runs from 0 to 1 over the lifetime. With a lifetime of 1, the value is 0.5 after
            // half a second. The default curves fall from 1 to 0, so both scale and alpha reach
            // zero at the end.
            float normalizedTime = _timer / _currentLifetime;

            // Rise
            transform.position += Vector3.up * _currentRiseSpeed * Time.deltaTime;

            // Scale using curve
            float scaleFactor = _scaleCurve.Evaluate(normalizedTime);
            transform.localScale = _baseScale * scaleFactor;

            // Fade using curve
            if (_textMesh != null)
            {
                Color c = _baseColor;
                // Only alpha comes from the curve, and the RGB values stay those of the Setup
                // color.
                c.a = _alphaCurve.Evaluate(normalizedTime);
                _textMesh.color = c;
            }
            
            // Face camera (billboard)
            if (Camera.main != null)
            {
                transform.rotation = Camera.main.transform.rotation;
            }

            if (_timer >= _currentLifetime)
            {
                if (_pool != null)
                {
                    _pool.Release(this);
                }
                else
                {
                    // Without a pool, deactivating the object is what stops Update from running
                    // again.
                    gameObject.SetActive(false);
                }
            }
        }
    }
}
