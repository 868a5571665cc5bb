/*
 * Shows the player's gold in a HUD label that counts toward each new total reported by
 * CurrencyManager. Each change event also punches the label's scale, and a non-zero change flashes
 * its colour. The component subscribes to OnGoldChanged once the singleton exists. While disabled
 * it remembers the gold total and transaction count. If it is re-enabled with a different total,
 * RevealSequence counts up from the remembered value and shows a panel of gains grouped by source.
 * Hovering shows the same panel plus a next-round income projection, and leaving fades it out.
 * Each animation kind keeps its coroutine in a field, so a new run can stop the previous one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Forge.Core.Localization;

namespace Forge.View.UI.Core
{
    public class GoldDisplay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Juice")]
        [SerializeField] private float _punchScale = 1.2f;
        [SerializeField] private float _punchDuration = 0.2f;
        /// <summary>
        /// Gold units per second for CountToTarget. At 80 and 60 fps the step is about 1.33, which
        /// is rounded up to 2 per frame.
        /// </summary>
        [SerializeField] private float _countSpeed = 80f;
        [SerializeField] private Color _gainColor = new Color(0.30f, 1.00f, 0.40f);
        [SerializeField] private Color _loseColor = new Color(1.00f, 0.30f, 0.30f);

        [Header("References")]
        [SerializeField] private TextMeshProUGUI _goldText;
        [SerializeField] private Image _goldIcon;
        [SerializeField] private RectTransform _container;

        [Header("Reveal")]
        [SerializeField] private float _breakdownHoldDuration = 2.5f;
        [SerializeField] private float _breakdownFadeDuration = 0.4f;

        [Header("Breakdown Panel")]
        [SerializeField] private GameObject _breakdownPanel;
        [SerializeField] private TextMeshProUGUI _breakdownText;
        [SerializeField] private CanvasGroup _breakdownCanvasGroup;

        /// <summary>
        /// The number currently in the label. CountToTarget moves it toward _targetGold.
        /// </summary>
        private int _displayedGold;
        private int _targetGold;
        /// <summary>
        /// Snapshots taken in OnDisable. The reveal counts up from the gold value, and
        /// BuildBreakdownText reads transactions starting at the index.
        /// </summary>
        private int _goldWhenHidden;
        private int _transactionIndexWhenHidden;

        /// <summary>
        /// True from OnDisable until the next OnEnable. Both pointer handlers ignore events while
        /// it is set.
        /// </summary>
        private bool _isHidden;
        private bool _isHovering;

        /// <summary>
        /// One handle per animation kind, so StopCoroutineIfRunning can cancel the previous run
        /// before starting a new one.
        /// </summary>
        private Coroutine _fadeCoroutine;
        private Coroutine _countCoroutine;
        private Coroutine _punchCoroutine;
        private Coroutine _revealCoroutine;
        private Vector3 _originalScale;
        private Color _originalColor;

        private void Awake()
        {
            // Captured before any punch or flash runs, because those coroutines end by restoring
            // exactly these values.
            _originalScale = _container != null ? _container.localScale : Vector3.one;
            _originalColor = _goldText != null ? _goldText.color : Color.white;
            // The panel starts inactive at alpha 0, so the first ShowBreakdownPanel fades in from
            // zero.
            HideBreakdownImmediate();
        }

        /// <summary>
        /// Runs as a coroutine that polls once per frame until the singleton exists. OnEnable
        /// returns early without it, so this is the path that subscribes in that case.
        /// </summary>
        private IEnumerator Start()
        {
            while (CurrencyManager.Instance == null)
            {
                yield return null;
            }

            Subscribe();
            SyncImmediate();
        }

        private void OnEnable()
        {
            if (CurrencyManager.Instance == null)
            {
                return;
            }

            Subscribe();

            int currentGold = CurrencyManager.Instance.CurrentGold;
            // Example: hidden at 10 gold and re-enabled at 25, the label shows 10 and then counts
            // to 25. If the total is unchanged, it jumps straight to the current value.
            if (_isHidden && currentGold != _goldWhenHidden)
            {
                _isHidden = false;
                _targetGold = currentGold;
                StopCoroutineIfRunning(ref _revealCoroutine);
                _revealCoroutine = StartCoroutine(RevealSequence(currentGold));
            }
            else
            {
                _isHidden = false;
                SyncImmediate();
            }
        }

        private void OnDisable()
        {
            Unsubscribe();
            // Also stops the colour flashes, which are not held in any field.
            StopAllCoroutines();
            HideBreakdownImmediate();
            // Without the singleton, the last target and transaction index 0 are used instead.
            _goldWhenHidden = CurrencyManager.Instance?.CurrentGold ?? _targetGold;
            _transactionIndexWhenHidden = CurrencyManager.Instance?.TransactionCount ?? 0;

            // Setting both values to the snapshot makes a later reveal start counting from the
            // value shown before hiding.
            _displayedGold = _goldWhenHidden;
            _targetGold = _goldWhenHidden;
            _isHidden = true;
        }

        private void Subscribe()
        {
            if (CurrencyManager.Instance == null)
            {
                return;
            }

            // Removing before adding keeps a single handler, even though OnEnable and Start can
            // both call Subscribe on the first enable.
            CurrencyManager.Instance.OnGoldChanged -= OnGoldChanged;
            CurrencyManager.Instance.OnGoldChanged += OnGoldChanged;
        }

        private void Unsubscribe()
        {
            if (CurrencyManager.Instance == null)
            {
                return;
            }

            CurrencyManager.Instance.OnGoldChanged -= OnGoldChanged;
        }

        private void SyncImmediate()
        {
            int current = CurrencyManager.Instance?.CurrentGold ?? 0;
            _displayedGold = current;
            _targetGold = current;
            UpdateText(current);
        }

        private void OnGoldChanged(int newGold)
        {
            // The delta is measured against the previous target, not the displayed value. Example:
            // target 50, label showing 40, new gold 45 gives -5 and the loss colour.
            int delta = newGold - _targetGold;
            _targetGold = newGold;

            // The restarted count continues from the current _displayedGold, so a mid-count change
            // does not jump.
            StopCoroutineIfRunning(ref _countCoroutine);
            _countCoroutine = StartCoroutine(CountToTarget(_countSpeed));

            StopCoroutineIfRunning(ref _punchCoroutine);
            _punchCoroutine = StartCoroutine(PunchScale());

            if (delta != 0)
            {
                StartCoroutine(FlashColor(delta > 0 ? _gainColor : _loseColor));
            }
        }

        /// <summary>
        /// Keeps only positive transactions since the hidden snapshot and sums them per source, in
        /// first-appearance order. Example: +5 from A, -3, +2 from A, +4 from B gives the lines +7g
        /// A and +4g B. An empty result tells callers not to show the panel.
        /// </summary>
        private string BuildBreakdownText(bool includeNextRoundPreview = false)
        {
            List<CurrencyManager.GoldTransaction> recentTransactions =
                CurrencyManager.Instance?.GetTransactionsFromIndex(_transactionIndexWhenHidden);

            List<(string Source, int TotalAmount)> grouped =
                recentTransactions?
                    .Where(t => t.Amount > 0)
                    .GroupBy(t => t.Source)
                    .Select(g => (g.Key, g.Sum(t => t.Amount)))
                    .ToList();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (grouped != null && grouped.Count > 0)
            {
                foreach ((string Source, int TotalAmount) in grouped)
                {
                    sb.AppendLine($"<color=#90EE90>+{TotalAmount}g</color>  {Source}");
                }
            }

            // The preview is added only when the projected total is positive, and each part only
            // when it is positive. The separator appears only when gain lines come before it.
            if (includeNextRoundPreview && CurrencyManager.Instance != null)
            {
                int totalNextRound = CurrencyManager.Instance.GetProjectedNextRoundIncome(
                    out int nextSalary,
                    out int nextInterest,
                    out int userSynergyContribution,
                    out int opponentSynergyAlSelf);

                if (totalNextRound > 0)
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendLine("ui_gold_next_round_separator".Loc());
                    }

                    sb.AppendLine("<color=#FFD700>" + "ui_gold_next_round_preview".Loc(totalNextRound) + "</color>");

                    if (nextSalary > 0)
                    {
                        sb.AppendLine($"  <color=#FFFFFF>+{nextSalary}g</color> {"gold_source_salary".Loc()}");
                    }

                    if (nextInterest > 0)
                    {
                        sb.AppendLine($"  <color=#FFFFFF>+{nextInterest}g</color> {"gold_source_interest".Loc()}");
                    }

                    if (userSynergyContribution > 0)
                    {
                        sb.AppendLine($"  <color=#FFD700>+{userSynergyContribution}g</color> {"gold_source_synergy".Loc()}");
                    }

                    if (opponentSynergyAlSelf > 0)
                    {
                        sb.AppendLine($"  <color=#FFD700>+{opponentSynergyAlSelf}g</color> {"gold_source_interest".Loc()} (Sinergia)");
                    }
                }
            }

            // TrimEnd removes the newline left by the last AppendLine, so two lines split into
            // exactly 2 entries in RevealSequence.
            return sb.ToString().TrimEnd();
        }

        private IEnumerator RevealSequence(int finalGold)
        {
            _displayedGold = _goldWhenHidden;
            UpdateText(_displayedGold);

            // A short pause keeps the old value visible before counting starts.
            yield return new WaitForSeconds(0.3f);

            var breakdownStr = BuildBreakdownText();

            // With no gains to list, it only counts to the final value, with no panel and no extra
            // punch.
            if (string.IsNullOrEmpty(breakdownStr))
            {
                _targetGold = finalGold;
                yield return StartCoroutine(CountToTarget(_countSpeed));
                yield break;
            }

            if (_breakdownText != null)
            {
                _breakdownText.text = breakdownStr;
            }

            ShowBreakdownPanel();

            _targetGold = finalGold;
            // Yielding on the nested coroutine waits until counting finishes before the punch.
            yield return StartCoroutine(CountToTarget(_countSpeed));

            StopCoroutineIfRunning(ref _punchCoroutine);
            _punchCoroutine = StartCoroutine(PunchScale());

            int lineCount = breakdownStr.Split('\n').Length;
            // Example: the default 2.5 s plus 3 lines × 0.8 gives 4.9 s.
            float autoHold = _breakdownHoldDuration + (lineCount * 0.8f);
            yield return new WaitForSeconds(autoHold);

            // While the pointer is over the display the panel stays up, and OnPointerExit fades it
            // instead.
            if (!_isHovering)
            {
                StopCoroutineIfRunning(ref _fadeCoroutine);
                _fadeCoroutine = StartCoroutine(FadeOutBreakdown());
            }
        }

        private void ShowBreakdownPanel()
        {
            if (_breakdownPanel == null)
            {
                return;
            }

            _breakdownPanel.SetActive(true);

            if (_breakdownCanvasGroup != null)
            {
                // The fade starts from the current alpha, so re-showing a half-faded panel does
                // not drop to zero first.
                float currentAlpha = _breakdownCanvasGroup.alpha;
                StopCoroutineIfRunning(ref _fadeCoroutine);
                _fadeCoroutine = StartCoroutine(FadeCanvasGroup(_breakdownCanvasGroup, currentAlpha, 1f, 0.25f));
            }
        }

        private IEnumerator FadeOutBreakdown()
        {
            if (_breakdownCanvasGroup != null)
            {
                // The fade is driven inline through MoveNext rather than StartCoroutine, so
                // stopping _fadeCoroutine also stops this fade.
                IEnumerator fade = FadeCanvasGroup(_breakdownCanvasGroup, _breakdownCanvasGroup.alpha, 0f, _breakdownFadeDuration);
                while (fade.MoveNext())
                {
                    yield return fade.Current;
                }
            }

            HideBreakdownImmediate();
        }

        private void HideBreakdownImmediate()
        {
            StopCoroutineIfRunning(ref _fadeCoroutine);

            if (_breakdownPanel != null)
            {
                _breakdownPanel.SetActive(false);
            }

            if (_breakdownCanvasGroup != null)
            {
                _breakdownCanvasGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Linear fade over time. A duration of zero or less skips the loop and sets the end alpha
        /// at once.
        /// </summary>
        private IEnumerator FadeCanvasGroup(CanvasGroup cg, float from, float to, float dur)
        {
            float t = 0f;
            cg.alpha = from;
            while (t < dur)
            {
                t += Time.deltaTime;
                cg.alpha = Mathf.Lerp(from, to, t / dur);
                yield return null;
            }
            cg.alpha = to;
        }

        /// <summary>
        /// Each frame moves by the ceiling of speed × deltaTime, so at least 1 while moving. The
        /// value is clamped to the target, so it never overshoots, and the loop ends when they
        /// match.
        /// </summary>
        private IEnumerator CountToTarget(float speed)
        {
            while (_displayedGold != _targetGold)
            {
                float step = speed * Time.deltaTime;
                if (_displayedGold < _targetGold)
                {
                    _displayedGold = Mathf.Min(_displayedGold + Mathf.CeilToInt(step), _targetGold);
                }
                else
                {
                    _displayedGold = Mathf.Max(_displayedGold - Mathf.CeilToInt(step), _targetGold);
                }

                UpdateText(_displayedGold);
                yield return null;
            }
        }

        private IEnumerator PunchScale()
        {
            if (_container == null)
            {
                yield break;
            }

            // Scales up over the first half with EaseOutBack and back down over the second with
            // EaseOutBounce. The default 0.2 s gives 0.1 s per half. The final assignment restores
            // the exact scale, since the last t/half can exceed 1.
            float t = 0f;
            Vector3 big = _originalScale * _punchScale;
            float half = _punchDuration / 2f;

            while (t < half)
            {
                t += Time.deltaTime;
                _container.localScale = Vector3.Lerp(_originalScale, big, EaseOutBack(t / half));
                yield return null;
            }

            t = 0f;
            while (t < half)
            {
                t += Time.deltaTime;
                _container.localScale = Vector3.Lerp(big, _originalScale, EaseOutBounce(t / half));
                yield return null;
            }

            _container.localScale = _originalScale;
        }

        private IEnumerator FlashColor(Color flash)
        {
            if (_goldText == null)
            {
                yield break;
            }

            // The flash colour holds for 0.15 s, then blends back to the original over 0.3 s.
            _goldText.color = flash;
            yield return new WaitForSeconds(0.15f);

            float t = 0f;
            const float dur = 0.3f;
            while (t < dur)
            {
                t += Time.deltaTime;
                _goldText.color = Color.Lerp(flash, _originalColor, t / dur);
                yield return null;
            }

            _goldText.color = _originalColor;
        }

        private void UpdateText(int v)
        {
            if (_goldText != null)
            {
                _goldText.text = v.ToString();
            }
        }

        private void StopCoroutineIfRunning(ref Coroutine c)
        {
            if (c != null)
            {
                StopCoroutine(c);
                c = null;
            }
        }

        private float EaseOutBack(float t)
        {
            // At t = 0 this gives 1 − 2.70158 + 1.70158 = 0, and at t = 1 it gives 1. In between
            // it rises above 1, so the punch briefly passes the big scale.
            return 1f + 2.70158f * Mathf.Pow(t - 1, 3) + 1.70158f * Mathf.Pow(t - 1, 2);
        }

        private float EaseOutBounce(float t)
        {
            // Four parabola segments that run from 0 at t = 0 to 1 at t = 1. The last segment
            // gives 7.5625 × (1 − 2.625/2.75)² + 0.984375 = 1.
            if (t < 1f / 2.75f)
            {
                return 7.5625f * t * t;
            }
            if (t < 2f / 2.75f)
            {
                return 7.5625f * (t -= 1.5f / 2.75f) * t + 0.75f;
            }
            if (t < 2.5f / 2.75f)
            {
                return 7.5625f * (t -= 2.25f / 2.75f) * t + 0.9375f;
            }

            return 7.5625f * (t -= 2.625f / 2.75f) * t + 0.984375f;
        }

        public void PrepareReveal() {}

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_isHidden)
            {
                return;
            }
            
            // _isHovering is set before the empty check below, so a running reveal will not
            // auto-fade even when hovering shows nothing.
            _isHovering = true;
            
            // The text is rebuilt on every enter, so the gains and projection reflect the current
            // data.
            var breakdownStr = BuildBreakdownText(includeNextRoundPreview: true);
            
            if (string.IsNullOrEmpty(breakdownStr))
            {
                return;
            }

            if (_breakdownText != null)
            {
                _breakdownText.text = breakdownStr;
            }

            ShowBreakdownPanel();
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_isHidden)
            {
                return;
            }

            _isHovering = false;

            StopCoroutineIfRunning(ref _fadeCoroutine);
            // The fade starts even if the panel was never shown. FadeOutBreakdown ends by hiding
            // the panel at alpha 0 either way.
            _fadeCoroutine = StartCoroutine(FadeOutBreakdown());
        }
    }
}
