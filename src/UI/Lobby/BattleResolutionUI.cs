/*
 * Plays a timed result sequence after a battle. A caller runs PlayResolutionSequence as a
 * coroutine, and it shows the result banner, an optional survivor count, a damage number and a
 * health-bar drain, then fades out and invokes a callback. Every DOTween tween passes through
 * TrackTween into one shared set. A click, Space or Return can then raise the timeScale of all of
 * them at once, while SmartWait shortens coroutine pauses by the same multiplier so tweens and
 * waits stay in step. Awake must run first: it guarantees a CanvasGroup and records the portrait
 * colours that ResetVisuals later restores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Audio;
using Forge.Core.Localization;
using Forge.Core.Systems.Lobby;
using Forge.View.UI.Core;

namespace Forge.View.UI.Lobby
{
    /// <summary>
    /// UI animada do resultado de batalha. Exibida logo após a resolução do combate.
    /// Todos os tweens são rastreados e timeScale é ajustado imediatamente ao fast-forward.
    /// </summary>
    public class BattleResolutionUI : MonoBehaviour
    {
        [Header("═══ MAIN PANEL ═══")]
        [SerializeField] private GameObject _panel;
        /// <summary>
        /// Drives every fade of the whole panel; Awake fills it from the same GameObject or adds
        /// one when it is left unassigned.
        /// </summary>
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("═══ RESULT BANNER ═══")]
        [SerializeField] private TextMeshProUGUI _resultText;
        [SerializeField] private Image _resultBanner;
        [SerializeField] private Image _resultIcon;

        [Header("═══ PLAYER INFO ═══")]
        [SerializeField] private TextMeshProUGUI _playerNameText;
        [SerializeField] private TextMeshProUGUI _opponentNameText;
        [SerializeField] private Image _playerPortrait;
        [SerializeField] private Image _opponentPortrait;

        [Header("═══ SURVIVOR COUNT ═══")]
        [SerializeField] private TextMeshProUGUI _survivorCountText;
        [SerializeField] private TextMeshProUGUI _survivorLabel;

        [Header("═══ DAMAGE NUMBER ═══")]
        [SerializeField] private TextMeshProUGUI _damageText;

        [Header("═══ HEALTH BARS ═══")]
        [SerializeField] private GameObject _healthBarsSection;
        [SerializeField] private Image _playerHealthFill;
        [SerializeField] private Image _playerDelayFill;
        [SerializeField] private TextMeshProUGUI _playerHPText;

        [SerializeField] private Image _opponentHealthFill;
        [SerializeField] private Image _opponentDelayFill;
        [SerializeField] private TextMeshProUGUI _opponentHPText;

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _victoryColor = new Color(0.2f, 0.9f, 0.3f);
        [SerializeField] private Color _defeatColor = new Color(0.95f, 0.2f, 0.2f);
        [SerializeField] private Color _drawColor = new Color(0.7f, 0.7f, 0.3f);
        [SerializeField] private Color _victoryBannerColor = new Color(0.15f, 0.3f, 0.1f, 0.9f);
        [SerializeField] private Color _defeatBannerColor = new Color(0.3f, 0.1f, 0.1f, 0.9f);
        [SerializeField] private Color _drawBannerColor = new Color(0.2f, 0.2f, 0.15f, 0.9f);
        [SerializeField] private Color _damageColor = new Color(1f, 0.15f, 0.15f);

        [Header("═══ ICONS ═══")]
        [SerializeField] private Sprite _victorySprite;
        [SerializeField] private Sprite _defeatSprite;
        [SerializeField] private Sprite _drawSprite;

        [Header("═══ AUDIO ═══")]
        [SerializeField] private AudioCueSO _victorySound;
        [SerializeField] private AudioCueSO _defeatSound;
        [SerializeField] private AudioCueSO _drawSound;
        [SerializeField] private AudioCueSO _countSound;
        [SerializeField] private AudioCueSO _damageSound;

        [Header("═══ TIMING & SKIP ═══")]
        [Tooltip("Duração da animação de entrada do banner")]
        [SerializeField] private float _bannerEnterDuration = 0.4f;
        [Tooltip("Tempo que o banner fica antes da contagem")]
        [SerializeField] private float _bannerHoldTime = 0.6f;
        [Tooltip("Delay entre cada sobrevivente contado")]
        [SerializeField] private float _countStepDelay = 0.25f;
        [Tooltip("Tempo que o número de dano fica visível")]
        [SerializeField] private float _damageDisplayTime = 1.2f;
        [Tooltip("Duração do drain da barra de vida")]
        [SerializeField] private float _hpDrainDuration = 0.8f;
        [Tooltip("Delay antes da barra branca (delay/ghost) começar a drenar")]
        [SerializeField] private float _delayBarLag = 0.35f;
        [Tooltip("Tempo antes de fechar tudo")]
        [SerializeField] private float _endHoldTime = 1.5f;
        [Tooltip("Duração do fade out")]
        [SerializeField] private float _fadeOutDuration = 0.3f;
        [Tooltip("Multiplicador de velocidade ao clicar para avançar mais rápido")]
        [SerializeField] private float _fastForwardMultiplier = 4f;

        /// <summary>
        /// Assigned in Awake; a second instance destroys its own GameObject, and OnDestroy clears
        /// the reference only when it still points here.
        /// </summary>
        public static BattleResolutionUI Instance { get; private set; }

        /// <summary>
        /// True from the start of a sequence until just before its callback; HideImmediate also
        /// clears it.
        /// </summary>
        private bool _isPlaying;
        /// <summary>
        /// Once set, it stays on for the rest of the sequence and is reset only when the next
        /// sequence starts.
        /// </summary>
        private bool _isFastForwarding;
        /// <summary>
        /// Entries leave the set through the OnKill callback that TrackTween attaches, so it holds
        /// only tweens that have not been killed yet.
        /// </summary>
        private HashSet<Tween> _activeTweens = new HashSet<Tween>();
        /// <summary>
        /// Captured in Awake so the knockout tint applied in DrainBar can be undone by ResetVisuals
        /// on the next run.
        /// </summary>
        private Color _playerPortraitColor = Color.white;
        private Color _opponentPortraitColor = Color.white;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // The component lookup runs first, and a new CanvasGroup is added only as a last
            // resort, because later code reads _canvasGroup without null checks.
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            if (_playerPortrait != null) _playerPortraitColor = _playerPortrait.color;
            if (_opponentPortrait != null) _opponentPortraitColor = _opponentPortrait.color;

            // Must come after the CanvasGroup is ensured, because HideImmediate writes its alpha
            // directly.
            HideImmediate();
        }

        private void Update()
        {
            // Input is read only while a sequence runs and before fast-forward is on, so extra
            // clicks after the first do nothing.
            if (!_isPlaying || _isFastForwarding) return;

            if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
            {
                EnableFastForward();
            }
        }

        private void OnDestroy()
        {
            // Iterates a copy, because Kill fires the OnKill callback that removes the tween from
            // _activeTweens, and changing the set while enumerating it would throw.
            foreach (Tween t in new List<Tween>(_activeTweens))
            {
                if (t != null) t.Kill();
            }
            _activeTweens.Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Aumenta o timeScale de TODOS os tweens ativos imediatamente.
        /// </summary>
        private void EnableFastForward()
        {
            // The flag is set before the loop so that tweens created later through TrackTween, and
            // any SmartWait already running, also pick up the multiplier.
            _isFastForwarding = true;
            foreach (Tween t in _activeTweens)
            {
                if (t != null && t.IsActive())
                {
                    t.timeScale = _fastForwardMultiplier;
                }
            }
        }

        /// <summary>
        /// Registra tween na lista de rastreio e aplica timeScale se fast-forwarding.
        /// </summary>
        private Tween TrackTween(Tween t)
        {
            _activeTweens.Add(t);
            // A tween created after the skip starts already sped up, so each part of the sequence
            // runs at the same pace.
            t.timeScale = _isFastForwarding ? _fastForwardMultiplier : 1f;
            // With DOTween's default auto-kill, a finished tween is killed and removes itself;
            // SetLink(gameObject) on each tween also kills it when this object is destroyed.
            t.OnKill(() => _activeTweens.Remove(t));
            return t;
        }

        /// <summary>
        /// Waits respecting fast-forward: divides remaining time by multiplier when skipping.
        /// </summary>
        private IEnumerator SmartWait(float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // The flag is checked every frame, so a skip mid-wait speeds up only the
                // remainder; for a 0.6 s hold skipped after 0.2 s at 4x, the remaining 0.4 s takes
                // about 0.1 s.
                elapsed += Time.deltaTime * (_isFastForwarding ? _fastForwardMultiplier : 1f);
                yield return null;
            }
        }

        /// <summary>
        /// Run this with StartCoroutine; onComplete fires once, either at the very end or at once
        /// when a sequence is already playing. HP arguments left at -1 mean that no health-bar step
        /// is wanted.
        /// </summary>
        public IEnumerator PlayResolutionSequence(bool playerWon, bool isDraw, int survivorCount, 
            int totalDamage, string playerName, string opponentName, Action onComplete,
            int playerHPBefore = -1, int playerHPAfter = -1, int playerMaxHP = -1,
            int opponentHPBefore = -1, int opponentHPAfter = -1, int opponentMaxHP = -1)
        {
            // A second request while playing shows nothing but still invokes its callback, so the
            // caller's flow is not blocked.
            if (_isPlaying)
            {
                onComplete?.Invoke();
                yield break;
            }

            _isPlaying = true;
            // A new run starts at normal speed, whatever the previous run's skip state was.
            _isFastForwarding = false;
            _activeTweens.Clear();

            // Draw takes priority over the win flag; a missing cue for the chosen result is simply
            // not played.
            if (isDraw && _drawSound != null)
            {
                AudioManager.Instance?.PlayUI(_drawSound);
            }
            else if (playerWon && _victorySound != null)
            {
                AudioManager.Instance?.PlayUI(_victorySound);
            }
            else if (!playerWon && _defeatSound != null)
            {
                AudioManager.Instance?.PlayUI(_defeatSound);
            }

            ConfigureResultVisual(playerWon, isDraw, playerName, opponentName);

            yield return StartCoroutine(AnimateBannerIn());

            yield return StartCoroutine(SmartWait(_bannerHoldTime));

            // The survivor count and the damage steps are skipped for draws and for zero or
            // negative values.
            if (!isDraw && survivorCount > 0)
            {
                yield return StartCoroutine(AnimateSurvivorCount(survivorCount));
            }

            if (!isDraw && totalDamage > 0)
            {
                yield return StartCoroutine(AnimateDamageNumber(totalDamage, playerWon));
            }

            // Only the before-HP values are checked here; a missing or zero max HP is handled
            // inside AnimateHealthBars by its fill fallbacks.
            if (playerHPBefore >= 0 && opponentHPBefore >= 0 && !isDraw)
            {
                yield return StartCoroutine(AnimateHealthBars(playerWon, totalDamage,
                    playerHPBefore, playerHPAfter, playerMaxHP,
                    opponentHPBefore, opponentHPAfter, opponentMaxHP));
            }

            yield return StartCoroutine(SmartWait(_endHoldTime));

            yield return StartCoroutine(AnimateFadeOut());

            // The flag is cleared before the callback, so the callback may start another sequence.
            _isPlaying = false;
            onComplete?.Invoke();
        }

        public void HideImmediate()
        {
            // Stops no running tweens or coroutines; it only hides the panel and resets the
            // visuals.
            _canvasGroup.alpha = 0f;
            _panel?.SetActive(false);
            _isPlaying = false;
            ResetVisuals();
        }

        private void ConfigureResultVisual(bool playerWon, bool isDraw, string playerName, string opponentName)
        {
            // Resetting first hides the survivor, damage and health sections left over from a
            // previous run and restores the portrait tints.
            ResetVisuals();
            _panel?.SetActive(true);

            if (isDraw)
            {
                SetResultDisplay(LocalizationExtensions.Loc("ui_result_draw"), _drawColor, _drawBannerColor, _drawSprite);
            }
            else if (playerWon)
            {
                SetResultDisplay(LocalizationExtensions.Loc("ui_result_victory"), _victoryColor, _victoryBannerColor, _victorySprite);
            }
            else
            {
                SetResultDisplay(LocalizationExtensions.Loc("ui_result_defeat"), _defeatColor, _defeatBannerColor, _defeatSprite);
            }

            if (_playerNameText != null)
            {
                // Only null falls back to the localized name; an empty string is shown as it is.
                _playerNameText.text = playerName ?? LocalizationExtensions.Loc("ui_result_player_fallback");
            }
            if (_opponentNameText != null)
            {
                _opponentNameText.text = opponentName ?? LocalizationExtensions.Loc("ui_result_opponent_fallback");
            }

            UpdatePortraits(playerWon);
        }

        private void SetResultDisplay(string text, Color textColor, Color bannerColor, Sprite icon)
        {
            if (_resultText != null)
            {
                _resultText.text = text;
                _resultText.color = textColor;
            }
            if (_resultBanner != null)
            {
                _resultBanner.color = bannerColor;
            }
            // When there is no sprite, the icon is hidden, and AnimateBannerIn reads activeSelf to
            // decide whether to pop it in.
            if (_resultIcon != null && icon != null)
            {
                _resultIcon.sprite = icon;
                _resultIcon.gameObject.SetActive(true);
            }
            else if (_resultIcon != null)
            {
                _resultIcon.gameObject.SetActive(false);
            }
        }

        private void UpdatePortraits(bool playerWon)
        {
            // Either manager may be absent; the null-conditional gives null, and the portrait then
            // keeps whatever sprite it already had.
            PlayerData human = LobbyManager.Instance?.HumanPlayer;
            PlayerData ghost = GhostArmyManager.Instance?.CurrentOpponent;

            if (_playerPortrait != null)
            {
                if (human?.ProfileIcon != null)
                {
                    _playerPortrait.sprite = human.ProfileIcon;
                }
            }

            if (_opponentPortrait != null)
            {
                if (ghost?.ProfileIcon != null)
                {
                    _opponentPortrait.sprite = ghost.ProfileIcon;
                }
            }
        }

        /// <summary>
        /// Restores the pre-sequence state of the optional elements; every field is checked because
        /// any can be left unassigned.
        /// </summary>
        private void ResetVisuals()
        {
            if (_survivorCountText != null)
            {
                _survivorCountText.text = "";
                _survivorCountText.gameObject.SetActive(false);
            }
            if (_survivorLabel != null)
            {
                _survivorLabel.gameObject.SetActive(false);
            }
            if (_damageText != null)
            {
                _damageText.text = "";
                _damageText.gameObject.SetActive(false);
            }
            if (_healthBarsSection != null)
            {
                _healthBarsSection.SetActive(false);
            }
            if (_playerPortrait != null) _playerPortrait.color = _playerPortraitColor;
            if (_opponentPortrait != null) _opponentPortrait.color = _opponentPortraitColor;
        }

        #region Animations

        private IEnumerator AnimateBannerIn()
        {
            // The canvas fades in over half the enter duration, then the text shrinks from 2.5x to
            // 1x over the full duration; with 0.4 s that is 0.2 s of fade then 0.4 s of scaling.
            _canvasGroup.alpha = 0f;
            if (_resultText != null)
            {
                _resultText.transform.localScale = Vector3.one * 2.5f;
            }

            Tween fadeTween = TrackTween(DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 1f, _bannerEnterDuration * 0.5f)
                .SetEase(Ease.OutQuad)
                .SetLink(gameObject));

            yield return fadeTween.WaitForCompletion();

            if (_resultText != null)
            {
                Tween scaleTween = TrackTween(_resultText.transform.DOScale(Vector3.one, _bannerEnterDuration)
                    .SetEase(Ease.OutBack)
                    .SetLink(gameObject));

                yield return scaleTween.WaitForCompletion();

                // The punch and the icon pop below are not awaited, so they play during the
                // following banner hold.
                TrackTween(_resultText.transform.DOPunchScale(Vector3.one * 0.1f, 0.2f, 5, 0.5f)
                    .SetLink(gameObject));
            }

            if (_resultIcon != null && _resultIcon.gameObject.activeSelf)
            {
                _resultIcon.transform.localScale = Vector3.zero;
                TrackTween(_resultIcon.transform.DOScale(Vector3.one, 0.3f)
                    .SetEase(Ease.OutBack)
                    .SetLink(gameObject));
            }
        }

        private IEnumerator AnimateSurvivorCount(int total)
        {
            if (_survivorCountText == null) yield break;

            _survivorCountText.gameObject.SetActive(true);
            if (_survivorLabel != null) _survivorLabel.gameObject.SetActive(true);
            _survivorCountText.text = "0";
            _survivorCountText.transform.localScale = Vector3.one;

            // Each step sets the number, plays a tick, punches the text and waits; for 4 survivors
            // at 0.25 s this takes about 1 s, plus the final 0.3 s.
            for (int i = 1; i <= total; i++)
            {
                _survivorCountText.text = i.ToString();

                if (_countSound != null) AudioManager.Instance?.PlayUI(_countSound);

                TrackTween(_survivorCountText.transform
                    .DOPunchScale(Vector3.one * 0.3f, 0.2f, 8, 0.5f)
                    .SetLink(gameObject));

                yield return StartCoroutine(SmartWait(_countStepDelay));
            }

            // A smaller closing punch marks the final value before the next step.
            TrackTween(_survivorCountText.transform
                .DOPunchScale(Vector3.one * 0.15f, 0.15f, 5, 0.5f)
                .SetLink(gameObject));
            yield return StartCoroutine(SmartWait(0.3f));
        }

        private IEnumerator AnimateDamageNumber(int damage, bool playerWon)
        {
            if (_damageText == null) yield break;

            _damageText.gameObject.SetActive(true);
            _damageText.text = $"-{damage}";
            _damageText.color = _damageColor;
            // Starts at 3x and bounces down to 1.2x over 0.4 s; the sound and shake start 0.15 s
            // in, while the scale tween is still running.
            _damageText.transform.localScale = Vector3.one * 3f;

            TrackTween(_damageText.transform
                .DOScale(Vector3.one * 1.2f, 0.4f)
                .SetEase(Ease.OutBounce)
                .SetLink(gameObject));

            yield return StartCoroutine(SmartWait(0.15f));

            if (_damageSound != null) AudioManager.Instance?.PlayUI(_damageSound);

            TrackTween(_damageText.transform
                .DOShakePosition(0.4f, 15f, 25, 90f, false, true)
                .SetLink(gameObject));

            yield return StartCoroutine(SmartWait(0.5f));

            // The HUD is told after the shake, about 0.65 s after the number appears; the text
            // stays visible until the final fade.
            NotifyDamageOnHUD(damage, playerWon);

            yield return StartCoroutine(SmartWait(_damageDisplayTime));
        }

        /// <summary>
        /// Animated health bar drain. The main bar drains first; after a short lag
        /// the secondary bar (delay/ghost) follows.
        /// </summary>
        private IEnumerator AnimateHealthBars(bool playerWon, int totalDamage,
            int pHPBefore, int pHPAfter, int pMaxHP,
            int oHPBefore, int oHPAfter, int oMaxHP)
        {
            if (_healthBarsSection == null) yield break;

            _healthBarsSection.SetActive(true);

            // HP becomes a fill fraction; for example 30 before, 12 after and 40 max give 0.75
            // then 0.3. With max at zero or less, the bar starts full and ends empty.
            float pStartFill = pMaxHP > 0 ? (float)pHPBefore / pMaxHP : 1f;
            float pEndFill = pMaxHP > 0 ? (float)pHPAfter / pMaxHP : 0f;

            float oStartFill = oMaxHP > 0 ? (float)oHPBefore / oMaxHP : 1f;
            float oEndFill = oMaxHP > 0 ? (float)oHPAfter / oMaxHP : 0f;

            SetBar(_playerHealthFill, _playerDelayFill, _playerHPText, 
                pStartFill, pHPBefore, pMaxHP, true);
            SetBar(_opponentHealthFill, _opponentDelayFill, _opponentHPText, 
                oStartFill, oHPBefore, oMaxHP, false);

            // A CanvasGroup is added on demand so the section can fade in on its own; its alpha
            // multiplies with the main panel's.
            CanvasGroup sectionCG = _healthBarsSection.GetComponent<CanvasGroup>();
            if (sectionCG == null) sectionCG = _healthBarsSection.AddComponent<CanvasGroup>();
            sectionCG.alpha = 0f;

            TrackTween(DOTween.To(() => sectionCG.alpha, x => sectionCG.alpha = x, 1f, 0.3f)
                .SetEase(Ease.OutQuad)
                .SetLink(gameObject));

            // The 0.5 s pause covers the 0.3 s fade-in plus a short beat before anything drains.
            yield return StartCoroutine(SmartWait(0.5f));

            // Only one bar drains: the opponent's when the player won, otherwise the player's. The
            // other bar keeps its start values.
            if (playerWon)
            {
                yield return StartCoroutine(DrainBar(_opponentHealthFill, _opponentDelayFill,
                    _opponentHPText, _opponentPortrait?.transform,
                    oStartFill, oEndFill, oHPBefore, oHPAfter, oMaxHP));
            }
            else
            {
                yield return StartCoroutine(DrainBar(_playerHealthFill, _playerDelayFill,
                    _playerHPText, _playerPortrait?.transform,
                    pStartFill, pEndFill, pHPBefore, pHPAfter, pMaxHP));
            }

            // Selects the bar that was not drained (the player's when playerWon) and punches its
            // parent transform.
            Image loserBar = playerWon ? _playerHealthFill : _opponentHealthFill;
            if (loserBar != null && loserBar.transform.parent != null)
            {
                TrackTween(loserBar.transform.parent
                    .DOPunchScale(Vector3.one * 0.05f, 0.3f, 6, 0.5f)
                    .SetLink(gameObject));
            }

            yield return StartCoroutine(SmartWait(0.3f));
        }

        private void SetBar(Image fill, Image delay, TextMeshProUGUI hpText, 
            float fillAmount, int hp, int maxHP, bool isPlayer)
        {
            if (fill != null)
            {
                fill.fillAmount = fillAmount;
                // Colour follows the fill fraction using the player or opponent palette from
                // GetHealthColor.
                fill.color = GetHealthColor(fillAmount, isPlayer);
            }
            if (delay != null)
            {
                // The ghost bar starts level with the main bar, so it shows the lost span only
                // once the main bar drains.
                delay.fillAmount = fillAmount;
            }
            if (hpText != null)
            {
                hpText.text = $"{hp}/{maxHP}";
            }
        }

        /// <summary>
        /// Drains main bar, then drains secondary bar (ghost/delay) with a lag.
        /// </summary>
        private IEnumerator DrainBar(Image healthFill, Image delayFill, TextMeshProUGUI hpText,
            Transform portraitTransform, float startFill, float endFill, int startHP, int endHP, int maxHP)
        {
            if (healthFill == null) yield break;

            // The palette is chosen by comparing references with the player's fill image.
            bool isPlayer = healthFill == _playerHealthFill;
            Color endColor = GetHealthColor(endFill, isPlayer);

            int displayHP = startHP;

            // Fill, colour and the HP counter run over the same duration, so the number and bar
            // finish together; the counter tweens an int, so text such as 30/40 steps down whole
            // numbers to 12/40.
            TrackTween(DOTween.To(
                () => healthFill.fillAmount,
                x => healthFill.fillAmount = x,
                endFill,
                _hpDrainDuration)
                .SetEase(Ease.InOutQuad)
                .SetLink(gameObject));

            TrackTween(DOTween.To(
                () => healthFill.color,
                x => healthFill.color = x,
                endColor,
                _hpDrainDuration)
                .SetLink(gameObject));

            TrackTween(DOTween.To(
                () => displayHP,
                x => {
                    displayHP = x;
                    if (hpText != null) hpText.text = $"{x}/{maxHP}";
                },
                endHP,
                _hpDrainDuration)
                .SetEase(Ease.InOutQuad)
                .SetLink(gameObject));

            // The ghost bar waits the lag and then drains in 70% of the time; with the defaults it
            // finishes at 0.35 + 0.56 = 0.91 s.
            if (delayFill != null)
            {
                Sequence delaySeq = DOTween.Sequence()
                    .AppendInterval(_delayBarLag)
                    .Append(DOTween.To(
                        () => delayFill.fillAmount,
                        x => delayFill.fillAmount = x,
                        endFill,
                        _hpDrainDuration * 0.7f)
                        .SetEase(Ease.InQuad))
                    .SetLink(gameObject);

                TrackTween(delaySeq);
            }

            // The portrait shake begins at 40% of the drain, mid-way through the bar falling.
            if (portraitTransform != null)
            {
                Sequence hitSeq = DOTween.Sequence()
                    .AppendInterval(_hpDrainDuration * 0.4f)
                    .Append(portraitTransform.DOShakePosition(0.35f, 5f, 14, 90f, false, true, ShakeRandomnessMode.Harmonic))
                    .SetLink(gameObject);

                TrackTween(hitSeq);
            }

            // With the defaults the wait is 0.8 + 0.35 + 0.15 = 1.3 s, long enough for the ghost
            // bar to finish at 0.91 s.
            yield return StartCoroutine(SmartWait(_hpDrainDuration + _delayBarLag + 0.15f));

            // At zero HP the portrait flashes red for 0.08 s, then turns to a translucent grey;
            // the knockout sequence is not awaited past the 0.2 s wait below.
            if (endHP <= 0 && portraitTransform != null)
            {
                Image img = portraitTransform.GetComponent<Image>();
                if (img != null)
                {
                    Sequence knockoutSeq = DOTween.Sequence()
                        .Append(DOTween.To(
                            () => img.color,
                            x => img.color = x,
                            new Color(0.9f, 0.15f, 0.15f, 0.95f),
                            0.08f))
                        .Append(DOTween.To(
                            () => img.color,
                            x => img.color = x,
                            new Color(0.35f, 0.35f, 0.35f, 0.6f),
                            0.3f))
                        .SetLink(gameObject);

                    TrackTween(knockoutSeq);
                }
            }

            yield return StartCoroutine(SmartWait(0.2f));
        }

        /// <summary>
        /// Thresholds use strict greater-than; a player at exactly 0.3 gets red and one at 0.6 gets
        /// yellow, while the opponent has only two red tones split at 0.5.
        /// </summary>
        private Color GetHealthColor(float pct, bool isPlayer)
        {
            if (!isPlayer)
            {
                // Opponent: red tones
                if (pct > 0.5f) return new Color(0.82f, 0.30f, 0.30f);
                return new Color(0.65f, 0.18f, 0.18f);
            }

            if (pct > 0.6f) return new Color(0.25f, 0.82f, 0.35f);
            if (pct > 0.3f) return new Color(0.92f, 0.78f, 0.18f);
            return new Color(0.88f, 0.22f, 0.22f);
        }

        #endregion

        /// <summary>
        /// Draws never reach here, because the damage step is skipped for them; nothing is sent
        /// when either manager or the loser is missing.
        /// </summary>
        private void NotifyDamageOnHUD(int damage, bool playerWon)
        {
            PlayerData loser;
            if (playerWon)
                loser = GhostArmyManager.Instance?.CurrentOpponent;
            else
                loser = LobbyManager.Instance?.HumanPlayer;

            if (loser != null)
            {
                HUDManager.Instance?.ShowDamageFeedback(loser, damage);
            }
        }

        private IEnumerator AnimateFadeOut()
        {
            // The canvas alpha is left at 0, which is also the starting point that AnimateBannerIn
            // sets.
            Tween tween = TrackTween(DOTween.To(
                () => _canvasGroup.alpha,
                x => _canvasGroup.alpha = x,
                0f,
                _fadeOutDuration)
                .SetEase(Ease.InQuad)
                .SetLink(gameObject));

            yield return tween.WaitForCompletion();

            // The panel is deactivated only after the fade completes, so the fade stays visible.
            _panel?.SetActive(false);
        }
    }
}
