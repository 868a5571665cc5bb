/*
 * Displays one kill-feed line. Setup fills in the text, tints the background and shows the killer
 * and victim portraits, choosing a boss or shiny material for each. PlayAnimation then runs a
 * single coroutine that slides and fades the line in, holds it, fades it out and invokes a
 * callback. The resting position of the visual root is read once, on first use, and every slide
 * returns to it. StopAnimation cancels the coroutine without invoking the callback, which lets an
 * owner recycle the entry at any point.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Logic;

namespace Forge.View.UI.Combat
{
    /// <summary>
    /// Individual Kill Feed entry component.
    /// Supports slide-in motion and coroutine-based timed lifecycle.
    /// </summary>
    public class CombatKillFeedEntry : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _visualRoot;
        [SerializeField] private TextMeshProUGUI _messageText;
        [SerializeField] private Image _backgroundImage;
        [SerializeField] private Image _killerIconImage;
        [SerializeField] private Image _victimIconImage;

        /// <summary>
        /// Handle of the running animation, or null when none is running; StopAnimation uses it to
        /// cancel.
        /// </summary>
        private Coroutine _animationCoroutine;
        /// <summary>
        /// Resting anchored position, captured the first time Initialize runs; it stays zero when
        /// there is no visual root.
        /// </summary>
        private Vector2 _originalLocalPosition;
        private bool _isInitialized;

        private void Initialize()
        {
            // Runs only once per instance, so later calls on a reused entry cannot capture a
            // position that a stopped slide left mid-way.
            if (_isInitialized) return;
            if (_visualRoot != null)
            {
                _originalLocalPosition = _visualRoot.anchoredPosition;
            }
            _isInitialized = true;
        }

        public void Setup(string message, UnitEntity killer, UnitEntity victim, Color bgColor, float bgAlpha = 0.8f, Sprite fallbackIcon = null)
        {
            Initialize();

            if (_messageText != null)
            {
                _messageText.text = message;
            }

            if (_backgroundImage != null)
            {
                Color color = bgColor;
                // The background alpha comes from bgAlpha, not from bgColor.
                color.a = bgAlpha;
                _backgroundImage.color = color;
            }

            if (_killerIconImage != null)
            {
                // The killer portrait hides when there is no killer or the killer has no stats or
                // sprite. Unlike the victim portrait, it has no fallback icon.
                var icon = killer != null && killer.Stats != null ? killer.Stats.UnitSprite : null;
                _killerIconImage.sprite = icon;
                _killerIconImage.gameObject.SetActive(icon != null);
                ApplyShinyOrBossMaterial(_killerIconImage, killer);
            }

            if (_victimIconImage != null)
            {
                // A victim without stats shows the fallback icon. A victim with stats uses its own
                // sprite, even if that sprite is null.
                var icon = victim != null && victim.Stats != null ? victim.Stats.UnitSprite : fallbackIcon;
                _victimIconImage.sprite = icon;
                _victimIconImage.gameObject.SetActive(icon != null);
                ApplyShinyOrBossMaterial(_victimIconImage, victim);
            }
        }

        private void ApplyShinyOrBossMaterial(Image image, UnitEntity unit)
        {
            if (image == null) return;

            if (unit != null && unit.Stats != null)
            {
                // Boss status, whether from stats or set at runtime, takes precedence over shiny.
                // A shiny boss uses the boss shader configured with shiny settings.
                if (unit.Stats.IsBoss || unit.IsBossRuntime)
                {
                    // Shader.Find returns null when the shader is absent from the build; the
                    // branch then falls through and leaves the image's current material as it was.
                    var bossShader = Shader.Find("UI/ProceduralBossUI");
                    if (bossShader != null)
                    {
                        var mat = new Material(bossShader);
                        if (unit.IsShiny)
                        {
                            Forge.View.Animation.ShinyVisualsUtility.ConfigureShinyMaterial(mat, unit.Stats);
                        }
                        image.material = mat;
                        return;
                    }
                }
                else if (unit.IsShiny)
                {
                    var shinyShader = Shader.Find("UI/ProceduralShinyUI");
                    if (shinyShader != null)
                    {
                        var mat = new Material(shinyShader);
                        Forge.View.Animation.ShinyVisualsUtility.ConfigureShinyMaterial(mat, unit.Stats);
                        image.material = mat;
                        return;
                    }
                }
                else
                {
                    image.material = null; // Clear custom materials if not shiny or boss
                    return;
                }
            }
            else
            {
                // Clear custom materials as fallback
                image.material = null;
            }
        }

        public void PlayAnimation(float slideDistance, float slideInDuration, float lifetime, float fadeOutDuration, System.Action onComplete)
        {
            Initialize();
            // Cancels any previous run so a reused entry never has two coroutines moving it.
            StopAnimation();
            _animationCoroutine = StartCoroutine(AnimateRoutine(slideDistance, slideInDuration, lifetime, fadeOutDuration, onComplete));
        }

        private IEnumerator AnimateRoutine(float slideDistance, float slideInDuration, float lifetime, float fadeOutDuration, System.Action onComplete)
        {
            // 1. SLIDE IN + FADE IN
            if (_canvasGroup != null)
            {
                // Hidden before the first frame so the entry does not flash at full opacity.
                _canvasGroup.alpha = 0f;
            }

            float t = 0f;
            // Progress accumulates Time.deltaTime each frame. With a 0.2 s slide at t = 0.1,
            // progress 0.5 eases to 0.75, which puts the root a quarter of slideDistance (15 for
            // 60) to the right of rest.
            while (t < slideInDuration)
            {
                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / slideInDuration);
                // Ease out quad
                float easeOutPos = progress * (2f - progress);

                if (_canvasGroup != null)
                {
                    // Dividing by 0.6 makes the fade finish at 60% of the slide, since Mathf.Lerp
                    // clamps its factor to 1; at progress 0.5 the alpha is about 0.83.
                    _canvasGroup.alpha = Mathf.Lerp(0f, 1f, progress / 0.6f);
                }

                if (_visualRoot != null)
                {
                    Vector2 startPos = _originalLocalPosition + Vector2.right * slideDistance;
                    _visualRoot.anchoredPosition = Vector2.Lerp(startPos, _originalLocalPosition, easeOutPos);
                }

                yield return null;
            }

            // Ensure final states match
            if (_canvasGroup != null) _canvasGroup.alpha = 1f;
            // Snapping to the end state covers a last frame that overshoots and durations of zero
            // or less, where the loop never runs.
            if (_visualRoot != null) _visualRoot.anchoredPosition = _originalLocalPosition;

            // 2. WAIT (Lifetime)
            yield return new WaitForSeconds(lifetime);

            // 3. FADE OUT
            t = 0f;
            // Uses the same frame-driven timing as the slide; the position is not touched while
            // fading.
            while (t < fadeOutDuration)
            {
                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / fadeOutDuration);

                if (_canvasGroup != null)
                {
                    _canvasGroup.alpha = Mathf.Lerp(1f, 0f, progress);
                }

                yield return null;
            }

            if (_canvasGroup != null) _canvasGroup.alpha = 0f;
            // Cleared before the callback so that a StopAnimation triggered by the callback finds
            // nothing to stop and leaves this coroutine running to its end.
            _animationCoroutine = null;

            onComplete?.Invoke();
        }

        public void StopAnimation()
        {
            if (_animationCoroutine != null)
            {
                StopCoroutine(_animationCoroutine);
                _animationCoroutine = null;
            }
        }

        private void OnDestroy()
        {
            StopAnimation();
        }
    }
}
