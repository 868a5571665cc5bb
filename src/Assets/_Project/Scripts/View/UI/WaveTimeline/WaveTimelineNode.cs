/*
 * Draws one round on the wave timeline: the opponent icon, the round number, and a glow that marks
 * the current round. UpdateVisuals is the refresh entry point the timeline calls for each node.
 * PlayPulse runs a punch-scale tween held in _pulseTween, and that tween is killed on replay,
 * disable and destroy so none outlives the node or stacks on another.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

namespace Forge.View.UI.WaveTimeline
{
    public class WaveTimelineNode : MonoBehaviour
    {
        [Header("═══ STRUCTURE ═══")]
        [SerializeField] private RectTransform _rectTransform;
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("═══ VISUALS ═══")]
        [SerializeField] private Image _background;
        [SerializeField] private Image _glow;
        
        [Header("═══ CONTENT ═══")]
        [SerializeField] private Image _opponentIcon;
        [SerializeField] private TextMeshProUGUI _roundNumberText;

        private Tween _pulseTween;

        public RectTransform RectTransform => _rectTransform;

        /// <summary>
        /// Every visual reference is null-checked, so a prefab missing any of these children still
        /// updates the parts it has.
        /// </summary>
        public void UpdateVisuals(int roundNumber, Sprite opponentSprite, WaveNodeState state, bool isCurrent, int distanceFromCurrent)
        {
            // Icon
            if (_opponentIcon != null)
            {
                // A null sprite hides the icon object instead of showing an empty Image; a valid
                // sprite also resets the tint to white.
                if (opponentSprite != null)
                {
                    _opponentIcon.sprite = opponentSprite;
                    _opponentIcon.color = Color.white;
                    _opponentIcon.gameObject.SetActive(true);
                }
                else
                {
                    _opponentIcon.gameObject.SetActive(false);
                }
            }

            // Number
            if (_roundNumberText != null)
            {
                _roundNumberText.text = roundNumber.ToString();
                _roundNumberText.color = Color.white;
            }

            // Glow
            if (_glow != null)
            {
                // The glow shows only for the node flagged as current and is switched off on every
                // other node.
                _glow.gameObject.SetActive(isCurrent);
            }
        }

        /// <summary>
        /// Fade multiplier worked through the formula: distance 1 gives t 0 and 0.6, distance 2
        /// gives t 0.4 and 0.5, distance 3 gives t 0.8 and 0.4, distance 0 clamps to 0.6. States
        /// other than Future keep 1, so a node that stops being Future returns to full opacity.
        /// </summary>
        private void ApplyState(WaveColorScheme colors, WaveNodeState state, bool isCurrent, int distanceFromCurrent)
        {
            Color bgColor = colors.Background;
            Color borderColor = colors.Border;

            float fadeMultiplier = 1f;

            // State-based fading
            if (state == WaveNodeState.Future)
            {
                // Gradual fade: distance 1 = 0.6, distance 4+ = 0.35
                fadeMultiplier = Mathf.Lerp(0.6f, 0.35f, Mathf.Clamp01((distanceFromCurrent - 1) * 0.4f));
                
                bgColor.a *= fadeMultiplier;
                borderColor.a *= fadeMultiplier;
            }

            if (_background != null) _background.color = bgColor;
            
            // Apply CanvasGroup alpha for everything to deeply fade
            if (_canvasGroup != null)
            {
                // The whole group takes the same multiplier as the background alpha, so icon and
                // text fade along with it.
                _canvasGroup.alpha = fadeMultiplier;
            }
        }

        public void PlayPulse()
        {
            // Killing the running punch first keeps repeated pulses from stacking their scale
            // offsets.
            if (_pulseTween != null) _pulseTween.Kill();
            
            // Punch of 0.12 on each axis over 0.35 seconds, with vibrato 2 and elasticity 0.4.
            _pulseTween = transform.DOPunchScale(Vector3.one * 0.12f, 0.35f, 2, 0.4f)
                .SetEase(Ease.OutQuad);
        }

        private void OnDisable()
        {
            if (_pulseTween != null) _pulseTween.Kill();
        }

        private void OnDestroy()
        {
            if (_pulseTween != null) _pulseTween.Kill();
        }
    }
}
