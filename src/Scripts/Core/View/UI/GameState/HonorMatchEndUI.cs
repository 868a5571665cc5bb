/*
 * Shows the end screen of an Honor run and closes the run. ShowDefeat and ShowVictory each build a
 * RunSummary from HonorRunStats, GameLoopManager, SaveManager, HonorLevelManager, HonorEventSystem
 * and SlotManager. Show then starts a coroutine that fills the texts, spawns team icons, fades the
 * CanvasGroup in and counts the stats up. Defeat finishes the run at once through FinishRun, which
 * writes the history entry, saves the profile and deletes the run save. Victory waits until the
 * Menu button to finish the run, so Continue can hand control back through the stored callback.
 * Every tween targets this gameObject and runs on unscaled time, so StopSequence can kill them all
 * and they still play while the game is paused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;
using Forge.View.UI.Demo;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Tela de fim da run de Honra.
    /// - ShowDefeat(): selos esgotados (ou wave final perdida). A run termina: vai para o histórico
    ///   do perfil (HonorMatchHistory) e o save da run é apagado. Botão: Menu.
    /// - ShowVictory(onContinue): wave de vitória vencida (a progressão já foi gravada pelo RoundOrchestrator).
    ///   Oferece Continuar (modo sem fim: chama onContinue) ou Menu (encerra a run como vitória).
    ///   Mostra o agradecimento da Demo quando for o caso.
    /// Chamada pelo RoundOrchestrator.ProcessHonorResult.
    /// </summary>
    public class HonorMatchEndUI : MonoBehaviour
    {
        /// <summary>
        /// Singleton: Awake destroys any later copy, and OnDestroy clears Instance only when it
        /// still points to this object.
        /// </summary>
        public static HonorMatchEndUI Instance { get; private set; }

        [Header("═══ ROOT ═══")]
        [SerializeField] private CanvasGroup _canvasGroup;

        [Header("═══ VICTORY ═══")]
        [SerializeField] private GameObject _victorySection;
        [SerializeField] private TextMeshProUGUI _victoryTitleText;
        [SerializeField] private TextMeshProUGUI _victorySubtitleText;

        [Header("═══ DEFEAT ═══")]
        [SerializeField] private GameObject _defeatSection;
        [SerializeField] private TextMeshProUGUI _defeatTitleText;
        [SerializeField] private TextMeshProUGUI _defeatSubtitleText;

        [Header("═══ RUN INFO ═══")]
        [SerializeField] private TextMeshProUGUI _levelNameText;
        [SerializeField] private TextMeshProUGUI _difficultyText;

        [Header("═══ STATS ═══")]
        [SerializeField] private TextMeshProUGUI _wavesText;
        [SerializeField] private TextMeshProUGUI _roundsWonText;
        [SerializeField] private TextMeshProUGUI _roundsLostText;
        [SerializeField] private TextMeshProUGUI _killsText;
        [SerializeField] private TextMeshProUGUI _damageText;
        [SerializeField] private TextMeshProUGUI _playTimeText;

        [Header("═══ TEAM ═══")]
        [SerializeField] private Transform _teamContainer;
        [SerializeField] private HonorMatchEndUnitIcon _unitIconPrefab;

        [Header("═══ BUTTONS ═══")]
        [SerializeField] private Button _continueButton;
        [SerializeField] private Button _mainMenuButton;

        [Header("═══ SCENES ═══")]
        [SerializeField] private string _mainMenuSceneName = "MainMenu";

        [Header("═══ COLORS ═══")]
        [SerializeField] private Color _victoryColor = new Color(1f, 0.85f, 0.10f);
        [SerializeField] private Color _defeatColor = new Color(0.75f, 0.25f, 0.25f);

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _fadeDuration = 0.4f;
        [SerializeField] private float _counterDuration = 0.7f;

        private const string LOG_PREFIX = "<color=#FFD700>[HonorMatchEndUI]</color>";

        /// <summary>
        /// Set by Show and cleared only by HideImmediate. While it is true, both ShowDefeat and
        /// ShowVictory return without doing anything.
        /// </summary>
        private bool _isShowing;
        private bool _isVictory;
        /// <summary>
        /// Guard that lets FinishRun write history and delete the save only once. ShowVictory
        /// resets it, but ShowDefeat does not.
        /// </summary>
        private bool _runFinished;
        /// <summary>
        /// Stored by ShowVictory. OnContinueClicked takes it and clears it, so the callback runs at
        /// most once.
        /// </summary>
        private Action _onContinue;
        /// <summary>
        /// Handle of the running ShowSequence. It is null when no sequence runs or after the
        /// sequence ends.
        /// </summary>
        private Coroutine _sequence;
        /// <summary>
        /// Icons made by PopulateTeam. The next PopulateTeam call destroys them first.
        /// </summary>
        private readonly List<GameObject> _spawnedIcons = new List<GameObject>();

        /// <summary>Resumo da run mostrado na tela e gravado no histórico.</summary>
        private class RunSummary
        {
            public int Waves;
            public int RoundsWon;
            public int RoundsLost;
            public int Kills;
            public float Damage;
            public float PlayTime;
            public string FormattedTime;
            public string LevelName;
            public string DifficultyName;
            /// <summary>
            /// One tuple per Player unit on the board: the entity, its total run damage from
            /// HonorRunStats, and whether it is the MVP.
            /// </summary>
            public readonly List<(UnitEntity unit, float damage, bool isMvp)> Units = new List<(UnitEntity, float, bool)>();
        }

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // HideImmediate and the fade need a non-null CanvasGroup. So the code takes the group
            // on this object, or adds one.
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();

            if (_continueButton != null) _continueButton.onClick.AddListener(OnContinueClicked);
            if (_mainMenuButton != null) _mainMenuButton.onClick.AddListener(OnMainMenuClicked);

            // Starts hidden and not blocking input. This must come after _canvasGroup is resolved.
            HideImmediate();
        }

        private void OnDestroy()
        {
            // Kills the fade and counter tweens, which all use SetTarget(gameObject).
            DOTween.Kill(gameObject);
            if (Instance == this) Instance = null;
        }

        // ═══════════════════════════════════════════════════════════
        // API
        // ═══════════════════════════════════════════════════════════

        /// <summary>Derrota: encerra a run (histórico + apaga o save) e mostra a tela.</summary>
        public void ShowDefeat()
        {
            if (_isShowing) return;

            _isVictory = false;
            _onContinue = null;

            // The summary is collected before FinishRun because CollectSummary reads the level
            // from save.CurrentRun, which FinishRun deletes.
            RunSummary summary = CollectSummary();
            // The history flag comes from HasAchievedVictory. So a player who beat the victory
            // wave, continued in endless mode and then lost is recorded as a victory. With no
            // HonorRunStats it is recorded as a defeat.
            bool achievedVictory = HonorRunStats.Instance != null && HonorRunStats.Instance.HasAchievedVictory;
            FinishRun(achievedVictory, summary);

            Debug.Log($"{LOG_PREFIX} Derrota na wave {summary.Waves} ({summary.RoundsWon}V/{summary.RoundsLost}D).");
            Show(summary);
        }

        /// <summary>Vitória: mostra a tela; Continuar chama <paramref name="onContinue"/>.</summary>
        public void ShowVictory(Action onContinue)
        {
            if (_isShowing) return;

            _isVictory = true;
            _onContinue = onContinue;
            // Keeps the run open so that Menu finishes it as a victory. Continue leaves the flag
            // false.
            _runFinished = false;

            RunSummary summary = CollectSummary();
            Debug.Log($"{LOG_PREFIX} Vitória na wave {summary.Waves}!");
            Show(summary);
        }

        /// <summary>
        /// Stops the sequence and its tweens, makes the screen transparent and ignore input, hides
        /// both sections and allows a new Show.
        /// </summary>
        private void HideImmediate()
        {
            StopSequence();
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
            if (_victorySection != null) _victorySection.SetActive(false);
            if (_defeatSection != null) _defeatSection.SetActive(false);
            _isShowing = false;
        }

        // ═══════════════════════════════════════════════════════════
        // EXIBIÇÃO
        // ═══════════════════════════════════════════════════════════

        private void Show(RunSummary summary)
        {
            _isShowing = true;
            // Stops any earlier coroutine and tweens so two sequences never write the same texts.
            StopSequence();
            _sequence = StartCoroutine(ShowSequence(summary));
        }

        private IEnumerator ShowSequence(RunSummary summary)
        {
            // Only the section that matches the result is active.
            if (_victorySection != null) _victorySection.SetActive(_isVictory);
            if (_defeatSection != null) _defeatSection.SetActive(!_isVictory);

            if (_isVictory)
            {
                SetText(_victoryTitleText, "ui_honor_end_victory_title".LocOrDefault("VITÓRIA!"), _victoryColor);
                SetText(_victorySubtitleText, "ui_honor_end_victory_sub".LocOrDefault("O mapa foi conquistado."));
            }
            else
            {
                SetText(_defeatTitleText, "ui_honor_end_defeat_title".LocOrDefault("DERROTA"), _defeatColor);
                SetText(_defeatSubtitleText, "ui_honor_end_defeat_sub".LocOrDefault("Seus selos de honra se esgotaram."));
            }

            SetText(_levelNameText, summary.LevelName);
            SetText(_difficultyText, summary.DifficultyName);
            SetText(_playTimeText, summary.FormattedTime);
            // Counters start at "0" so the fade-in shows zeros before they count up.
            SetText(_wavesText, "0");
            SetText(_roundsWonText, "0");
            SetText(_roundsLostText, "0");
            SetText(_killsText, "0");
            SetText(_damageText, "0");

            // Continue shows only on a victory that has a callback. ShowVictory(null) leaves just
            // the Menu button.
            SetButtonVisible(_continueButton, _isVictory && _onContinue != null);
            SetButtonVisible(_mainMenuButton, true);

            PopulateTeam(summary);

            // Fade da tela
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
            // Fades alpha to 1 on unscaled time, and the coroutine waits for it to complete before
            // starting the counters.
            yield return DOTween.To(() => _canvasGroup.alpha, a => _canvasGroup.alpha = a, 1f, _fadeDuration)
                .SetEase(Ease.OutQuad).SetUpdate(true).SetTarget(gameObject).SetLink(gameObject).WaitForCompletion();

            AnimateCounter(_wavesText, summary.Waves);
            AnimateCounter(_roundsWonText, summary.RoundsWon);
            AnimateCounter(_roundsLostText, summary.RoundsLost);
            AnimateCounter(_killsText, summary.Kills);
            // Damage is rounded for the counter, so 1234.6 shows as 1235.
            AnimateCounter(_damageText, Mathf.RoundToInt(summary.Damage));

            // A realtime wait of the same length as the counters, so it still ends when timeScale
            // is 0.
            yield return new WaitForSecondsRealtime(_counterDuration);

            // Only on victory, after the counters finish.
            if (_isVictory)
            {
                // Fim da Demo: painel de agradecimento por cima desta tela (uma vez por perfil)
                DemoThanksPanelUI.ShowIfNeeded(null);
            }

            // Clearing the handle stops StopSequence from stopping a coroutine that has already
            // ended.
            _sequence = null;
        }

        private void PopulateTeam(RunSummary summary)
        {
            // Removes icons left from an earlier Show.
            foreach (var icon in _spawnedIcons)
            {
                if (icon != null) Destroy(icon);
            }
            _spawnedIcons.Clear();

            // Without a container or a prefab, no icons are shown.
            if (_teamContainer == null || _unitIconPrefab == null) return;

            foreach (var (unit, damage, isMvp) in summary.Units)
            {
                if (unit == null || unit.Stats == null) continue;
                HonorMatchEndUnitIcon icon = Instantiate(_unitIconPrefab, _teamContainer);
                // Activated in case the prefab asset is saved inactive.
                icon.gameObject.SetActive(true);
                icon.Setup(unit.Stats, unit.CurrentStage, damage, isMvp, unit.IsShiny);
                _spawnedIcons.Add(icon.gameObject);
            }
        }

        private void AnimateCounter(TextMeshProUGUI text, int target)
        {
            if (text == null) return;
            // A target of zero or less is written directly with no tween, so -3 shows as "-3".
            if (target <= 0)
            {
                text.text = target.ToString();
                return;
            }

            // A local value read by the getter and written by the setter tweens from 0 to target
            // over _counterDuration, so a target of 12 shows rising whole numbers up to 12. The
            // setter checks text because the label can be destroyed mid-tween.
            int value = 0;
            DOTween.To(() => value, x =>
            {
                value = x;
                if (text != null) text.text = x.ToString();
            }, target, _counterDuration).SetEase(Ease.OutQuad).SetUpdate(true).SetTarget(gameObject).SetLink(gameObject);
        }

        // ═══════════════════════════════════════════════════════════
        // BOTÕES
        // ═══════════════════════════════════════════════════════════

        private void OnContinueClicked()
        {
            // Ignored after a defeat, even though the button is hidden then.
            if (!_isVictory) return;

            // The callback is taken and cleared before HideImmediate resets _isShowing, so a
            // repeated click cannot invoke it again.
            Action callback = _onContinue;
            _onContinue = null;
            HideImmediate();

            Debug.Log($"{LOG_PREFIX} Continuando a run após a vitória (modo sem fim).");
            callback?.Invoke();
        }

        private void OnMainMenuClicked()
        {
            // A victory that was not yet finished is recorded now with a fresh summary. After a
            // defeat _runFinished is already true, so this is skipped.
            if (_isVictory && !_runFinished)
            {
                FinishRun(true, CollectSummary());
            }

            StopSequence();
            // Restores normal time and unpauses before leaving the scene.
            Time.timeScale = 1f;
            PauseManager.Instance?.ForceResume();

            // Uses LoadingManager when one exists, otherwise loads the scene directly.
            if (LoadingManager.Instance != null)
                LoadingManager.Instance.LoadScene(_mainMenuSceneName);
            else
                UnityEngine.SceneManagement.SceneManager.LoadScene(_mainMenuSceneName);
        }

        // ═══════════════════════════════════════════════════════════
        // HISTÓRICO
        // ═══════════════════════════════════════════════════════════

        /// <summary>Encerra a run: para o timer, grava o histórico do perfil e apaga o save da run.</summary>
        private void FinishRun(bool victory, RunSummary summary)
        {
            // The flag is set before any work, so a repeated call returns even if SaveManager is
            // missing.
            if (_runFinished) return;
            _runFinished = true;

            // The timer stops even when nothing can be saved.
            HonorRunStats.Instance?.StopTimer();

            var save = SaveManager.Instance;
            // With no SaveManager there is no history and no deletion, but the run still counts as
            // finished.
            if (save == null) return;

            // The run can be null, in which case the level and difficulty indices fall back to 0.
            var run = save.CurrentRun;

            var profile = save.CurrentProfile;
            if (profile != null)
            {
                // IsRanked is always false here. AdvisorId is the current advisor's asset name, or
                // empty.
                var entry = new MatchHistoryEntry
                {
                    IsVictory = victory,
                    IsRanked = false,
                    AdvisorId = AdvisorManager.Instance != null && AdvisorManager.Instance.CurrentAdvisor != null
                        ? AdvisorManager.Instance.CurrentAdvisor.name
                        : string.Empty,
                    HonorLevelIndex = run != null ? run.CurrentHonorLevelIndex : 0,
                    DifficultyIndex = run != null ? run.CurrentDifficultyIndex : 0,
                    WavesPlayed = summary.Waves,
                    TotalKills = summary.Kills,
                    PlayTime = summary.PlayTime,
                    RoundsWon = summary.RoundsWon,
                    RoundsLost = summary.RoundsLost,
                    TotalDamage = summary.Damage,
                    TimestampUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    Units = new List<HistoryUnitEntry>()
                };

                foreach (var (unit, damage, isMvp) in summary.Units)
                {
                    // Skips units with no entity or no stats, the same filter PopulateTeam uses.
                    if (unit == null || unit.Stats == null) continue;
                    entry.Units.Add(new HistoryUnitEntry
                    {
                        UnitStatsId = unit.Stats.name,
                        SpeciesId = unit.SpeciesId,
                        EvolutionStage = (int)unit.CurrentStage,
                        IsShiny = unit.IsShiny,
                        IsMVP = isMvp,
                        DamageDealt = damage,
                        EquippedCosmeticId = unit.EquippedCosmeticId
                    });
                }

                if (profile.HonorMatchHistory == null) profile.HonorMatchHistory = new List<MatchHistoryEntry>();
                // Newest entry goes first, and trimming from the end drops the oldest. With a
                // limit of 20 and 21 entries, the last one is removed.
                profile.HonorMatchHistory.Insert(0, entry);
                while (profile.HonorMatchHistory.Count > ProfileSaveData.MaxMatchHistoryPerMode)
                {
                    profile.HonorMatchHistory.RemoveAt(profile.HonorMatchHistory.Count - 1);
                }

                save.SaveProfile(false);
            }

            // The run save is deleted even when there is no profile to record into.
            save.DeleteCurrentRun();
            Debug.Log($"{LOG_PREFIX} Run encerrada ({(victory ? "vitória" : "derrota")}) e gravada no histórico.");
        }

        private RunSummary CollectSummary()
        {
            // Defaults are the GameLoopManager wave (or 0) and "0m 0s" when HonorRunStats is
            // missing.
            var summary = new RunSummary
            {
                Waves = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 0,
                FormattedTime = "0m 0s"
            };

            var stats = HonorRunStats.Instance;
            if (stats != null)
            {
                summary.RoundsWon = stats.TotalRoundsWon;
                summary.RoundsLost = stats.TotalRoundsLost;
                summary.Kills = stats.TotalKills;
                summary.Damage = stats.TotalDamageDealt;
                summary.PlayTime = stats.PlayTime;
                summary.FormattedTime = stats.GetFormattedPlayTime();
            }

            // Mapa e dificuldade
            var save = SaveManager.Instance;
            var levels = HonorLevelManager.Instance != null ? HonorLevelManager.Instance.LevelDatabase : null;
            // The level name is set only when the save, the current run and the level database all
            // exist. Otherwise it stays null and SetText shows it empty.
            if (save != null && save.CurrentRun != null && levels != null)
            {
                var level = levels.GetLevelSafe(save.CurrentRun.CurrentHonorLevelIndex);
                if (level != null)
                {
                    // An empty localization key uses the raw LevelName. Otherwise the key is
                    // localized, with LevelName as the fallback.
                    summary.LevelName = string.IsNullOrEmpty(level.LevelNameLocKey)
                        ? level.LevelName
                        : level.LevelNameLocKey.LocOrDefault(level.LevelName);
                }
            }
            var difficulty = HonorEventSystem.Instance != null ? HonorEventSystem.Instance.CurrentDifficultyConfig : null;
            // The difficulty name is localized, or empty when there is no config.
            summary.DifficultyName = difficulty != null ? difficulty.DifficultyName.Loc() : string.Empty;

            // Time do jogador no tabuleiro, com dano da run e MVP
            UnitEntity mvp = null;
            // The MVP is the first item of GetMVP's tuple and is matched to units by reference.
            if (stats != null) mvp = stats.GetMVP().Item1;

            if (SlotManager.Instance != null)
            {
                foreach (var controller in SlotManager.Instance.GetAllUnits())
                {
                    UnitEntity unit = controller != null ? controller.UnitEntity : null;
                    // Only Player-team units that have stats enter the summary.
                    if (unit == null || unit.Stats == null || unit.Team != Team.Player) continue;

                    // Damage is 0 when there are no run stats.
                    float damage = stats != null ? stats.GetUnitTotalDamage(unit) : 0f;
                    summary.Units.Add((unit, damage, unit == mvp));
                }
            }

            return summary;
        }

        // ═══════════════════════════════════════════════════════════
        // HELPERS
        // ═══════════════════════════════════════════════════════════

        private void StopSequence()
        {
            if (_sequence != null)
            {
                StopCoroutine(_sequence);
                _sequence = null;
            }
            // Tweens are killed even when no coroutine is running.
            DOTween.Kill(gameObject);
        }

        private static void SetText(TextMeshProUGUI text, string value, Color? color = null)
        {
            if (text == null) return;
            // A null value becomes empty text, and the color changes only when one is passed.
            text.text = value ?? string.Empty;
            if (color.HasValue) text.color = color.Value;
        }

        private static void SetButtonVisible(Button button, bool visible)
        {
            if (button != null) button.gameObject.SetActive(visible);
        }
    }
}
