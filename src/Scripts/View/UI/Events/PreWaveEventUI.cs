/*
 * Shows a pre-wave event card. DisplayEvent fills the header, sentiment badge, duration, borders,
 * description, one row per modifier and a colored summary line from a WuXingEventSO. It then
 * builds one DOTween sequence that reveals the icon, panel, rows and summary in turn, and starts
 * looping idle tweens when that sequence ends. Content must be filled before the sequence is
 * built, because the phase builders read whether the icon is active, the row list and the summary
 * text. The active sequence, both idle tweens, the row list and the visibility flags are shared
 * state, and DisplayEvent and Hide kill all tweens before starting new ones. Hiding either fades
 * out and then calls ForceHideImmediate, or calls it directly; that method resets alphas and
 * scales, destroys the rows and deactivates the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.Data.Events;
using Forge.Core.Localization;

namespace Forge.View.UI.Events
{
    public class PreWaveEventUI : MonoBehaviour
    {
        [Header("═══ CONTAINER ═══")]
        [SerializeField] private RectTransform _panelRect;
        [SerializeField] private CanvasGroup _canvasGroup;
        
        [Header("═══ HEADER ═══")]
        [SerializeField] private Image _headerBackground;
        [SerializeField] private Image _headerGlow;
        [SerializeField] private TextMeshProUGUI _eventNameText;
        [SerializeField] private TextMeshProUGUI _kanjiText;
        
        [Header("═══ EVENT ICON ═══")]
        [SerializeField] private Image _eventIcon;
        [SerializeField] private CanvasGroup _iconCanvasGroup;
        [SerializeField] private Image _iconFlashOverlay;
        
        [Header("═══ SENTIMENT BADGE ═══")]
        [SerializeField] private Image _sentimentIcon;
        [SerializeField] private Sprite _positiveArrowSprite;
        [SerializeField] private Sprite _negativeArrowSprite;
        [SerializeField] private Sprite _mixedArrowSprite;
        
        [Header("═══ DURATION ═══")]
        [SerializeField] private TextMeshProUGUI _durationText;
        
        [Header("═══ CONTENT ═══")]
        [SerializeField] private TextMeshProUGUI _descriptionText;
        [SerializeField] private RectTransform _modifiersContainer;
        [SerializeField] private EventModifierRowUI _modifierRowPrefab;
        
        [Header("═══ SUMMARY FOOTER ═══")]
        [SerializeField] private TextMeshProUGUI _summaryText;
        [SerializeField] private CanvasGroup _summaryCanvasGroup;
        
        [Header("═══ BORDERS ═══")]
        [SerializeField] private Image _leftBorder;
        [SerializeField] private Image _rightBorder;
        [SerializeField] private Image _topAccent;

        /// <summary>
        /// Durations in seconds. The icon reveal value is split into fractions inside
        /// AppendIconRevealPhase, so the icon sub-tweens are shorter than the value itself.
        /// </summary>
        [Header("═══ TIMING ═══")]
        [SerializeField] private float _iconRevealDuration = 0.3f;
        [SerializeField] private float _showDuration = 0.35f;
        [SerializeField] private float _hideDuration = 0.2f;
        [SerializeField] private float _rowStaggerDelay = 0.08f;
        [SerializeField] private float _summaryFadeDelay = 0.15f;
        [SerializeField] private float _summaryFadeDuration = 0.2f;
        
        [Header("═══ IDLE ANIMATION ═══")]
        [SerializeField] private float _iconBreathScale = 1.06f;
        [SerializeField] private float _iconBreathDuration = 1.5f;
        [SerializeField] private float _glowPulseMinAlpha = 0.12f;
        [SerializeField] private float _glowPulseMaxAlpha = 0.35f;
        [SerializeField] private float _glowPulseDuration = 1.8f;
        
        /// <summary>
        /// These colors tint the sentiment badge and are also turned into hex strings for the
        /// rich-text summary, so changing them recolors both.
        /// </summary>
        [Header("═══ SENTIMENT COLORS ═══")]
        [SerializeField] private Color _positiveColor = new Color(0.4f, 1f, 0.5f);
        [SerializeField] private Color _negativeColor = new Color(1f, 0.4f, 0.4f);
        [SerializeField] private Color _mixedColor = new Color(1f, 0.85f, 0.3f);
        
        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _eventRevealSFX;
        [SerializeField] private AudioCueSO _modifierBuffSFX;
        [SerializeField] private AudioCueSO _modifierDebuffSFX;
        
        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = false;

        /// <summary>
        /// Rows built by PopulateModifierRows, in the order they are revealed. The stagger phase
        /// indexes into this list, GetShowAnimationDuration counts it, and ClearModifierRows
        /// destroys and empties it.
        /// </summary>
        private readonly List<EventModifierRowUI> _activeRows = new List<EventModifierRowUI>();
        
        private WuXingEventSO _currentEventData;
        private EventSentiment _currentSentiment;
        /// <summary>
        /// The sequence for the current show or hide. It is replaced on each call, and
        /// KillAllTweens kills it before a new one is built.
        /// </summary>
        private Sequence _currentSequence;
        private Tween _iconBreathTween;
        private Tween _glowPulseTween;
        
        /// <summary>
        /// _isVisible becomes true when the show sequence starts and false only in
        /// ForceHideImmediate. _isAnimating is true while a show or hide sequence runs, and it is
        /// cleared when one is killed or when the show reaches its idle callback.
        /// </summary>
        private bool _isVisible;
        private bool _isAnimating;
        public bool IsVisible => _isVisible;
        public bool IsAnimating => _isAnimating;
        public WuXingEventSO CurrentEventData => _currentEventData;
        public EventSentiment CurrentSentiment => _currentSentiment;

        /// <summary>
        /// Starts hidden, with zero alpha, shrunken scale and the object inactive, unless an event
        /// was already assigned before Awake ran.
        /// </summary>
        private void Awake()
        {
            if (_currentEventData == null)
                ForceHideImmediate();
        }

        /// <summary>
        /// Stops all tweens and resets every visual, so re-enabling the object never resumes a
        /// half-played reveal.
        /// </summary>
        private void OnDisable()
        {
            KillAllTweens();
            ForceHideImmediate();
        }

        /// <summary>
        /// Kills the sequence and idle tweens; the sequences are also linked to this object through
        /// SetLink.
        /// </summary>
        private void OnDestroy() => KillAllTweens();

        /// <summary>
        /// Displays the pre-wave event with full sequenced animation:
        /// icon pops in, panel fades, then rows appear one by one with buff/debuff SFX, then summary fades.
        /// Plays the event reveal SFX as the sequence starts.
        /// </summary>
        public void DisplayEvent(WuXingEventSO eventData)
        {
            // A null event is ignored, and whatever is currently shown stays as it is.
            if (eventData == null)
                return;

            // Any running show, hide or idle tween is stopped first, so a new event can interrupt
            // a hide without that hide's completion callback later deactivating the panel.
            KillAllTweens();
            _currentEventData = eventData;
            // The object must be active before tweens run on its children, because
            // ForceHideImmediate leaves it inactive.
            gameObject.SetActive(true);

            // Must run before PlayShowSequence, because the phase builders read the icon's active
            // state, _activeRows and the summary text set here.
            PopulateContent(eventData);

            // ── The Reveal ──
            PlayShowSequence();
            PlaySound(_eventRevealSFX);
        }

        public void Hide(bool immediate = false)
        {
            // Nothing to do if the object is already inactive and not marked visible.
            if (!gameObject.activeSelf && !_isVisible)
                return;

            KillAllTweens();

            // Immediate hides skip the fade. Otherwise the fade's completion performs the same
            // full reset.
            if (immediate)
                ForceHideImmediate();
            else
                PlayHideSequence();
        }

        /// <summary>
        /// Total show animation duration for the coordinator to wait on.
        /// Accounts for icon phase, panel phase, and row stagger.
        /// </summary>
        public float GetShowAnimationDuration()
        {
            // The icon phase is counted only when the icon object is active and the icon canvas
            // group exists, the same condition AppendIconRevealPhase checks.
            float iconTime = _iconCanvasGroup != null && _eventIcon != null && _eventIcon.gameObject.activeSelf
                ? _iconRevealDuration : 0f;
            float panelTime = _showDuration;
            // Each row adds one stagger interval. For example, 3 rows at 0.08 add 0.24.
            float rowsTime = _activeRows.Count * _rowStaggerDelay;
            // Summary time is counted whenever the summary canvas group exists, whatever text it
            // holds.
            float summaryTime = _summaryCanvasGroup != null
                ? _summaryFadeDelay + _summaryFadeDuration : 0f;
            // With the defaults, an active icon, 3 rows and a summary group: 0.3 + 0.35 + 0.24 +
            // (0.15 + 0.2) + 0.1 = 1.34 seconds.
            return iconTime + panelTime + rowsTime + summaryTime + 0.1f; // small buffer
        }

        public void ForceHideImmediate()
        {
            // Killing tweens first stops any running tween from writing alpha or scale after the
            // reset below.
            KillAllTweens();
            _isVisible = false;
            _isAnimating = false;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }

            // Uses the same 0.85 start scale as SetInitialAnimationState, so the next reveal
            // scales up from a consistent size.
            if (_panelRect != null)
                _panelRect.localScale = Vector3.one * 0.85f;

            if (_iconCanvasGroup != null)
                _iconCanvasGroup.alpha = 0f;

            if (_summaryCanvasGroup != null)
                _summaryCanvasGroup.alpha = 0f;

            ResetIconFlash();
            ClearModifierRows();
            // Rows are destroyed and the object is deactivated before the event reference is
            // cleared. IsVisible and CurrentEventData both read as empty afterwards.
            gameObject.SetActive(false);
            _currentEventData = null;
        }

        // ─────────────────────────────────────────────
        //  Animation Sequence
        // ─────────────────────────────────────────────

        /// <summary>
        /// The Reveal — builds a DOTween Sequence that plays the full show animation:
        /// 1. Event icon pops in (scale 2->1 + fade in)
        /// 2. Brief flash on icon
        /// 3. Panel fades in + scales up
        /// 4. Modifier rows stagger in one by one with buff/debuff SFX
        /// 5. Summary footer fades in last
        /// Starts idle breathing on icon and glow after main sequence completes.
        /// </summary>
        private void PlayShowSequence()
        {
            // Visible is set at the start of the reveal, not at its end. Callers that check
            // IsVisible see true while IsAnimating is still true.
            _isAnimating = true;
            _isVisible = true;

            // Resets alpha, scale and flash to their starting values, so every phase tweens from a
            // known state even when a previous reveal was cut off midway.
            SetInitialAnimationState();

            // Phases are appended in order. Each Append starts after everything already in the
            // sequence, and Join runs alongside the previous appended tween.
            _currentSequence = DOTween.Sequence();

            // ── Phase A: Icon pop-in ──
            AppendIconRevealPhase(_currentSequence);

            // ── Phase B: Panel fade-in ──
            AppendPanelFadeInPhase(_currentSequence);

            // ── Phase C: Element modifier rows stagger in ──
            AppendRowStaggerPhase(_currentSequence);

            // ── Phase D: Summary footer ──
            AppendSummaryRevealPhase(_currentSequence);

            // ── Idle animations + interactability ──
            _currentSequence.AppendCallback(() =>
            {
                _isAnimating = false;
                StartIdleAnimations();
            });

            // Linking to the GameObject kills the sequence when the object is destroyed.
            _currentSequence.SetLink(gameObject);
        }

        private void PlayHideSequence()
        {
            // Idle loops are stopped first, so the breathing tween does not fight the hide scale
            // tween.
            _isAnimating = true;
            StopIdleAnimations();

            // Input is blocked as soon as hiding starts, not when the fade ends.
            if (_canvasGroup != null)
            {
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }

            // When the canvas group is missing, the scale tween becomes the sequence's only tween.
            _currentSequence = DOTween.Sequence();

            if (_canvasGroup != null)
                _currentSequence.Append(
                    _canvasGroup.DOFade(0f, _hideDuration).SetEase(Ease.InQuad));

            // Scales to 0.9 while the alpha fades over the same _hideDuration.
            if (_panelRect != null)
                _currentSequence.Join(
                    _panelRect.DOScale(Vector3.one * 0.9f, _hideDuration).SetEase(Ease.InQuad));

            // On completion, alpha, scale and rows are reset, and the object is deactivated.
            _currentSequence.OnComplete(ForceHideImmediate);
            _currentSequence.SetLink(gameObject);
        }

        private void SetInitialAnimationState()
        {
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }

            // Start values match the targets tweened later: the panel grows from 0.85 to 1 and the
            // icon shrinks from 2 to 1.
            if (_panelRect != null) _panelRect.localScale = Vector3.one * 0.85f;
            if (_iconCanvasGroup != null) _iconCanvasGroup.alpha = 0f;
            // The icon starts at double size, so the reveal reads as a pop inward.
            if (_eventIcon != null) _eventIcon.transform.localScale = Vector3.one * 2f;
            
            ResetIconFlash();

            if (_summaryCanvasGroup != null) _summaryCanvasGroup.alpha = 0f;
        }

        // ─────────────────────────────────────────────
        //  Sequence Phase Builders
        // ─────────────────────────────────────────────

        /// <summary>
        /// Event icon fades and scales in. A flash overlay
        /// fires alongside and then fades out.
        /// </summary>
        private void AppendIconRevealPhase(Sequence seq)
        {
            // A missing or hidden icon adds no time, and the panel fade-in becomes the first
            // phase.
            if (_eventIcon == null || !_eventIcon.gameObject.activeSelf || _iconCanvasGroup == null)
                return;

            // With a 0.3 reveal time, the fade takes 0.18 while the 2-to-1 scale below runs the
            // full 0.3 from the same start time.
            seq.Append(
                _iconCanvasGroup.DOFade(1f, _iconRevealDuration * 0.6f).SetEase(Ease.OutQuart));

            seq.Join(
                _eventIcon.transform.DOScale(Vector3.one, _iconRevealDuration)
                    .SetEase(Ease.OutQuart));

            // The flash rises to 0.7 alpha over 0.075 alongside the icon tweens. Its fade-out is
            // appended, so it starts only after the 0.3 scale ends and lasts 0.15.
            if (_iconFlashOverlay != null)
            {
                seq.Join(
                    _iconFlashOverlay.DOFade(0.7f, _iconRevealDuration * 0.25f).SetEase(Ease.OutQuad));
                seq.Append(
                    _iconFlashOverlay.DOFade(0f, _iconRevealDuration * 0.5f).SetEase(Ease.InQuad));
            }
        }

        private void AppendPanelFadeInPhase(Sequence seq)
        {
            // The panel fade starts after the icon phase ends, including any flash fade-out.
            if (_canvasGroup != null)
                seq.Append(
                    _canvasGroup.DOFade(1f, _showDuration).SetEase(Ease.OutQuad));

            // OutBack with an overshoot of 1.2 lets the panel scale briefly pass 1 before
            // settling, starting from the 0.85 set earlier.
            if (_panelRect != null)
                seq.Join(
                    _panelRect.DOScale(Vector3.one, _showDuration)
                        .SetEase(Ease.OutBack, 1.2f));

            // The panel becomes clickable only once it has fully faded in, before the rows appear.
            seq.AppendCallback(() =>
            {
                if (_canvasGroup != null)
                {
                    _canvasGroup.interactable = true;
                    _canvasGroup.blocksRaycasts = true;
                }
            });
        }

        /// <summary>
        /// Each modifier row plays its appear animation with staggered timing.
        /// Buff rows and debuff rows play distinct SFX on their own pitch curves.
        /// </summary>
        private void AppendRowStaggerPhase(Sequence seq)
        {
            for (int i = 0; i < _activeRows.Count; i++)
            {
                // The loop variable is copied, so each callback keeps its own row index instead of
                // the final value of i.
                int index = i; // Capture for lambda closure

                seq.AppendCallback(() =>
                {
                    // Guards against the list shrinking or a row being destroyed between building
                    // the sequence and running this callback.
                    if (index >= _activeRows.Count) return;
                    EventModifierRowUI row = _activeRows[index];
                    if (row == null) return;

                    // Each row runs its own appear animation, separate from this sequence. Only
                    // the callback start times are staggered.
                    row.PlayAppearAnimation();

                    bool isBuff = row.IsBuffRow;
                    // Picks the buff or debuff cue, falling back to the other cue when one is
                    // unassigned.
                    AudioCueSO modifierClip = ResolveModifierClip(isBuff);
                    float pitch = isBuff
                        ? 0.85f + (index * 0.05f)
                        : 0.75f + (index * 0.04f);

                    PlaySound(modifierClip, pitch);
                });

                // The interval follows every row, including the last one, so the summary phase
                // waits one more stagger delay.
                seq.AppendInterval(_rowStaggerDelay);
            }
        }

        private void AppendSummaryRevealPhase(Sequence seq)
        {
            // No summary phase is added when either summary component is missing.
            if (_summaryCanvasGroup == null || _summaryText == null) return;
            // An empty summary, such as an event with no modifiers, mana or shield, is left at
            // zero alpha and adds no time.
            if (string.IsNullOrEmpty(_summaryText.text)) return;

            seq.AppendInterval(_summaryFadeDelay);
            seq.Append(
                _summaryCanvasGroup.DOFade(1f, _summaryFadeDuration).SetEase(Ease.OutQuad));
        }

        // ─────────────────────────────────────────────
        //  Idle Animations
        // ─────────────────────────────────────────────

        /// <summary>
        /// Icon breathing (subtle scale pulse) and glow pulse continue
        /// for the entire time the panel is visible.
        /// </summary>
        private void StartIdleAnimations()
        {
            // The yoyo loop runs half of _iconBreathDuration each way. With the defaults, the
            // scale goes to 1.06 over 0.75 seconds and back over 0.75, repeating until killed.
            if (_eventIcon != null && _eventIcon.gameObject.activeSelf)
                _iconBreathTween = _eventIcon.transform
                    .DOScale(Vector3.one * _iconBreathScale, _iconBreathDuration * 0.5f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetLink(gameObject);

            // The glow alpha is snapped to the minimum first, so the loop always swings between
            // the minimum and maximum rather than from whatever alpha was left before.
            if (_headerGlow != null)
            {
                Color c = _headerGlow.color;
                c.a = _glowPulseMinAlpha;
                _headerGlow.color = c;

                // Only the alpha channel is tweened, and the glow keeps the event color set in
                // PopulateBordersAndBackground. Each half cycle lasts 0.9 seconds with the
                // defaults.
                _glowPulseTween = DOTween.To(
                        () => _headerGlow.color.a,
                        a => { Color col = _headerGlow.color; col.a = a; _headerGlow.color = col; },
                        _glowPulseMaxAlpha,
                        _glowPulseDuration * 0.5f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetLink(gameObject);
            }
        }

        private void StopIdleAnimations()
        {
            // Killing without completion leaves values mid-tween, which is why the icon scale is
            // reset below.
            _iconBreathTween?.Kill(false);
            _iconBreathTween = null;
            _glowPulseTween?.Kill(false);
            _glowPulseTween = null;

            // The breathing loop can leave the icon at up to _iconBreathScale, so the scale is
            // restored to 1.
            if (_eventIcon != null)
                _eventIcon.transform.localScale = Vector3.one;
        }

        // ─────────────────────────────────────────────
        //  Content Population
        // ─────────────────────────────────────────────

        private void PopulateContent(WuXingEventSO eventData)
        {
            Color eventColor = eventData.EventColor;
            // Sentiment is computed once and stored, so CurrentSentiment reflects the event most
            // recently shown.
            _currentSentiment = CalculateSentiment(eventData);

            PopulateHeader(eventData, eventColor);
            PopulateSentimentBadge(_currentSentiment);
            PopulateDuration(eventData);
            PopulateBordersAndBackground(eventColor);
            PopulateDescription(eventData);
            PopulateModifierRows(eventData);
            PopulateSummary(eventData);
        }

        private void PopulateHeader(WuXingEventSO eventData, Color eventColor)
        {
            if (_eventNameText != null)
            {
                _eventNameText.text = eventData.EventName;
                _eventNameText.color = eventColor;
            }

            if (_eventIcon != null)
            {
                // Without a sprite, the icon object is deactivated. This skips the icon reveal
                // phase and drops the icon time from GetShowAnimationDuration.
                if (eventData.EventIcon != null)
                {
                    _eventIcon.sprite = eventData.EventIcon;
                    _eventIcon.gameObject.SetActive(true);
                }
                else
                {
                    _eventIcon.gameObject.SetActive(false);
                }
            }

            if (_kanjiText != null)
            {
                // Read after the icon's active state is set above, so the element glyph is shown
                // only when no icon is.
                bool hasIcon = _eventIcon != null && _eventIcon.gameObject.activeSelf;
                _kanjiText.text = eventData.ElementKanji;
                _kanjiText.color = eventColor;
                _kanjiText.gameObject.SetActive(!hasIcon);
            }
        }

        private void PopulateSentimentBadge(EventSentiment sentiment)
        {
            if (_sentimentIcon == null) return;

            // Positive uses the positive sprite upright. Negative and Mixed fall back to the
            // positive sprite when their own is unassigned, and any other sentiment hides the
            // badge.
            switch (sentiment)
            {
                case EventSentiment.Positive:
                    SetSentimentVisual(_positiveArrowSprite, _positiveColor, Quaternion.identity);
                    break;
                case EventSentiment.Negative:
                    // Without a negative sprite, the positive arrow is rotated 180 degrees so it
                    // points down. With its own sprite, it stays unrotated.
                    SetSentimentVisual(_negativeArrowSprite ?? _positiveArrowSprite,
                        _negativeColor,
                        _negativeArrowSprite != null ? Quaternion.identity : Quaternion.Euler(0f, 0f, 180f));
                    break;
                case EventSentiment.Mixed:
                    SetSentimentVisual(_mixedArrowSprite ?? _positiveArrowSprite, _mixedColor, Quaternion.identity);
                    break;
                default:
                    _sentimentIcon.gameObject.SetActive(false);
                    break;
            }
        }

        private void SetSentimentVisual(Sprite sprite, Color color, Quaternion rotation)
        {
            if (_sentimentIcon == null) return;

            // If no sprite is available even after fallback, the badge is hidden rather than shown
            // with a stale image.
            if (sprite != null)
            {
                _sentimentIcon.sprite = sprite;
                _sentimentIcon.color = color;
                _sentimentIcon.transform.localRotation = rotation;
                _sentimentIcon.gameObject.SetActive(true);
            }
            else
            {
                _sentimentIcon.gameObject.SetActive(false);
            }
        }

        private void PopulateDuration(WuXingEventSO eventData)
        {
            if (_durationText == null) return;

            // Zero or negative rounds use the _0 key, exactly one uses the _1 key, and larger
            // counts pass the number to the _x key. For example, 3 rounds passes 3.
            string durationStr = eventData.DurationRounds <= 0
                ? "ui_event_duration_0".Loc()
                : eventData.DurationRounds == 1
                    ? "ui_event_duration_1".Loc()
                    : "ui_event_duration_x".Loc(eventData.DurationRounds);

            // A leading space is prepended, and the text is always drawn in a fixed grey.
            _durationText.text = $" {durationStr}";
            _durationText.color = new Color(0.7f, 0.7f, 0.7f);
        }

        private void PopulateBordersAndBackground(Color eventColor)
        {
            // The header background uses the event color at 15% alpha.
            if (_headerBackground != null)
            {
                Color bgColor = eventColor;
                bgColor.a = 0.15f;
                _headerBackground.color = bgColor;
            }

            // The glow starts at the pulse minimum alpha, matching where StartIdleAnimations
            // begins its loop.
            if (_headerGlow != null)
            {
                Color glowColor = eventColor;
                glowColor.a = _glowPulseMinAlpha;
                _headerGlow.color = glowColor;
            }

            // The side borders use the event color at 60% alpha, while the top accent uses the
            // full event color, including its own alpha.
            Color borderColor = eventColor;
            borderColor.a = 0.6f;

            if (_leftBorder != null) _leftBorder.color = borderColor;
            if (_rightBorder != null) _rightBorder.color = borderColor;
            if (_topAccent != null) _topAccent.color = eventColor;
        }

        private void PopulateDescription(WuXingEventSO eventData)
        {
            if (_descriptionText != null)
                _descriptionText.text = eventData.Description;
        }

        /// <summary>
        /// Instantiates one EventModifierRowUI per modifier and queues it
        /// for staggered animation in AppendRowStaggerPhase.
        /// </summary>
        private void PopulateModifierRows(WuXingEventSO eventData)
        {
            // Rows from any previous event are destroyed first, so rows never accumulate across
            // events.
            ClearModifierRows();
            // Without a container or prefab, no rows are made, and the stagger phase and row time
            // become empty.
            if (_modifiersContainer == null || _modifierRowPrefab == null) return;

            // Element rows come before global rows, which sets both the layout order and the
            // reveal order.
            foreach (ElementModifier elementMod in eventData.ElementModifiers)
            {
                // Element entries with no modifier get no row. Every global modifier gets a row.
                if (!elementMod.HasAnyModifier) continue;
                EventModifierRowUI row = Instantiate(_modifierRowPrefab, _modifiersContainer);
                row.SetupElementModifier(elementMod);
                row.SetInitialState();
                _activeRows.Add(row);
            }

            foreach (GlobalModifier globalMod in eventData.GlobalModifiers)
            {
                EventModifierRowUI row = Instantiate(_modifierRowPrefab, _modifiersContainer);
                row.SetupGlobalModifier(globalMod);
                row.SetInitialState();
                _activeRows.Add(row);
            }
        }

        private void PopulateSummary(WuXingEventSO eventData)
        {
            // The text is built before the summary alpha is reset, because
            // AppendSummaryRevealPhase decides whether to fade it in from this text.
            if (_summaryText == null) return;
            _summaryText.text = BuildSummaryText(eventData);

            if (_summaryCanvasGroup != null)
                _summaryCanvasGroup.alpha = 0f;
        }

        private void ClearModifierRows()
        {
            // Unity's Destroy takes effect at the end of the frame. The list is cleared right
            // away, so later code never reaches rows that are still being destroyed.
            foreach (EventModifierRowUI row in _activeRows)
                if (row != null) Destroy(row.gameObject);
            _activeRows.Clear();
        }

        // ─────────────────────────────────────────────
        //  Sentiment
        // ─────────────────────────────────────────────

        private EventSentiment CalculateSentiment(WuXingEventSO eventData)
        {
            // The flags are independent. One modifier with +0.2 attack and -0.1 defense sets both,
            // and the result is Mixed.
            bool hasPositive = false, hasNegative = false;

            foreach (ElementModifier mod in eventData.ElementModifiers)
            {
                // Regeneration counts as positive even when all four stats are zero.
                if (mod.AttackModifier > 0f || mod.DefenseModifier > 0f
                    || mod.SpeedModifier > 0f || mod.CritModifier > 0f
                    || mod.GrantsRegeneration) hasPositive = true;
                if (mod.AttackModifier < 0f || mod.DefenseModifier < 0f
                    || mod.SpeedModifier < 0f || mod.CritModifier < 0f)
                    hasNegative = true;
            }

            // A global modifier whose value is exactly 0 sets neither flag.
            foreach (GlobalModifier mod in eventData.GlobalModifiers)
            {
                if (mod.Value > 0f) hasPositive = true;
                if (mod.Value < 0f) hasNegative = true;
            }

            // Extra mana or a shield makes the event at least Positive, or Mixed when a negative
            // is also present.
            if (eventData.GrantsExtraMana || eventData.GrantsShield) hasPositive = true;

            // Mixed is checked first. An event with no signed values and no grants is Neutral,
            // which hides the badge.
            if (hasPositive && hasNegative) return EventSentiment.Mixed;
            if (hasPositive) return EventSentiment.Positive;
            if (hasNegative) return EventSentiment.Negative;
            return EventSentiment.Neutral;
        }

        // ─────────────────────────────────────────────
        //  Summary Text Builder
        // ─────────────────────────────────────────────

        private string BuildSummaryText(WuXingEventSO eventData)
        {
            // Collect affected element names split by sentiment direction
            var buffElements = new List<string>();
            var debuffElements = new List<string>();

            // Each element goes into exactly one list by the sign of its summed modifiers, unlike
            // CalculateSentiment, which can mark an event both positive and negative.
            foreach (ElementModifier mod in eventData.ElementModifiers)
            {
                if (!mod.HasAnyModifier) continue;

                // Regeneration percent is scaled by 0.01 before adding. For example, attack 0.2,
                // speed -0.3 and 10% regeneration give 0.2 - 0.3 + 0.1 = 0, which counts as a
                // buff.
                float netSign = mod.AttackModifier + mod.DefenseModifier
                              + mod.SpeedModifier + mod.CritModifier
                              + (mod.GrantsRegeneration ? mod.RegenerationPercent * 0.01f : 0f);

                // The localization key is the enum name in lowercase, prefixed with element_.
                string elementName = $"element_{mod.Element.ToString().ToLowerInvariant()}".Loc();

                // A net of exactly zero is treated as a buff.
                if (netSign >= 0f) buffElements.Add(elementName);
                else debuffElements.Add(elementName);
            }

            var sb = new StringBuilder();
            // ToHtmlStringRGB returns six hex digits without a leading '#' and without alpha, so
            // '#' is added in each color tag.
            string posHex = ColorUtility.ToHtmlStringRGB(_positiveColor);
            string negHex = ColorUtility.ToHtmlStringRGB(_negativeColor);

            if (buffElements.Count > 0)
                sb.Append($"<color=#{posHex}>▲ {string.Join(", ", buffElements)}</color>");

            // Three spaces separate the buff and debuff groups, and the same separator is used
            // before each later entry when text already exists.
            if (buffElements.Count > 0 && debuffElements.Count > 0)
                sb.Append("   ");

            if (debuffElements.Count > 0)
                sb.Append($"<color=#{negHex}>▼ {string.Join(", ", debuffElements)}</color>");

            // Every global modifier is listed individually, with its arrow and color chosen by the
            // sign of its value. Zero shows as an up arrow.
            foreach (GlobalModifier mod in eventData.GlobalModifiers)
            {
                if (sb.Length > 0) sb.Append("   ");
                string hex = mod.Value >= 0f ? posHex : negHex;
                string arrow = mod.Value >= 0f ? "▲" : "▼";
                string typeName = $"global_mod_{mod.Type.ToString().ToLowerInvariant()}".Loc();
                sb.Append($"<color=#{hex}>{arrow} {typeName}</color>");
            }

            if (eventData.GrantsExtraMana)
            {
                if (sb.Length > 0) sb.Append("   ");
                // The ':0' format rounds the mana amount to a whole number. The shield amount
                // below is formatted the same way.
                sb.Append($"<color=#{posHex}>▲ +{eventData.ExtraManaAmount:0} {"ui_event_mana".Loc()}</color>");
            }

            if (eventData.GrantsShield)
            {
                if (sb.Length > 0) sb.Append("   ");
                sb.Append($"<color=#{posHex}>▲ {"ui_event_shield".Loc()} {eventData.ShieldAmount:0}</color>");
            }

            return sb.ToString();
        }

        // ─────────────────────────────────────────────
        //  Tween Management
        // ─────────────────────────────────────────────

        private void KillAllTweens()
        {
            // Killing without completion means the hide sequence's OnComplete never fires, so an
            // interrupted hide never deactivates the object.
            _currentSequence?.Kill(false);
            _currentSequence = null;
            // Idle loops are separate tweens, not part of the sequence, so they must be stopped
            // separately.
            StopIdleAnimations();
            // _isVisible is left unchanged, so callers that kill tweens decide visibility
            // themselves.
            _isAnimating = false;
        }

        // ─────────────────────────────────────────────
        //  Icon Flash Helpers
        // ─────────────────────────────────────────────

        private void ResetIconFlash()
        {
            // Only the flash alpha is cleared, so the overlay keeps its color for the next flash.
            if (_iconFlashOverlay == null) return;
            Color c = _iconFlashOverlay.color;
            c.a = 0f;
            _iconFlashOverlay.color = c;
        }

        // ─────────────────────────────────────────────
        //  SFX Helpers
        // ─────────────────────────────────────────────

        private AudioCueSO ResolveModifierClip(bool isBuff)
        {
            // Either cue can stand in for the other. When both are unassigned, the null result
            // makes PlaySound do nothing.
            if (isBuff) return _modifierBuffSFX ?? _modifierDebuffSFX;
            return _modifierDebuffSFX ?? _modifierBuffSFX;
        }

        private void PlaySound(AudioCueSO cue, float pitchMultiplier = 1f)
        {
            // Unassigned cues are skipped quietly, so missing audio never interrupts the reveal.
            if (cue == null) return;
            // The null-conditional skips playback when no AudioManager instance exists.
            AudioManager.Instance?.PlayUI(cue);
        }
    }
}
