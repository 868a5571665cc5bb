/*
 * Shows a tooltip describing a difficulty config above a given anchor rectangle. Show fills the
 * title and a multi-line description from localized entries, moves the tooltip onto the anchor
 * plus an offset, pushes it back inside the parent canvas, then fades it in. Hide fades it out and
 * deactivates the panel. All fades go through one CanvasGroup alpha and one stored tween, so a new
 * fade always replaces the running one.
 */
using DG.Tweening;
using Forge.Core.Data.GameMode;
using Forge.Core.Localization;
using TMPro;
using UnityEngine;

namespace Forge.View.UI.GameState.LevelSelect
{
    /// <summary>
    /// Dark parchment tooltip that appears above the hovered difficulty node.
    /// </summary>
    public class DifficultyTooltipUI : MonoBehaviour
    {
        [Header("═══ REFERENCES ═══")]
        [SerializeField] private GameObject _panel;
        /// <summary>
        /// Its alpha is what both fades animate. Awake fills it from this object or adds one, so
        /// the fade code can use it without null checks.
        /// </summary>
        [SerializeField] private CanvasGroup _canvasGroup;
        
        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _descriptionText;
        
        [Header("═══ POSITIONING ═══")]
        [SerializeField] private Vector2 _offset = new Vector2(0, 80f); // Appear above the node
        
        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _fadeDuration = 0.15f;
        
        private RectTransform _rectTransform;
        private Canvas _parentCanvas;
        /// <summary>
        /// Holds the one running fade. FadeIn and Hide kill it before starting their own, so a show
        /// and a hide never drive alpha at the same time.
        /// </summary>
        private Tween _fadeTween;

        /// <summary>
        /// The CanvasGroup is looked up in order: serialized reference, then a component on this
        /// object, then a newly added one. The parent canvas is cached for ClampToScreen, and the
        /// tooltip starts invisible with its panel inactive.
        /// </summary>
        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            
            _parentCanvas = GetComponentInParent<Canvas>();
            
            Hide(immediate: true);
        }

        private void OnDestroy()
        {
            // SetLink already ties the tween to this GameObject, and this kill also stops any fade
            // that is still running when the object is destroyed.
            _fadeTween?.Kill();
        }

        public void Show(HonorDifficultyConfigSO config, RectTransform anchorRect)
        {
            // With no panel or no config, the call does nothing: no text change, no move and no
            // fade.
            if (_panel == null || config == null) return;

            // The panel is activated first so the text and position changes below apply to an
            // active object before the fade starts.
            _panel.SetActive(true);

            if (_titleText != null)
                _titleText.text = config.DifficultyName.Loc();
                
            if (_descriptionText != null)
            {
                // Base description
                string desc = config.TooltipDescription.Loc() + "\n\n";
                
                // Add some clear mechanic explanations
                desc += "ui_diff_tt_base".Loc() + "\n";
                
                // The localized yes or no word is passed into the death-penalty entry as its
                // argument.
                string deathPenalty = config.EnableDeathPenalty ? "ui_yes".Loc() : "ui_no".Loc();
                desc += "ui_diff_tt_death_penalty".Loc(deathPenalty) + "\n";
                
                // DraftSelection maps to the draft wording, and every other PreRunMode value maps
                // to the random wording.
                string coachMode = config.PreRunMode == Forge.Core.Enums.PreRunMode.DraftSelection ? "ui_coach_mode_draft".Loc() : "ui_coach_mode_random".Loc();
                desc += "ui_diff_tt_coach_mode".Loc(coachMode) + "\n";
                
                desc += "ui_diff_tt_max_synergies".Loc(config.MaxSynergiesAllowed);
                
                _descriptionText.text = desc;
            }
            
            // Position logic: Follow anchor, move up, then clamp to canvas bounds
            PositionAboveAnchor(anchorRect);
            
            // The fade starts from the current alpha. Hovering again during a fade-out therefore
            // resumes from the partial value instead of jumping to zero.
            FadeIn();
        }

        public void Hide(bool immediate = false)
        {
            if (immediate)
            {
                // The immediate path skips tweening entirely. Awake uses it to start hidden.
                if (_canvasGroup != null) _canvasGroup.alpha = 0f;
                if (_panel != null) _panel.SetActive(false);
                return;
            }
            
            _fadeTween?.Kill();
            // The panel is deactivated only in OnComplete, when the fade-out finishes. If Show
            // kills this tween first, OnComplete never runs and the panel stays active.
            _fadeTween = DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 0f, _fadeDuration)
                .SetEase(Ease.InQuad)
                .OnComplete(() => 
                {
                    if (_panel != null) _panel.SetActive(false);
                })
                .SetLink(gameObject);
        }

        private void FadeIn()
        {
            // Without this, a tooltip drawn over the hovered node could take the pointer from it
            // and fire that node's exit handler.
            _canvasGroup.blocksRaycasts = false; // Tooltips shouldn't block mouse
            
            _fadeTween?.Kill();
            _fadeTween = DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 1f, _fadeDuration)
                .SetEase(Ease.OutQuad)
                .SetLink(gameObject);
        }

        private void PositionAboveAnchor(RectTransform anchorRect)
        {
            // Without a RectTransform or anchor, the tooltip keeps its previous position and is
            // not clamped.
            if (_rectTransform == null || anchorRect == null) return;

            // Start at anchor world position
            _rectTransform.position = anchorRect.position;
            
            // Apply offset (up by some amount)
            _rectTransform.anchoredPosition += _offset;
            
            // Basic clamping to keep it fully on screen
            ClampToScreen();
        }

        private void ClampToScreen()
        {
             if (_rectTransform == null || _parentCanvas == null) return;

             // Simple bounds check 
             Vector3[] corners = new Vector3[4];
             // Unity fills the corners bottom-left, top-left, top-right, bottom-right, so index 0
             // gives the minimum x and y and index 2 gives the maximum.
             _rectTransform.GetWorldCorners(corners);
             
             // Get parent canvas bounds
             RectTransform canvasRect = _parentCanvas.GetComponent<RectTransform>();
             if (canvasRect == null) return;
             
             Vector3[] canvasCorners = new Vector3[4];
             canvasRect.GetWorldCorners(canvasCorners);
             
             float minX = canvasCorners[0].x;
             float maxX = canvasCorners[2].x;
             float minY = canvasCorners[0].y;
             float maxY = canvasCorners[2].y;
             
             Vector3 currentPos = _rectTransform.position;
             
             // Each overshoot is added back as a shift: a left corner at x = -20 against a canvas
             // minX of 0 moves the tooltip 20 to the right. All four checks use the corners
             // measured before any shift, so a tooltip larger than the canvas gets both of its
             // opposing corrections summed.
             if (corners[0].x < minX) currentPos.x += (minX - corners[0].x);
             if (corners[2].x > maxX) currentPos.x -= (corners[2].x - maxX);
             if (corners[0].y < minY) currentPos.y += (minY - corners[0].y);
             if (corners[2].y > maxY) currentPos.y -= (corners[2].y - maxY);
             
             _rectTransform.position = currentPos;
        }
    }
}
