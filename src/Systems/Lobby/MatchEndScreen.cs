/*
 * Shows the end-of-match overlay from a set of final standings. The overlay is a singleton, and it
 * plays either a victory or a defeat animation. ShowResult first credits the human player's reward
 * as persistent gold and deletes the current run. It then starts one of two coroutine sequences.
 * Each sequence fades the canvas in, animates the title, counts up the stats, adds one standings
 * row at a time and finally reveals the buttons. Most tweens carry this GameObject as their id, so
 * StopAndKill, Hide and OnDestroy can cancel them together with the running coroutine. The
 * _isShowing flag blocks new Show calls until HideImmediate runs or Hide's fade-out finishes.
 */
using System.Collections;
using DG.Tweening;
using Forge.Core.Localization;
using Forge.Core.Systems.Lobby;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Forge.Core.Systems;

namespace Forge.View.UI.Lobby
{
    public class MatchEndScreen : MonoBehaviour
    {
        private const string TAG = "[MatchEndScreen]";

        /// <summary>
        /// OnMainMenu loads this scene by name; if the value is empty it logs an error and loads
        /// nothing.
        /// </summary>
        [Header("--- SCENES ---")]
        [Tooltip("Nome exato da cena do Menu Principal no Build Settings")]
        [SerializeField] private string _mainMenuSceneName = "MainMenu";

        [Header("--- ROOT ---")]
        [SerializeField] private CanvasGroup _canvasGroup;
        /// <summary>
        /// FadeIn raises only this image's alpha, to 0.92, and keeps its RGB.
        /// </summary>
        [SerializeField] private Image       _backgroundOverlay;

        [Header("--- VICTORY ---")]
        [SerializeField] private GameObject        _victorySection;
        [SerializeField] private TextMeshProUGUI   _victoryTitleText;
        [SerializeField] private TextMeshProUGUI   _victorySubtitleText;
        [SerializeField] private Image             _victoryIcon;
        [SerializeField] private Image             _victoryGlow;

        [Header("--- DEFEAT ---")]
        [SerializeField] private GameObject        _defeatSection;
        [SerializeField] private TextMeshProUGUI   _defeatTitleText;
        [SerializeField] private TextMeshProUGUI   _defeatSubtitleText;
        /// <summary>
        /// DefeatSequence leaves this text empty and hidden when the placement is 0 or less.
        /// </summary>
        [SerializeField] private TextMeshProUGUI   _placementText;

        [Header("--- STATS ---")]
        [SerializeField] private GameObject        _statsRow;
        [SerializeField] private TextMeshProUGUI   _roundsValueText;
        [SerializeField] private TextMeshProUGUI   _winsValueText;
        [SerializeField] private TextMeshProUGUI   _lossesValueText;

        [Header("--- STANDINGS ---")]
        [SerializeField] private Transform _standingsContainer;
        /// <summary>
        /// One copy is made per placement. ConfigureRow reads the copy's TextMeshProUGUI children
        /// in hierarchy order.
        /// </summary>
        [SerializeField] private GameObject _standingRowPrefab;

        [Header("--- BUTTONS ---")]
        [SerializeField] private Button _playAgainButton;
        [SerializeField] private Button _mainMenuButton;

        [Header("--- COLORS ---")]
        [SerializeField] private Color _victoryColor    = new Color(1f, 0.85f, 0.10f);
        [SerializeField] private Color _defeatColor     = new Color(0.75f, 0.25f, 0.25f);
        /// <summary>
        /// The same color, at 10% alpha, also tints the background image of the human's row.
        /// </summary>
        [SerializeField] private Color _humanRowColor   = new Color(1f, 0.85f, 0.10f);
        [SerializeField] private Color _normalRowColor  = new Color(0.88f, 0.88f, 0.92f);
        [SerializeField] private Color _eliminatedRowColor = new Color(0.50f, 0.50f, 0.55f);

        [Header("--- TIMING ---")]
        [SerializeField] private float _bgFadeDuration  = 0.40f;
        [SerializeField] private float _titleSlamDuration = 0.55f;
        [SerializeField] private float _rowStagger      = 0.06f;
        /// <summary>
        /// This is both the length of each counter tween and the wait after the last counter
        /// starts.
        /// </summary>
        [SerializeField] private float _counterDuration = 0.7f;

        public static MatchEndScreen Instance { get; private set; }

        /// <summary>
        /// Set in the first synchronous step of each sequence coroutine. The Show methods return
        /// early while it is true.
        /// </summary>
        private bool      _isShowing;
        /// <summary>
        /// Kept so StopAndKill can stop a sequence that is still running.
        /// </summary>
        private Coroutine _activeSequence;

        private void Awake()
        {
            // The first instance is kept and any later duplicate destroys its own GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            EnsureCanvasGroup();
            SetupButtons();
            // HideImmediate writes to _canvasGroup, so EnsureCanvasGroup has to run before it.
            HideImmediate();
        }

        private void OnDestroy()
        {
            // Kills every tween whose id is this GameObject so none keeps running after the screen
            // is gone.
            DOTween.Kill(gameObject);
            if (Instance == this) Instance = null;
        }

        private void EnsureCanvasGroup()
        {
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        private void SetupButtons()
        {
            // Null-conditional calls skip any button that was not assigned.
            _playAgainButton?.onClick.AddListener(OnPlayAgain);
            _mainMenuButton?.onClick.AddListener(OnMainMenu);
        }

        public void ShowVictory(FinalStandings standings)
        {
            if (_isShowing) return;
            // Clears any coroutine or tagged tween left on this object before the new sequence
            // starts.
            StopAndKill();
            _activeSequence = StartCoroutine(VictorySequence(standings));
        }

        public void ShowDefeat(FinalStandings standings, int playerPlacement)
        {
            if (_isShowing) return;
            StopAndKill();
            _activeSequence = StartCoroutine(DefeatSequence(standings, playerPlacement));
        }

        /// <summary>
        /// The early return also keeps a repeated call while the screen is showing from crediting
        /// gold twice.
        /// </summary>
        public void ShowResult(FinalStandings standings)
        {
            if (_isShowing) return;

            if (standings != null && standings.Placements != null)
            {
                // Only the first human placement with a positive reward is credited, because the
                // loop breaks after it.
                foreach (var p in standings.Placements)
                {
                    if (p.Player != null && p.Player.IsHuman && p.Reward > 0)
                    {
                        SaveManager.Instance?.AddPersistentGold(p.Reward);
                        break;
                    }
                }
            }
            // The run is deleted even when standings are null.
            SaveManager.Instance?.DeleteCurrentRun();

            // Null standings, a null winner or a non-human winner all lead to the defeat path.
            // There the placement is 0 if no human is found.
            if (standings?.Winner?.IsHuman == true)
                ShowVictory(standings);
            else
                ShowDefeat(standings, FindHumanPlacement(standings));
        }

        public void HideImmediate()
        {
            StopAndKill();
            // With zero alpha and raycasts off, the hidden overlay does not block input to the UI
            // underneath.
            _canvasGroup.alpha          = 0f;
            _canvasGroup.interactable   = false;
            _canvasGroup.blocksRaycasts = false;
            _isShowing = false;
        }

        private IEnumerator VictorySequence(FinalStandings standings)
        {
            // StartCoroutine runs this part at once, so _isShowing is already true by the time
            // ShowVictory returns.
            _isShowing = true;
            PrepareVisuals(victory: true, defeat: false);

            SetText(_victoryTitleText,    "ui_match_victory_title".Loc(), _victoryColor);
            SetText(_victorySubtitleText, "ui_match_victory_sub".Loc());

            ResetStats();
            ClearStandings();

            yield return FadeIn();

            if (_victoryGlow != null)
            {
                _victoryGlow.gameObject.SetActive(true);
                _victoryGlow.color = Color.clear;
                // The glow rises from clear to 20% alpha over 0.3 s while the title is still
                // waiting to slam in.
                FadeImage(_victoryGlow, new Color(_victoryColor.r, _victoryColor.g, _victoryColor.b, 0.2f), 0.3f);
            }

            yield return Wait(0.15f);

            if (_victoryTitleText != null)
            {
                // The title starts at 4x scale and settles to 1x with an elastic ease over
                // _titleSlamDuration. FlashGlow starts in the same frame.
                _victoryTitleText.transform.localScale = Vector3.one * 4.0f;
                _victoryTitleText.transform.DOScale(1f, _titleSlamDuration).SetEase(Ease.OutElastic, 0.8f, 0.3f).SetLink(gameObject).SetId(gameObject);
                FlashGlow();
            }

            // The subtitle fades in at 40% of the slam; with the default 0.55 s that is 0.22 s
            // after the slam starts.
            yield return Wait(_titleSlamDuration * 0.4f);
            FadeTextIn(_victorySubtitleText, 0.3f);

            yield return Wait(0.25f);

            if (_victoryIcon != null)
            {
                _victoryIcon.transform.localScale = Vector3.zero;
                _victoryIcon.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack, 2f).SetLink(gameObject).SetId(gameObject);
            }

            yield return Wait(0.3f);
            // The pulse loops until StopAndKill, a button handler or OnDestroy kills it.
            StartGlowPulse();
            yield return CounterStats(standings);
            yield return PopulateStandings(standings);
            ShowButtons();
        }

        private IEnumerator DefeatSequence(FinalStandings standings, int placement)
        {
            _isShowing = true;
            PrepareVisuals(victory: false, defeat: true);

            SetText(_defeatTitleText,    "ui_match_defeat_title".Loc(), _defeatColor);
            SetText(_defeatSubtitleText, "ui_match_defeat_sub".Loc());

            // Loc is given the placement as an argument. A placement of 0 or less gives an empty
            // string and the placement color falls back to grey.
            if (_placementText != null)
            {
                _placementText.text  = placement > 0 ? "ui_match_placement".Loc(placement) : "";
                _placementText.color = PlacementColor(placement);
                // The text is set now but stays at zero alpha until the reveal step later in the
                // sequence.
                _placementText.alpha = 0f;
            }

            ResetStats();
            ClearStandings();

            yield return FadeIn();

            if (_defeatTitleText != null)
            {
                // The title shrinks from 1.6x to 1x over 0.35 s, then shakes for 0.2 s with
                // strength 5 and vibrato 18 before it settles.
                _defeatTitleText.transform.localScale = Vector3.one * 1.6f;
                DOTween.Sequence()
                    .Append(_defeatTitleText.transform.DOScale(1f, 0.35f).SetEase(Ease.OutQuad))
                    .Append(_defeatTitleText.transform.DOShakePosition(0.2f, 5f, 18, 90f, false, true, ShakeRandomnessMode.Harmonic))
                    .SetLink(gameObject).SetId(gameObject);
            }

            yield return Wait(0.45f);
            FadeTextIn(_defeatSubtitleText, 0.25f);
            yield return Wait(0.2f);

            // For a placement of 0 the text stays hidden and empty.
            if (_placementText != null && placement > 0)
            {
                _placementText.alpha = 1f;
                _placementText.transform.localScale = Vector3.zero;
                _placementText.transform.DOScale(1f, 0.4f).SetEase(Ease.OutBack, 1.5f).SetLink(gameObject).SetId(gameObject);
            }

            yield return Wait(0.4f);    
            yield return CounterStats(standings);
            yield return PopulateStandings(standings);
            ShowButtons();
        }

        private void PrepareVisuals(bool victory, bool defeat)
        {
            // The screen starts invisible and non-interactive. The buttons sit at zero scale until
            // PopButton grows them.
            _canvasGroup.alpha          = 0f;
            _canvasGroup.interactable   = false;
            _canvasGroup.blocksRaycasts = false;

            if (_victorySection != null) _victorySection.SetActive(victory);
            if (_defeatSection  != null) _defeatSection.SetActive(defeat);

            HideTransform(_playAgainButton?.transform);
            HideTransform(_mainMenuButton?.transform);
        }

        private IEnumerator FadeIn()
        {
            if (_backgroundOverlay != null)
            {
                // The overlay alpha goes to 0 first so its tween always starts from transparent.
                // Only the canvas fade is awaited, and both fades have the same duration.
                var c = _backgroundOverlay.color; c.a = 0f;
                _backgroundOverlay.color = c;
                DOTween.To(() => _backgroundOverlay.color.a,
                           a => { var c = _backgroundOverlay.color; c.a = a; _backgroundOverlay.color = c; },
                           0.92f, _bgFadeDuration).SetEase(Ease.OutQuad).SetLink(gameObject).SetId(gameObject);
            }

            yield return DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x,
                                    1f, _bgFadeDuration).SetEase(Ease.OutQuad).SetLink(gameObject).SetId(gameObject).WaitForCompletion();
            yield return Wait(0.15f);
        }

        private void ResetStats()
        {
            SetText(_roundsValueText, "0");
            SetText(_winsValueText,   "0");
            SetText(_lossesValueText, "0");
            // The row stays hidden until CounterStats scales it up.
            if (_statsRow != null) _statsRow.transform.localScale = Vector3.zero;
        }

        private IEnumerator CounterStats(FinalStandings standings)
        {
            // Wins and losses come from LobbyManager's human player, not from the standings. A
            // missing player or missing standings gives 0.
            var human  = LobbyManager.Instance?.HumanPlayer;
            int rounds = standings?.TotalRounds ?? 0;
            int wins   = human?.TotalWins      ?? 0;
            int losses = human?.TotalLosses    ?? 0;

            if (_statsRow != null)
                _statsRow.transform.DOScale(1f, 0.35f).SetEase(Ease.OutBack).SetLink(gameObject).SetId(gameObject);

            yield return Wait(0.3f);

            // The counters start 0.15 s apart. With the defaults the whole step takes 0.3 + 0.15 +
            // 0.15 + 0.7 = 1.3 s.
            AnimateCounter(_roundsValueText, rounds);
            yield return Wait(0.15f);
            AnimateCounter(_winsValueText, wins);
            yield return Wait(0.15f);
            AnimateCounter(_lossesValueText, losses);

            yield return Wait(_counterDuration);
        }

        private void AnimateCounter(TextMeshProUGUI text, int target)
        {
            if (text == null) return;
            // A zero target is written directly and no tween is created.
            if (target == 0) { text.text = "0"; return; }
            int val = 0;
            // Tweens a captured local integer and writes each step to the text. A target of 12
            // counts up from 0 to 12 over _counterDuration with an OutQuad ease.
            DOTween.To(() => val, x =>
            {
                val = x;
                if (text != null) text.text = x.ToString();
            }, target, _counterDuration).SetEase(Ease.OutQuad).SetLink(gameObject).SetId(gameObject);
        }

        private void ClearStandings()
        {
            if (_standingsContainer == null) return;
            // Destroy takes effect at the end of the frame. The new rows are only added after
            // FadeIn has yielded, so the old rows are gone by then.
            foreach (Transform child in _standingsContainer)
                Destroy(child.gameObject);
        }

        private IEnumerator PopulateStandings(FinalStandings standings)
        {
            // With no prefab, no container or no placements, the table stays empty and the
            // sequence moves on to the buttons.
            if (_standingRowPrefab == null || _standingsContainer == null) yield break;
            if (standings?.Placements == null || standings.Placements.Count == 0) yield break;

            for (int i = 0; i < standings.Placements.Count; i++)
            {
                var info   = standings.Placements[i];
                var go     = Instantiate(_standingRowPrefab, _standingsContainer);
                go.SetActive(true);
                ConfigureRow(go, info, i);

                // Each row gets a CanvasGroup if it lacks one so it can fade in as a whole.
                var cg = go.GetComponent<CanvasGroup>();
                if (cg == null) cg = go.AddComponent<CanvasGroup>();
                cg.alpha = 0f;

                // This fade is linked to the row, so destroying the row with ClearStandings also
                // ends the fade.
                DOTween.To(() => cg.alpha, x => cg.alpha = x, 1f, 0.2f)
                       .SetEase(Ease.OutQuad).SetLink(go);
                // Rows start _rowStagger apart. With eight rows and 0.06 s, the last row starts
                // 0.42 s after the first.
                yield return Wait(_rowStagger);
            }
        }

        private void ConfigureRow(GameObject row, PlacementInfo info, int index)
        {
            // Children are used by position: placement, name, win/loss record, then status. Any
            // child missing at the end is skipped, and a row with no text children is left
            // unchanged.
            var texts = row.GetComponentsInChildren<TextMeshProUGUI>();
            if (texts.Length == 0) return;

            bool isHuman     = info.Player?.IsHuman       ?? false;
            // A null player is shown as eliminated, with no wins or losses and the localized CPU
            // name.
            bool isEliminated = info.Player?.IsEliminated  ?? true;
            int  wins        = info.Player?.TotalWins      ?? 0;
            int  losses      = info.Player?.TotalLosses    ?? 0;
            string name      = info.Player?.PlayerName     ?? "ui_match_cpu".Loc();

            // Placement 5 becomes "5o"; the listed cases give the same text as the default branch.
            string placeStr = info.Placement switch { 1 => "1o", 2 => "2o", 3 => "3o", _ => $"{info.Placement}o" };
            texts[0].text  = placeStr;
            texts[0].color = PlacementColor(info.Placement);

            if (texts.Length >= 2)
            {
                texts[1].text  = isHuman ? $"> {name} <" : name;
                texts[1].color = isHuman ? _humanRowColor
                                : isEliminated ? _eliminatedRowColor : _normalRowColor;
                if (isHuman) texts[1].fontStyle = FontStyles.Bold;
            }

            if (texts.Length >= 3)
            {
                // The record uses TextMeshPro color tags, so rich text is switched on for this
                // child.
                texts[2].text    = $"<color=#77dd77>W{wins}</color> <color=#dd7777>L{losses}</color>";
                texts[2].richText = true;
            }

            if (texts.Length >= 4)
            {
                // The winner shows their reward, or a winner label if the reward is 0. An
                // eliminated player with Reward 30 and EliminatedAtRound 7 gets "+30g  " followed
                // by the localized round text. Anyone else shows their reward or a still-playing
                // label.
                if (info.Placement == 1)
                {
                    texts[3].text  = info.Reward > 0 ? $"+{info.Reward}g" : "ui_match_winner".Loc();
                    texts[3].color = PlacementColor(1);
                }
                else if (info.EliminatedAtRound > 0)
                {
                    string goldStr = info.Reward > 0 ? $"+{info.Reward}g  " : "";
                    texts[3].text  = goldStr + "ui_match_round".Loc(info.EliminatedAtRound);
                    texts[3].color = _eliminatedRowColor;
                }
                else
                {
                    texts[3].text  = info.Reward > 0 ? $"+{info.Reward}g" : "ui_match_playing".Loc();
                    texts[3].color = _normalRowColor;
                }
            }

            if (isHuman)
            {
                // The human's row background gets the human color at 10% alpha.
                var bg = row.GetComponent<Image>();
                if (bg != null)
                    bg.color = new Color(_humanRowColor.r, _humanRowColor.g, _humanRowColor.b, 0.10f);
            }
        }

        /// <summary>
        /// Placements 1 to 3 get distinct colors; 0, negative values and anything above 3 get grey.
        /// </summary>
        private Color PlacementColor(int p) => p switch
        {
            1 => new Color(1f,   0.85f, 0.10f),
            2 => new Color(0.72f, 0.72f, 0.80f),
            3 => new Color(0.78f, 0.52f, 0.22f),
            _ => new Color(0.52f, 0.52f, 0.58f),
        };

        private void ShowButtons()
        {
            // Input opens only here, at the end of the sequence, after the standings have been
            // filled in.
            _canvasGroup.interactable   = true;
            _canvasGroup.blocksRaycasts = true;
            PopButton(_playAgainButton, 0f);
            PopButton(_mainMenuButton,  0.1f);
        }

        private void PopButton(Button btn, float delay)
        {
            if (btn == null) return;
            var cg = btn.GetComponent<CanvasGroup>();
            if (cg == null) cg = btn.gameObject.AddComponent<CanvasGroup>();
            // The button starts transparent and at 0.6x scale before its reveal.
            cg.alpha = 0f;
            btn.transform.localScale = Vector3.one * 0.6f;

            // Fades the button to full alpha in 0.2 s and scales it to 1x in 0.25 s after the
            // given delay.
            DOTween.Sequence()
                .AppendInterval(delay)
                .Join(DOTween.To(() => cg.alpha, a => cg.alpha = a, 1f, 0.2f))
                .Join(btn.transform.DOScale(1f, 0.25f).SetEase(Ease.OutBack))
                .SetLink(gameObject).SetId(gameObject);
        }

        private void OnPlayAgain()
        {
            // Time.timeScale and the pause state are reset before the restart so the new match
            // does not start frozen.
            DOTween.Kill(gameObject);
            Time.timeScale = 1f; 
            PauseManager.Instance?.ForceResume(); 
            GameLoopManager.Instance?.RestartMatch();
        }

        private void OnMainMenu()
        {
            DOTween.Kill(gameObject);
            // HideImmediate stops the sequence and hides the overlay before the scene change.
            HideImmediate();
            Time.timeScale = 1f;
            PauseManager.Instance?.ForceResume();
            if (!string.IsNullOrEmpty(_mainMenuSceneName)) 
            {
                // The scene loads through LoadingManager when it exists, passing true. Without it,
                // a plain SceneManager load is used and a warning is logged.
                if (LoadingManager.Instance != null)
                {
                    LoadingManager.Instance.LoadScene(_mainMenuSceneName, true);
                }
                else
                {
                    Debug.LogWarning("[MatchEndScreen] LoadingManager nao encontrado. Usando SceneManager basico.");
                    UnityEngine.SceneManagement.SceneManager.LoadScene(_mainMenuSceneName); 
                }
            }
            else
            {
                Debug.LogError("[MatchEndScreen] O nome da cena principal esta vazio no Inspector!");
            }
        }

        private void FlashGlow()
        {
            if (_victoryGlow == null) return;
            // The glow jumps to 50% alpha in 0.12 s, then eases down to 15% over 0.3 s.
            DOTween.Sequence()
                .Append(FadeImage(_victoryGlow, new Color(_victoryColor.r, _victoryColor.g, _victoryColor.b, 0.5f), 0.12f))
                .Append(FadeImage(_victoryGlow, new Color(_victoryColor.r, _victoryColor.g, _victoryColor.b, 0.15f), 0.30f))
                .SetLink(gameObject).SetId(gameObject);
        }

        private void StartGlowPulse()
        {
            if (_victoryGlow == null) return;
            // The glow swings between 30% and 6% alpha with 1.1 s per half and loops with no end.
            DOTween.Sequence()
                .Append(FadeImage(_victoryGlow, new Color(_victoryColor.r, _victoryColor.g, _victoryColor.b, 0.30f), 1.1f).SetEase(Ease.InOutSine))
                .Append(FadeImage(_victoryGlow, new Color(_victoryColor.r, _victoryColor.g, _victoryColor.b, 0.06f), 1.1f).SetEase(Ease.InOutSine))
                .SetLoops(-1).SetLink(gameObject).SetId(gameObject);
        }

        private void FadeTextIn(TextMeshProUGUI text, float duration)
        {
            if (text == null) return;
            // Alpha is reset to 0 first so the fade always starts from transparent.
            text.alpha = 0f;
            DOTween.To(() => text.alpha, x => text.alpha = x, 1f, duration)
                   .SetEase(Ease.OutQuad).SetLink(gameObject).SetId(gameObject);
        }

        public void Hide()
        {
            // Does nothing unless the screen is showing. The flag clears only when the 0.3 s
            // fade-out completes, so Show calls during the fade are still ignored.
            if (!_isShowing) return;
            StopAndKill();
            DOTween.To(() => _canvasGroup.alpha, x => _canvasGroup.alpha = x, 0f, 0.3f)
                   .SetEase(Ease.InQuad).SetLink(gameObject).SetId(gameObject)
                   .OnComplete(() =>
                   {
                       _canvasGroup.interactable   = false;
                       _canvasGroup.blocksRaycasts = false;
                       _isShowing = false;
                   });
        }

        private void SetText(TextMeshProUGUI t, string text, Color? color = null)
        {
            if (t == null) return;
            t.text = text;
            if (color.HasValue) t.color = color.Value;
        }

        private Tween FadeImage(Image img, Color target, float dur)
            => DOTween.To(() => img.color, x => img.color = x, target, dur).SetLink(gameObject).SetId(gameObject);

        private void HideTransform(Transform t) { if (t != null) t.localScale = Vector3.zero; }

        /// <summary>
        /// WaitForSeconds uses scaled time, so the sequence waits longer or shorter as
        /// Time.timeScale changes.
        /// </summary>
        private WaitForSeconds Wait(float s) => new WaitForSeconds(s);

        /// <summary>
        /// Returns the Placement value of the first human found, not its list index, or 0 when
        /// there is none.
        /// </summary>
        private int FindHumanPlacement(FinalStandings standings)
        {
            if (standings?.Placements == null) return 0;
            for (int i = 0; i < standings.Placements.Count; i++)
                if (standings.Placements[i].Player?.IsHuman == true)
                    return standings.Placements[i].Placement;
            return 0;
        }

        private void StopAndKill()
        {
            // The coroutine is stopped before its tweens are killed, so it cannot start new tweens
            // after the kill.
            if (_activeSequence != null) { StopCoroutine(_activeSequence); _activeSequence = null; }
            DOTween.Kill(gameObject);
        }
    }
}
