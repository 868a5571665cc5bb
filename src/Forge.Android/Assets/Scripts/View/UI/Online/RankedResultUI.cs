/*
 * Plays the animated post-match ranked result screen and waits for a tap before handing control
 * back. PlaySequence turns the panel on and starts SequenceRoutine, which runs five timed phases:
 * the outcome header, a row of trophy slots, an RP count-up that re-tiers the display as it passes
 * tier boundaries, promotion or demotion effects, and a pulsing continue prompt. Update reads taps
 * and routes them to Skip while the sequence runs, or to OnContinueClicked once it has finished;
 * the two flags _isSkipping and _isSequenceFinished carry that state between the frame loop and
 * the coroutine. Every tween and wait runs on unscaled time, so the screen still animates when
 * Time.timeScale is zero.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System.Collections.Generic;
using Forge.Core.Data.Online;
using Forge.Core.Systems.Online;
using Forge.View.UI.Juice;
using Forge.View.UI.Juice.Integration;
using Forge.Core.Localization;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Full-screen modal overlay with a single live instance, reached through Instance by callers
    /// that then invoke PlaySequence.
    /// </summary>
    public class RankedResultUI : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; cleared in OnDestroy only if it still points at this
        /// object.
        /// </summary>
        public static RankedResultUI Instance { get; private set; }

        [Header("Full Screen Backdrop")]
        [SerializeField] private Image _fullScreenBackdrop;
        [SerializeField] private CanvasGroup _mainCanvasGroup;

        [Header("Animation Settings")]
        [SerializeField] private float _countDuration = 1.8f;

        [Header("Match Outcome Header")]
        [SerializeField] private TextMeshProUGUI _txtOutcomeTitle;
        [SerializeField] private TextMeshProUGUI _txtOutcomeSubtitle;

        [Header("Trophies")]
        [SerializeField] private TextMeshProUGUI _txtTrophies;
        [SerializeField] private Transform _trophyRow;
        [SerializeField] private GameObject _trophyPrefab;

        [Header("Rank Progression")]
        [SerializeField] private TextMeshProUGUI _txtTierName;
        [SerializeField] private Image _tierIcon;
        [SerializeField] private Image _tierAuraGlow;
        [SerializeField] private TextMeshProUGUI _txtRPDelta;
        [SerializeField] private TextMeshProUGUI _txtNewRP;
        [SerializeField] private UIJuiceSlider _sliderRP;
        [SerializeField] private TextMeshProUGUI _txtDivisionProgress;

        [Header("Tier Change & Banners")]
        [SerializeField] private GameObject _promotionEffect;
        [SerializeField] private GameObject _demotionEffect;
        [SerializeField] private GameObject _tierFloorShieldEffect;

        [Header("Placement & Standing")]
        [SerializeField] private TextMeshProUGUI _txtPlacementStatus;

        [Header("Continue Prompt")]
        [SerializeField] private TextMeshProUGUI _txtTapToContinue;

        /// <summary>
        /// Set by Skip and reset by PlaySequence; each later phase reads it to drop its wait and
        /// jump straight to the end state.
        /// </summary>
        private bool _isSkipping;
        /// <summary>
        /// True only between the end of phase 5 and the first continue tap, so taps before then
        /// skip and the one after dismisses.
        /// </summary>
        private bool _isSequenceFinished;
        /// <summary>
        /// Stored by PlaySequence and invoked once, after the panel has been hidden in
        /// OnContinueClicked.
        /// </summary>
        private System.Action _onContinueCallback;
        /// <summary>
        /// Holds the RP count-up so Skip can complete it and a new sequence can kill a leftover
        /// one.
        /// </summary>
        private Tween _rpTween;
        /// <summary>
        /// Infinite yoyo on the tier aura; it has no id, so Skip does not touch it and only
        /// OnContinueClicked or OnDestroy stop it.
        /// </summary>
        private Tween _breathingTween;
        /// <summary>
        /// Every spark spawned by the three Spawn methods, kept so ClearParticles can destroy any
        /// still alive before its own fade callback does.
        /// </summary>
        private readonly List<GameObject> _spawnedParticles = new List<GameObject>();

        private void Awake()
        {
            // A second copy destroys its whole GameObject and stops, so the first instance keeps
            // the static reference.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            AutoResolveReferences();
            EnsureBackdropExists();
            // The panel starts hidden; PlaySequence is what turns it on.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills any Inspector reference left empty by looking up children by fixed names, so the
        /// prefab works with partial wiring; references already assigned are never overwritten.
        /// </summary>
        private void AutoResolveReferences()
        {
            if (_mainCanvasGroup == null)
            {
                _mainCanvasGroup = GetComponent<CanvasGroup>();
                // A CanvasGroup is always guaranteed because the entrance and exit fades drive its
                // alpha.
                if (_mainCanvasGroup == null) _mainCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            if (_fullScreenBackdrop == null)
            {
                Transform bgNode = transform.Find("Background_Overlay");
                if (bgNode != null)
                {
                    _fullScreenBackdrop = bgNode.GetComponent<Image>();
                }
            }

            // All lookups below are relative to a child named Content_Panel; if it is absent,
            // those fields stay null and every use of them is null-guarded.
            Transform contentPanel = transform.Find("Content_Panel");
            if (contentPanel != null)
            {
                if (_txtTrophies == null) _txtTrophies = contentPanel.Find("Txt_Trophies")?.GetComponent<TextMeshProUGUI>();
                if (_txtTierName == null) _txtTierName = contentPanel.Find("Txt_TierName")?.GetComponent<TextMeshProUGUI>();
                if (_txtRPDelta == null) _txtRPDelta = contentPanel.Find("Txt_RPDelta")?.GetComponent<TextMeshProUGUI>();
                if (_sliderRP == null) _sliderRP = contentPanel.Find("Slider_RP")?.GetComponent<UIJuiceSlider>();
                if (_txtNewRP == null) _txtNewRP = contentPanel.Find("Txt_NewRP")?.GetComponent<TextMeshProUGUI>();
                if (_trophyRow == null) _trophyRow = contentPanel.Find("Trophy_Container")?.GetComponent<Transform>();
                // Tries two spellings of the icon name, then falls back to the first Image found
                // under Content_Panel by GetComponentInChildren.
                if (_tierIcon == null) _tierIcon = contentPanel.Find("Tier Icon")?.GetComponent<Image>() 
                                                ?? contentPanel.Find("Tier_Icon")?.GetComponent<Image>()
                                                ?? contentPanel.GetComponentInChildren<Image>();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            // Kills the count-up and aura tweens and destroys the sparks so none of them outlive
            // the panel.
            _rpTween?.Kill();
            _breathingTween?.Kill();
            ClearParticles();
        }

        private void Update()
        {
            // Returns early unless the GameObject itself is marked active.
            if (!gameObject.activeSelf) return;

            // Detect tap/click anywhere to skip or dismiss
            bool inputClicked = Input.GetMouseButtonDown(0) || 
                               (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began);

            if (inputClicked)
            {
                if (!_isSequenceFinished)
                {
                    Skip();
                }
                else
                {
                    OnContinueClicked();
                }
            }
        }

        /// <summary>
        /// Fast-forwards the running sequence; the flag makes repeated taps before the end do
        /// nothing more.
        /// </summary>
        public void Skip()
        {
            if (_isSkipping) return;
            _isSkipping = true;

            // Completing with callbacks runs the setter one last time at the target value, so the
            // RP text, slider and tier land on their final state and WaitForCompletion in the
            // coroutine returns.
            if (_rpTween != null && _rpTween.IsActive())
            {
                _rpTween.Complete(true);
            }

            // Kills, completing them, any tweens whose id or target is this component, which
            // includes the RP tween tagged with SetId(this); the tweens on child transforms have
            // other targets.
            DOTween.Kill(this, true);
        }

        public void PlaySequence(
            RankedMatchServerResult serverResult,
            int trophies,
            int trophiesToWin,
            RankedEndReason reason,
            System.Action onCompleted)
        {
            // Activation has to come before StartCoroutine, because Unity will not start a
            // coroutine on an inactive GameObject.
            gameObject.SetActive(true);
            _onContinueCallback = onCompleted;
            _isSkipping = false;
            _isSequenceFinished = false;

            // Both flags are reset before the coroutine starts, so a skip or finish from an
            // earlier run cannot leak into this one.
            StartCoroutine(SequenceRoutine(serverResult, trophies, trophiesToWin, reason));
        }

        /// <summary>
        /// Puts the panel into its pre-animation state: blank texts, the previous RP value, an
        /// empty trophy row, and the slider, progress text, name and icon for the given tier.
        /// </summary>
        private void SetupInitialVisuals(int rp, RankTier tier)
        {
            if (_txtRPDelta != null) _txtRPDelta.text = "";
            if (_txtTrophies != null) _txtTrophies.text = "";
            if (_txtOutcomeTitle != null) _txtOutcomeTitle.text = "";
            if (_txtOutcomeSubtitle != null) _txtOutcomeSubtitle.text = "";

            if (_txtNewRP != null) _txtNewRP.text = $"{rp:N0} RP";

            if (_trophyRow != null)
            {
                foreach (Transform child in _trophyRow)
                {
                    // Destroy is deferred to the end of the frame, so the old trophies are still
                    // children when this returns.
                    Destroy(child.gameObject);
                }
            }

            // With no progression system, the slider, progress text, tier name and icon keep
            // whatever they showed before.
            var rankSystem = RankedProgressionSystem.Instance?.RankSystem;
            if (rankSystem != null)
            {
                var tierDef = rankSystem.GetTierDef(tier);

                // The apex tier has no next division, so the bar is shown full and the text shows
                // the leaderboard place, or a plain label when the rank is zero or unknown.
                if (rankSystem.IsApexTier(tier))
                {
                    if (_sliderRP != null) _sliderRP.SetValueWithoutNotify(1f);
                    if (_txtDivisionProgress != null)
                    {
                        int lbRank = RankedProgressionSystem.Instance?.LeaderboardRank ?? 0;
                        _txtDivisionProgress.text = lbRank > 0 ? $"#{lbRank} Global" : "Apex";
                    }
                }
                else
                {
                    // For other tiers, the rank config reports the RP within the current division
                    // and the division size, and the slider takes pct; for example, values of 40
                    // and 100 read "40 / 100 RP".
                    rankSystem.GetDivisionProgress(rp, tier, out int rpRemaining, out int rpPerDivision, out float pct);
                    if (_sliderRP != null) _sliderRP.SetValueWithoutNotify(pct);
                    if (_txtDivisionProgress != null) _txtDivisionProgress.text = $"{rpRemaining} / {rpPerDivision} RP";
                }

                if (tierDef != null)
                {
                    if (_txtTierName != null)
                    {
                        // The localized tier name falls back to the enum name when no localization
                        // is found.
                        _txtTierName.text = tierDef.DisplayNameLocKey.LocOrDefault(tier.ToString());
                        _txtTierName.color = rankSystem.GetTierColor(tier);
                    }

                    if (_tierIcon != null && tierDef.TierIcon != null)
                    {
                        _tierIcon.sprite = tierDef.TierIcon;
                        _tierIcon.color = Color.white;
                        _tierIcon.gameObject.SetActive(true);
                    }
                }
            }
        }

        private System.Collections.IEnumerator SequenceRoutine(
            RankedMatchServerResult serverResult, 
            int trophies, 
            int trophiesToWin, 
            RankedEndReason reason)
        {
            // Removes sparks left by a previous run before anything new is spawned.
            ClearParticles();

            // Ensure all critical panels and background overlays are correctly created or bound
            EnsureBackdropExists();

            // The CanvasGroup is checked again here because the coroutine fades it, even if Awake
            // ran before the component was removed.
            if (_mainCanvasGroup == null)
            {
                _mainCanvasGroup = GetComponent<CanvasGroup>();
            }
            
            if (_mainCanvasGroup == null)
            {
                _mainCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            
            // Starts fully transparent so the first frame already shows the reset visuals fading
            // in rather than the previous result.
            _mainCanvasGroup.alpha = 0f;

            // Resolve rank system configuration
            var rankSystem = RankedProgressionSystem.Instance?.RankSystem;
            // The starting tier is derived from PreviousRP with the local rank config when one is
            // available, so it matches what UpdateRPVisuals will compute; otherwise the server's
            // PreviousTier is used.
            var lastDisplayTier = rankSystem != null
                ? rankSystem.CalculateTier(serverResult.PreviousRP)
                : serverResult.PreviousTier;

            // Display initial state
            SetupInitialVisuals(serverResult.PreviousRP, lastDisplayTier);

            // Smooth modal entrance fade-in
            _mainCanvasGroup.DOFade(1f, 0.35f).SetUpdate(true);

            // Guarantee hidden state for overlays and banners
            if (_txtTapToContinue != null) _txtTapToContinue.gameObject.SetActive(false);
            // Effects from a previous run are hidden; only phase 4 re-enables one of them.
            if (_promotionEffect != null) _promotionEffect.SetActive(false);
            if (_demotionEffect != null) _demotionEffect.SetActive(false);
            if (_tierFloorShieldEffect != null) _tierFloorShieldEffect.SetActive(false);

            // =========================================================================================
            // PHASE 1: OUTCOME HEADER - DYNAMIC BOUNCY PREMIUM VISUALS
            // =========================================================================================
            bool isWin = reason == RankedEndReason.TrophiesReached || trophies >= trophiesToWin;
            if (_txtOutcomeTitle != null)
            {
                _txtOutcomeTitle.gameObject.SetActive(true);
                _txtOutcomeTitle.text = isWin ? "ui_match_victory_title".LocOrDefault("VITÓRIA!") : "ui_match_defeat_title".LocOrDefault("DERROTA");
                _txtOutcomeTitle.color = isWin ? new Color(1f, 0.88f, 0.2f) : new Color(0.95f, 0.25f, 0.25f);

                // Starts at half size and overshoots to full size with OutBack, then a short punch
                // starting 0.1s later adds a wobble on top of the scale-in.
                _txtOutcomeTitle.transform.localScale = Vector3.one * 0.5f;
                _txtOutcomeTitle.transform.DOScale(Vector3.one, 0.45f)
                                          .SetEase(Ease.OutBack)
                                          .SetUpdate(true);

                _txtOutcomeTitle.transform.DOPunchScale(Vector3.one * 0.2f, 0.4f, 4, 0.5f)
                                          .SetDelay(0.1f)
                                          .SetUpdate(true);
            }

            if (_txtOutcomeSubtitle != null)
            {
                _txtOutcomeSubtitle.gameObject.SetActive(true);
                _txtOutcomeSubtitle.text = "ui_ranked_season".LocOrDefault("Temporada 1") + " • " + "ui_lobby_tab_ranked".LocOrDefault("Ranqueada");
            }

            if (isWin)
            {
                UIJuiceSoundBridge.Instance?.PlaySuccess();
            }
            else
            {
                UIJuiceSoundBridge.Instance?.PlayPanelOpen();
            }

            // Each pause below is skipped once Skip has run; a pause already in progress still
            // runs to its end.
            if (!_isSkipping) yield return new WaitForSecondsRealtime(0.35f);

            // =========================================================================================
            // PHASE 2: TROPHIES FILLING (SEQUENTIAL ANIMATION)
            // =========================================================================================
            if (_txtTrophies != null)
            {
                _txtTrophies.text = $"{trophies} / {trophiesToWin} 🏆";
                // Completes any earlier scale tween on this text before resetting its scale, so
                // two tweens never fight over it.
                _txtTrophies.transform.DOKill(true);
                _txtTrophies.transform.localScale = Vector3.one * 0.8f;
                _txtTrophies.transform.DOScale(Vector3.one, 0.3f)
                                      .SetEase(Ease.OutBack)
                                      .SetUpdate(true);
            }

            if (_trophyRow != null && _trophyPrefab != null)
            {
                // The row is rebuilt from the prefab each run; these old children are only removed
                // at the end of the frame, after the new ones are added.
                foreach (Transform child in _trophyRow)
                {
                    Destroy(child.gameObject);
                }

                // One slot per trophy needed to win; trophiesToWin of zero or less leaves the row
                // empty, and trophies above the goal simply mark every slot as earned.
                for (int i = 0; i < trophiesToWin; i++)
                {
                    GameObject trophyObj = Instantiate(_trophyPrefab, _trophyRow);
                    CanvasGroup tCg = trophyObj.GetComponent<CanvasGroup>();
                    if (tCg == null) tCg = trophyObj.AddComponent<CanvasGroup>();

                    Image trophyImg = trophyObj.GetComponent<Image>();
                    if (trophyImg == null) trophyImg = trophyObj.GetComponentInChildren<Image>();

                    // The first trophies slots are earned and shown white at full size; the rest
                    // are tinted dark and settle at 40% alpha and 85% scale.
                    if (i < trophies)
                    {
                        if (trophyImg != null) trophyImg.color = Color.white;
                        tCg.alpha = 0f;
                        trophyObj.transform.localScale = Vector3.zero;

                        if (!_isSkipping)
                        {
                            // Each earned slot pops in 0.07s after the previous one; for example,
                            // slot index 2 starts at 0.14s.
                            tCg.DOFade(1f, 0.2f).SetDelay(i * 0.07f).SetUpdate(true);
                            trophyObj.transform.DOScale(Vector3.one, 0.35f)
                                               .SetEase(Ease.OutBack)
                                               .SetDelay(i * 0.07f)
                                               .SetUpdate(true);

                            // The sparkle starts at once, from the slot's position at the moment
                            // it was created, without the stagger delay.
                            SpawnTrophySparkle(trophyObj.transform.position);
                        }
                        else
                        {
                            tCg.alpha = 1f;
                            trophyObj.transform.localScale = Vector3.one;
                        }
                    }
                    else
                    {
                        if (trophyImg != null) trophyImg.color = new Color(0.12f, 0.12f, 0.12f, 0.6f);
                        tCg.alpha = 0f;
                        trophyObj.transform.localScale = Vector3.zero;

                        if (!_isSkipping)
                        {
                            // Empty slots use a shorter 0.05s stagger and a slower 0.3s fade.
                            tCg.DOFade(0.4f, 0.3f).SetDelay(i * 0.05f).SetUpdate(true);
                            trophyObj.transform.DOScale(Vector3.one * 0.85f, 0.4f)
                                               .SetEase(Ease.OutBack)
                                               .SetDelay(i * 0.05f)
                                               .SetUpdate(true);
                        }
                        else
                        {
                            tCg.alpha = 0.4f;
                            trophyObj.transform.localScale = Vector3.one * 0.85f;
                        }
                    }
                }
            }

            // Once skipped, every slot was placed directly in its final state, so no wait is
            // needed.
            if (!_isSkipping) yield return new WaitForSecondsRealtime(0.4f);

            // =========================================================================================
            // PHASE 3: RP COUNT-UP WITH TIER CHANGE FEEDBACK
            // =========================================================================================
            int displayRP = serverResult.PreviousRP;
            int targetRP = serverResult.NewRP;
            int delta = serverResult.RPDelta;

            // The rank config is read again and the tier rebuilt from displayRP, which still
            // equals PreviousRP here, so the count-up starts from a matching tier.
            rankSystem = RankedProgressionSystem.Instance?.RankSystem;
            lastDisplayTier = rankSystem != null
                ? rankSystem.CalculateTier(displayRP)
                : serverResult.PreviousTier;

            if (_txtRPDelta != null)
            {
                // Only non-negative deltas get an explicit plus; negative values already carry
                // their minus, and zero shows as a green "+0 RP".
                string sign = delta >= 0 ? "+" : "";
                _txtRPDelta.text = $"{sign}{delta} RP";
                _txtRPDelta.color = delta >= 0 ? new Color(0.25f, 1f, 0.45f) : new Color(1f, 0.3f, 0.3f);

                _txtRPDelta.transform.DOKill(true);
                _txtRPDelta.transform.localScale = Vector3.one * 0.6f;
                _txtRPDelta.transform.DOScale(Vector3.one, 0.3f)
                                      .SetEase(Ease.OutBack)
                                      .SetUpdate(true);

                _txtRPDelta.transform.DOPunchScale(Vector3.one * 0.3f, 0.4f, 4, 0.5f)
                                       .SetDelay(0.05f)
                                       .SetUpdate(true);

                UIJuiceSoundBridge.Instance?.PlayButtonClick();
            }

            if (_txtPlacementStatus != null)
            {
                var rankSys = RankedProgressionSystem.Instance;
                if (rankSys != null && rankSys.IsInPlacement)
                {
                    _txtPlacementStatus.gameObject.SetActive(true);
                    // The formatted default is only used when the key has no translation, and it
                    // shows the played and required counts as read from the progression system.
                    _txtPlacementStatus.text = "ui_ranked_placement_match_done".LocOrDefault($"Classificatória {rankSys.PlacementMatchesPlayed}/{rankSys.PlacementMatchesRequired} Concluída!");
                }
                else
                {
                    _txtPlacementStatus.gameObject.SetActive(false);
                }
            }

            // Update initial visual state
            UpdateRPVisuals(displayRP, rankSystem, ref lastDisplayTier);

            // Start dynamic aura breathing animation
            StartAuraBreathingAnimation();

            // A local displayRP is the tween's getter source, and the setter writes it back on
            // every step, moving from PreviousRP to NewRP.
            if (!_isSkipping)
            {
                _rpTween?.Kill();
                // The setter refreshes all RP visuals on each step; passing lastDisplayTier by ref
                // lets UpdateRPVisuals record each tier it enters, so each boundary crossing
                // triggers its feedback only once. OutCubic counts fast at first and slows near
                // the target.
                _rpTween = DOTween.To(() => displayRP, x => {
                    displayRP = x;
                    UpdateRPVisuals(x, rankSystem, ref lastDisplayTier);
                    
                }, targetRP, _countDuration)
                                  .SetEase(Ease.OutCubic)
                                  .SetUpdate(true)
                                  .SetId(this);

                // Waits until the tween finishes, or until Skip completes it early.
                yield return _rpTween.WaitForCompletion();
            }
            else
            {
                // On a skip the visuals jump straight to NewRP, so a tier change between the
                // previous and final RP still plays its punch once.
                UpdateRPVisuals(targetRP, rankSystem, ref lastDisplayTier);
            }

            if (!_isSkipping) yield return new WaitForSecondsRealtime(0.25f);

            // =========================================================================================
            // PHASE 4: PROMOTION / DEMOTION VFX & BANNER OVERLAYS
            // =========================================================================================
            if (serverResult.Promoted)
            {
                if (_promotionEffect != null)
                {
                    _promotionEffect.SetActive(true);
                    _promotionEffect.transform.DOKill(true);
                    _promotionEffect.transform.localScale = Vector3.one * 0.7f;
                    _promotionEffect.transform.DOScale(Vector3.one, 0.45f)
                                              .SetEase(Ease.OutBack)
                                              .SetUpdate(true);
                }

                SpawnPromotionBurst();
                UIJuiceSoundBridge.Instance?.PlaySuccess();

                if (_tierIcon != null)
                {
                    _tierIcon.transform.DOPunchScale(Vector3.one * 0.4f, 0.6f, 6, 0.6f).SetUpdate(true);
                }
            }
            else if (serverResult.Demoted)
            {
                if (_demotionEffect != null)
                {
                    _demotionEffect.SetActive(true);
                }
            }

            // =========================================================================================
            // PHASE 5: TAP TO CONTINUE FADE-IN
            // =========================================================================================
            _isSequenceFinished = true;
            if (_txtTapToContinue != null)
            {
                _txtTapToContinue.gameObject.SetActive(true);
                _txtTapToContinue.text = "ui_press_any_key".LocOrDefault("Toque na tela para continuar");
                
                // A CanvasGroup is added on demand so alpha can be faded regardless of the text
                // component.
                CanvasGroup tapCg = _txtTapToContinue.GetComponent<CanvasGroup>();
                if (tapCg == null) tapCg = _txtTapToContinue.gameObject.AddComponent<CanvasGroup>();
                tapCg.alpha = 0f;
                
                // Fades in once, then pulses between full and 40% alpha with no end; the null
                // check guards against the CanvasGroup being gone by the time the callback runs.
                tapCg.DOFade(1f, 0.4f).SetUpdate(true).OnComplete(() => {
                    if (tapCg != null)
                    {
                        tapCg.DOFade(0.4f, 0.8f).SetLoops(-1, LoopType.Yoyo).SetUpdate(true);
                    }
                });
            }
        }

        /// <summary>
        /// Dismisses the screen; clearing the flag first means taps during the fade-out cannot run
        /// this again or invoke the callback twice.
        /// </summary>
        private void OnContinueClicked()
        {
            if (!_isSequenceFinished) return;
            _isSequenceFinished = false;

            _breathingTween?.Kill();
            ClearParticles();

            // Smooth fade-out animation for entire modal
            if (_mainCanvasGroup != null)
            {
                // The panel is deactivated only after the 0.25s fade, and the callback runs after
                // that.
                _mainCanvasGroup.DOFade(0f, 0.25f)
                               .SetUpdate(true)
                               .OnComplete(() => {
                                   gameObject.SetActive(false);
                                   _onContinueCallback?.Invoke();
                               });
            }
            else
            {
                gameObject.SetActive(false);
                _onContinueCallback?.Invoke();
            }

            // The click sound plays at once rather than waiting for the fade.
            UIJuiceSoundBridge.Instance?.PlayButtonClick();
        }

        /// <summary>
        /// Makes sure there is a full-screen, input-blocking backdrop behind the content; it runs
        /// in Awake and again at the start of each sequence.
        /// </summary>
        private void EnsureBackdropExists()
        {
            // Configure absolute anchor filling for the control root
            RectTransform rootRT = GetComponent<RectTransform>();
            if (rootRT != null)
            {
                // Stretches the root across its parent with zero size and offset so the modal
                // covers the whole screen.
                rootRT.anchorMin = Vector2.zero;
                rootRT.anchorMax = Vector2.one;
                rootRT.sizeDelta = Vector2.zero;
                rootRT.anchoredPosition = Vector2.zero;
            }

            // Auto-resolve backdrop references from child transforms if not assigned in Inspector
            if (_fullScreenBackdrop == null)
            {
                Transform bgNode = transform.Find("Background_Overlay");
                if (bgNode != null)
                {
                    _fullScreenBackdrop = bgNode.GetComponent<Image>();
                }
            }

            // Procedurally create Backdrop Image if completely missing from scene setup
            if (_fullScreenBackdrop == null)
            {
                // On later calls the field already holds this object, so the else branch runs and
                // no second backdrop is created.
                GameObject bgGo = new GameObject("ProceduralRankedBackdrop");
                bgGo.transform.SetParent(transform, false);
                // The first sibling draws before its siblings, so the backdrop sits behind the
                // content.
                bgGo.transform.SetAsFirstSibling();

                RectTransform bgRT = bgGo.AddComponent<RectTransform>();
                bgRT.anchorMin = Vector2.zero;
                bgRT.anchorMax = Vector2.one;
                bgRT.sizeDelta = Vector2.zero;
                bgRT.anchoredPosition = Vector2.zero;

                _fullScreenBackdrop = bgGo.AddComponent<Image>();
                _fullScreenBackdrop.color = new Color(0.04f, 0.05f, 0.09f, 0.96f); // #0A0D17
                // As a raycast target it takes taps meant for UI underneath, so nothing behind the
                // modal reacts while it is open.
                _fullScreenBackdrop.raycastTarget = true;
            }
            else
            {
                // Ensure existing Scene Background Image fully fills the dialog
                RectTransform bgRT = _fullScreenBackdrop.rectTransform;
                if (bgRT != null)
                {
                    bgRT.anchorMin = Vector2.zero;
                    bgRT.anchorMax = Vector2.one;
                    bgRT.sizeDelta = Vector2.zero;
                    bgRT.anchoredPosition = Vector2.zero;
                }
                
                // Restore premium deep navy backdrop color default
                _fullScreenBackdrop.color = new Color(0.04f, 0.05f, 0.09f, 0.96f);
                _fullScreenBackdrop.raycastTarget = true;
                _fullScreenBackdrop.transform.SetAsFirstSibling();
            }
        }

        /// <summary>
        /// Draws every RP-dependent element for one RP value and, through the ref argument, tracks
        /// the last tier shown so that crossing into a new tier triggers feedback once. Without a
        /// rank config, only the RP text is updated.
        /// </summary>
        private void UpdateRPVisuals(int currentRP, RankSystemConfigSO rankSystem, ref RankTier lastDisplayTier)
        {
            if (_txtNewRP != null)
            {
                // N0 formats with the current culture's group separators and no decimals, for
                // example 12345 becomes "12,345" under an English culture.
                _txtNewRP.text = $"{currentRP:N0} RP";
            }

            if (rankSystem != null)
            {
                var tier = rankSystem.CalculateTier(currentRP);
                var tierDef = rankSystem.GetTierDef(tier);
                bool isApexTier = rankSystem.IsApexTier(tier);
                Color tierColor = rankSystem.GetTierColor(tier);

                // Calculate progression inside tier or leaderboard positions for Apex
                if (isApexTier)
                {
                    if (_sliderRP != null) _sliderRP.SetValueWithoutNotify(1f);
                    if (_txtDivisionProgress != null)
                    {
                        int lbRank = RankedProgressionSystem.Instance?.LeaderboardRank ?? 0;
                        _txtDivisionProgress.text = lbRank > 0 ? $"#{lbRank} Global" : "Apex";
                    }
                }
                else
                {
                    rankSystem.GetDivisionProgress(currentRP, tier, out int rpRemaining, out int rpPerDivision, out float pct);
                    if (_sliderRP != null) _sliderRP.SetValueWithoutNotify(pct);
                    if (_txtDivisionProgress != null)
                    {
                        _txtDivisionProgress.text = $"{rpRemaining} / {rpPerDivision} RP";
                    }
                }

                // Update tier icon, name, color
                if (tierDef != null)
                {
                    if (_txtTierName != null)
                    {
                        _txtTierName.text = tierDef.DisplayNameLocKey.LocOrDefault(tier.ToString());
                        _txtTierName.color = tierColor;
                    }

                    if (_tierIcon != null && tierDef.TierIcon != null)
                    {
                        _tierIcon.sprite = tierDef.TierIcon;
                        _tierIcon.color = Color.white;
                        _tierIcon.gameObject.SetActive(true);
                    }

                    if (_tierAuraGlow != null)
                    {
                        // The aura takes the tier color at a fixed 45% alpha.
                        _tierAuraGlow.color = new Color(tierColor.r, tierColor.g, tierColor.b, 0.45f);
                        _tierAuraGlow.gameObject.SetActive(true);
                    }
                }

                // Detect visual tier shift (crossed a tier boundary during count animation)
                if (tier != lastDisplayTier)
                {
                    // A higher enum value is treated as a higher tier, so only an upward change
                    // spawns particles and plays the notification sound; both directions get the
                    // punch.
                    bool promoted = (int)tier > (int)lastDisplayTier;
                    
                    if (_tierIcon != null)
                    {
                        // Any earlier punch is completed and the scale reset before the new one,
                        // so repeated crossings during a fast count do not stack scale changes.
                        _tierIcon.transform.DOKill(true);
                        _tierIcon.transform.localScale = Vector3.one;
                        _tierIcon.transform.DOPunchScale(Vector3.one * 0.5f, 0.5f, 6, 0.5f).SetUpdate(true);
                    }

                    if (_txtTierName != null)
                    {
                        _txtTierName.transform.DOKill(true);
                        _txtTierName.transform.localScale = Vector3.one;
                        _txtTierName.transform.DOPunchScale(Vector3.one * 0.35f, 0.45f, 4, 0.5f).SetUpdate(true);
                    }

                    if (promoted)
                    {
                        SpawnTierParticles(tierColor);
                        UIJuiceSoundBridge.Instance?.PlayNotification();
                    }
                    // Recording the tier here keeps later steps within the same tier from
                    // retriggering the feedback.
                    lastDisplayTier = tier;
                }
            }
        }

        private void StartAuraBreathingAnimation()
        {
            if (_tierAuraGlow != null)
            {
                // Kills the previous loop before starting another, so replays do not pile up
                // infinite tweens on the same transform.
                _breathingTween?.Kill();
                _tierAuraGlow.transform.localScale = Vector3.one * 0.9f;
                // Grows from 0.9 to 1.15 scale over 1.2s and back, forever, until killed in
                // OnContinueClicked or OnDestroy.
                _breathingTween = _tierAuraGlow.transform.DOScale(Vector3.one * 1.15f, 1.2f)
                                                         .SetEase(Ease.InOutSine)
                                                         .SetLoops(-1, LoopType.Yoyo)
                                                         .SetUpdate(true);
            }
        }

        /// <summary>
        /// Bursts four small gold squares outward from a trophy; each one fades over 0.4s and
        /// destroys itself when its fade ends.
        /// </summary>
        private void SpawnTrophySparkle(Vector3 worldPos)
        {
            if (transform == null) return;
            for (int i = 0; i < 4; i++)
            {
                GameObject spark = new GameObject("TrophySpark");
                spark.transform.SetParent(transform, false);
                // The world position is set after parenting, so the random offset is measured from
                // the trophy's spot in the panel's anchored space.
                spark.transform.position = worldPos;
                
                Image img = spark.AddComponent<Image>();
                img.color = new Color(1f, 0.9f, 0.3f, 1f);
                img.raycastTarget = false;
                
                RectTransform rt = spark.GetComponent<RectTransform>();
                rt.sizeDelta = new Vector2(8, 8);

                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float radius = Random.Range(30f, 70f);
                // Picks a random direction and a distance of 30 to 70 units from the start point.
                Vector2 endPos = rt.anchoredPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

                rt.DOAnchorPos(endPos, 0.4f).SetEase(Ease.OutQuad).SetUpdate(true);
                rt.DOScale(Vector3.zero, 0.4f).SetEase(Ease.InQuad).SetUpdate(true);
                img.DOFade(0f, 0.4f).SetUpdate(true).OnComplete(() => Destroy(spark));

                _spawnedParticles.Add(spark);
            }
        }

        /// <summary>
        /// Sends 18 tier-colored sparks from the tier icon, spread 100 to 260 units out over 0.6s;
        /// it does nothing if there is no icon.
        /// </summary>
        private void SpawnTierParticles(Color tierColor)
        {
            if (_tierIcon == null) return;
            Vector3 pos = _tierIcon.transform.position;
            
            for (int i = 0; i < 18; i++)
            {
                GameObject spark = new GameObject("TierSpark");
                spark.transform.SetParent(transform, false);
                spark.transform.position = pos;

                Image img = spark.AddComponent<Image>();
                img.color = tierColor;
                img.raycastTarget = false;

                RectTransform rt = spark.GetComponent<RectTransform>();
                rt.sizeDelta = new Vector2(10, 10);

                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float radius = Random.Range(100f, 260f);
                Vector2 endPos = rt.anchoredPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

                rt.DOAnchorPos(endPos, 0.6f).SetEase(Ease.OutCubic).SetUpdate(true);
                rt.DOScale(Vector3.zero, 0.6f).SetEase(Ease.InQuad).SetUpdate(true);
                img.DOFade(0f, 0.6f).SetUpdate(true).OnComplete(() => Destroy(spark));

                _spawnedParticles.Add(spark);
            }
        }

        /// <summary>
        /// Fires 40 larger sparks from the panel's center, each colored at random from the four
        /// entries below.
        /// </summary>
        private void SpawnPromotionBurst()
        {
            Color[] burstColors = new[]
            {
                new Color(1f, 0.85f, 0.2f), // Gold
                new Color(1f, 0.5f, 0f),    // Orange
                Color.white,                // White
                new Color(0.4f, 0.9f, 1f)   // Cyan sparkle
            };

            for (int i = 0; i < 40; i++)
            {
                GameObject spark = new GameObject("PromotionSpark");
                spark.transform.SetParent(transform, false);
                
                // The RectTransform is added explicitly before the Image so the position and size
                // can be set on it.
                RectTransform rt = spark.AddComponent<RectTransform>();
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(14f, 14f);

                Image img = spark.AddComponent<Image>();
                // The integer overload of Random.Range excludes its upper bound, so the index is
                // always 0 to 3.
                img.color = burstColors[Random.Range(0, burstColors.Length)];
                img.raycastTarget = false;

                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = Random.Range(200f, 600f);
                Vector2 endPos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;

                // One random duration between 0.6s and 1.1s drives move, spin, shrink and fade
                // together, so each spark vanishes as it arrives.
                float dur = Random.Range(0.6f, 1.1f);
                rt.DOAnchorPos(endPos, dur).SetEase(Ease.OutQuad).SetUpdate(true);
                // The angle is up to ±540 degrees, and FastBeyond360 spins the full amount instead
                // of taking the shortest path.
                rt.DORotate(new Vector3(0, 0, Random.Range(-180f, 180f) * 3f), dur, RotateMode.FastBeyond360).SetUpdate(true);
                rt.DOScale(Vector3.zero, dur).SetEase(Ease.InQuad).SetUpdate(true);
                img.DOFade(0f, dur).SetUpdate(true).OnComplete(() => Destroy(spark));

                _spawnedParticles.Add(spark);
            }
        }

        /// <summary>
        /// Destroys sparks still alive and empties the list; entries already destroyed by their own
        /// fade compare equal to null and are passed over.
        /// </summary>
        private void ClearParticles()
        {
            for (int i = 0; i < _spawnedParticles.Count; i++)
            {
                if (_spawnedParticles[i] != null)
                {
                    Destroy(_spawnedParticles[i]);
                }
            }
            _spawnedParticles.Clear();
        }
    }
}
