/*
 * Plays an animated match summary for one MatchHistoryEntry: Show hides the listed scene objects,
 * activates the panel and runs the PlaySequence coroutine. That coroutine resets and fills the
 * header, sets the lobby background, then reveals the title, glow, advisor, team, stat counters,
 * MVP and buttons in timed steps. Unit icons, confetti and spotlights made during a showing are
 * tracked so the next showing can destroy them through ClearUnits. Hide stops the coroutine,
 * resets the environment and closes the panel before restoring the hidden objects. The screenshot
 * button hides both buttons for the captured frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Forge.Core.Data;
using Forge.Core.Data.HonorMode;
using Forge.Core.Data.Online;
using Forge.Core.Localization;
using Forge.Core.Systems.Online;
using Forge.View.Animation;
using Forge.View.UI.Cosmetics;
using Forge.View.UI.Juice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    public class HallOfFamePanelUI : MonoBehaviour
    {
        [Header("Juice Components")]
        [SerializeField] private UIJuicePanel _mainPanel;
        [SerializeField] private UIJuiceText _titleText;
        [SerializeField] private UIJuiceStaggerGroup _unitsStaggerGroup;

        [Header("Visibility Hooks")]
        [SerializeField] private GameObject[] _objectsToHide;

        [Header("Background & Effects")]
        [SerializeField] private Image _backgroundOverlay;
        [SerializeField] private Image _backgroundGlow;

        [Header("Header")]
        [SerializeField] private TextMeshProUGUI _txtLevelName;
        [SerializeField] private TextMeshProUGUI _txtDifficulty;
        [SerializeField] private TextMeshProUGUI _txtTimestamp;

        [Header("Advisor")]
        [SerializeField] private Image _advisorPortrait;
        [SerializeField] private TextMeshProUGUI _advisorNameText;

        [Header("Team")]
        [SerializeField] private Transform _unitsContainer;
        [SerializeField] private Image _unitIconPrefab;

        [Header("MVP")]
        [SerializeField] private GameObject _mvpContainer;
        [SerializeField] private Image _mvpPortrait;
        [SerializeField] private TextMeshProUGUI _mvpNameText;
        [SerializeField] private TextMeshProUGUI _mvpDamageText;

        [Header("Stats")]
        [SerializeField] private TextMeshProUGUI _txtWaves;
        [SerializeField] private TextMeshProUGUI _txtWins;
        [SerializeField] private TextMeshProUGUI _txtLosses;
        [SerializeField] private TextMeshProUGUI _txtKills;
        [SerializeField] private TextMeshProUGUI _txtTime;
        [SerializeField] private TextMeshProUGUI _txtDamage;

        [Header("Ranked")]
        [SerializeField] private GameObject _rankedInfoContainer;
        [SerializeField] private TextMeshProUGUI _txtRPDelta;
        [SerializeField] private Image _imgRankIconAfter;
        [SerializeField] private TextMeshProUGUI _txtRankNameAfter;

        [Header("Actions")]
        [SerializeField] private UIJuiceButton _btnClose;
        [SerializeField] private UIJuiceButton _btnScreenshot;

        [Header("Databases")]
        [SerializeField] private AdvisorDatabaseSO _advisorDatabase;
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;
        [SerializeField] private HonorLevelDatabaseSO _honorLevelDatabase;
        [SerializeField] private RankSystemConfigSO _rankSystemConfig;

        [Header("Environment")]
        [SerializeField] private LobbyEnvironmentManager _environmentManager;
        [SerializeField] private RankedConfigSO _rankedConfig;

        /// <summary>
        /// Handle of the running reveal sequence, kept so Show and Hide can stop it before it
        /// writes to a panel being replaced or closed.
        /// </summary>
        private Coroutine _sequenceCoroutine;
        /// <summary>
        /// Confetti pieces and spotlight beams created during a victory reveal; ClearUnits destroys
        /// whatever is still alive here at the start of the next showing.
        /// </summary>
        private List<GameObject> _spawnedEffects = new List<GameObject>();
        /// <summary>
        /// Spotlight rect transforms also held in _spawnedEffects; this list only keeps references
        /// and is cleared without destroying anything.
        /// </summary>
        private List<RectTransform> _spawnedSpotlights = new List<RectTransform>();

        /// <summary>
        /// Close and screenshot are wired through the Button component found on each juice button;
        /// if either button or its Button is absent, that action has no listener.
        /// </summary>
        private void Awake()
        {
            if (_btnClose != null)
            {
                _btnClose.GetComponent<Button>()?.onClick.AddListener(Hide);
            }

            if (_btnScreenshot != null)
            {
                _btnScreenshot.GetComponent<Button>()?.onClick.AddListener(TakeScreenshot);
            }
        }

        /// <summary>
        /// A null entry is ignored before any object is hidden, so a bad call leaves the current
        /// screen as it was.
        /// </summary>
        public void Show(MatchHistoryEntry entry)
        {
            if (entry == null) return;
            if (_objectsToHide != null)
            {
                foreach (var obj in _objectsToHide)
                {
                    if (obj != null) obj.SetActive(false);
                }
            }
            gameObject.SetActive(true);
            // Calling Show again while a reveal is running stops the old coroutine first, so two
            // sequences never fill the same fields at once.
            if (_sequenceCoroutine != null) StopCoroutine(_sequenceCoroutine);
            _sequenceCoroutine = StartCoroutine(PlaySequence(entry));
        }

        /// <summary>
        /// Hide can run mid-reveal; stopping the coroutine here keeps later steps from reactivating
        /// buttons or spawning effects after closing.
        /// </summary>
        public void Hide()
        {
            if (_sequenceCoroutine != null) StopCoroutine(_sequenceCoroutine);

            if (_environmentManager != null)
            {
                _environmentManager.ChangeToBaseEnvironment(instant: true);
            }

            if (_mainPanel != null)
            {
                _mainPanel.Close();
                // The 0.5 second delay lets the panel's close animation play before the object is
                // disabled; the true argument makes the delay ignore time scale, and the hidden
                // objects come back only after deactivation.
                DOVirtual.DelayedCall(0.5f, () =>
                {
                    gameObject.SetActive(false);
                    RestoreVisibility();
                }, true);
            }
            else
            {
                gameObject.SetActive(false);
                RestoreVisibility();
            }
        }

        private void RestoreVisibility()
        {
            if (_objectsToHide != null)
            {
                foreach (var obj in _objectsToHide)
                {
                    if (obj != null) obj.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order with waits between them: reset and fill the static data,
        /// switch the background and open the panel, wait 0.4s for the title, set the glow, wait
        /// 0.3s for advisor and team, wait 0.5s for the stat counters, then the MVP and the
        /// buttons.
        /// </summary>
        private IEnumerator PlaySequence(MatchHistoryEntry entry)
        {
            // Both background images start fully transparent so their later DOFade calls animate
            // in from nothing on every showing.
            if (_backgroundOverlay != null) _backgroundOverlay.color = new Color(0, 0, 0, 0);
            if (_backgroundGlow != null) _backgroundGlow.color = new Color(0, 0, 0, 0);

            if (_titleText != null)
            {
                // The title text is set without playing and kept hidden until the panel has had
                // time to open.
                _titleText.SetText(entry.IsVictory ? "ui_history_hall_of_fame_victory".Loc() : "ui_history_hall_of_fame_defeat".Loc(), false);
                _titleText.gameObject.SetActive(false);
            }

            if (_btnClose != null) _btnClose.gameObject.SetActive(false);
            if (_btnScreenshot != null) _btnScreenshot.gameObject.SetActive(false);

            // Stats, units and effects from a previous showing are cleared before the new entry's
            // data is written.
            ResetStats();
            ClearUnits();
            PopulateStaticInfo(entry);

            // Ranked matches use the ranked level's background; other matches look up the honor
            // level by index, and nothing changes if that lookup or the config is missing.
            if (_environmentManager != null)
            {
                if (entry.IsRanked)
                {
                    if (_rankedConfig != null && _rankedConfig.RankedLevel != null)
                    {
                        _environmentManager.ChangeEnvironment(_rankedConfig.RankedLevel.BackgroundPrefab, instant: true);
                    }
                }
                else
                {
                    HonorLevelConfigSO currentLevel = _honorLevelDatabase?.GetLevelSafe(entry.HonorLevelIndex);
                    if (currentLevel != null)
                    {
                        _environmentManager.ChangeEnvironment(currentLevel.BackgroundPrefab, instant: true);
                    }
                }
            }

            if (_backgroundOverlay != null)
            {
                _backgroundOverlay.DOFade(0.4f, 0.5f);
            }

            if (_mainPanel != null)
            {
                _mainPanel.Open();
            }

            // Gives the panel's open animation 0.4 seconds before the title appears.
            yield return new WaitForSeconds(0.4f);

            if (_titleText != null)
            {
                _titleText.gameObject.SetActive(true);
                _titleText.Play();
            }

            if (entry.IsVictory)
            {
                if (_backgroundGlow != null)
                {
                    // The glow gets a green tint with alpha 0, so the fade that follows raises
                    // only the alpha to 0.4 and keeps the hue; the defeat branch does the same
                    // with a red tint.
                    _backgroundGlow.color = new Color(0.15f, 0.6f, 0.35f, 0f);
                    _backgroundGlow.DOFade(0.4f, 0.5f);
                }
                SpawnVictoryConfetti();
                // One beam per team unit plus one, e.g. a five-unit team gets six spotlights.
                SpawnSpotlights(entry.Units.Count + 1);
            }
            else
            {
                if (_backgroundGlow != null)
                {
                    _backgroundGlow.color = new Color(0.65f, 0.15f, 0.15f, 0f);
                    _backgroundGlow.DOFade(0.4f, 0.5f);
                }
            }

            // The advisor and team pop in 0.3 seconds after the title and glow.
            yield return new WaitForSeconds(0.3f);
            PopulateAdvisor(entry);
            PopulateTeam(entry);

            yield return new WaitForSeconds(0.5f);

            // Yielding the nested coroutine waits only for its staggered start times; the counters
            // keep ticking afterwards, so the MVP appears while the damage counter is still
            // running.
            yield return AnimateStats(entry);
            PopulateMVP(entry);

            // The buttons are enabled only at the end so the panel cannot be closed or captured
            // before everything has been revealed.
            if (_btnClose != null)
            {
                _btnClose.gameObject.SetActive(true);
                _btnClose.PunchScale(-1f, 0.3f);
            }
            if (_btnScreenshot != null)
            {
                _btnScreenshot.gameObject.SetActive(true);
                _btnScreenshot.PunchScale(-1f, 0.3f);
            }
        }

        /// <summary>
        /// Fills text that needs no animation: level name, difficulty, match time and the ranked
        /// block. Each part is skipped when its text field or database is not assigned.
        /// </summary>
        private void PopulateStaticInfo(MatchHistoryEntry entry)
        {
            if (_txtLevelName != null && _honorLevelDatabase != null)
            {
                HonorLevelConfigSO level = _honorLevelDatabase.GetLevelSafe(entry.HonorLevelIndex);
                if (level != null)
                {
                    _txtLevelName.text = level.LevelNameLocKey.LocOrDefault(level.LevelName);
                }
                else
                {
                    _txtLevelName.text = $"Level {entry.HonorLevelIndex}";
                }
            }

            if (_txtDifficulty != null)
            {
                // Indices 0 to 2 map to localized difficulty names; any other value is shown raw,
                // e.g. 5 becomes "Diff. 5".
                string diffName = entry.DifficultyIndex switch
                {
                    0 => "ui_opt_honor_easy".Loc(),
                    1 => "ui_opt_honor_normal".Loc(),
                    2 => "ui_opt_honor_hard".Loc(),
                    _ => $"Diff. {entry.DifficultyIndex}"
                };
                _txtDifficulty.text = "ui_opt_honor_difficulty".Loc() + ": " + diffName;
            }

            if (_txtTimestamp != null)
            {
                // Timestamps above the threshold are read as Windows file time, and smaller values
                // as Unix seconds, both converted to local time, so either storage format displays
                // the same way.
                System.DateTime matchDate = entry.TimestampUnix > 30000000000L ? System.DateTime.FromFileTimeUtc(entry.TimestampUnix).ToLocalTime() : System.DateTimeOffset.FromUnixTimeSeconds(entry.TimestampUnix).LocalDateTime;
                _txtTimestamp.text = matchDate.ToString("dd/MM/yy HH:mm");
            }

            if (entry.IsRanked && _rankedInfoContainer != null)
            {
                _rankedInfoContainer.SetActive(true);
                if (_txtRPDelta != null)
                {
                    // A delta of zero counts as a gain and is shown in green; only negative deltas
                    // use the loss text and red color.
                    if (entry.RankedRPDelta >= 0)
                    {
                        _txtRPDelta.text = "ui_history_rp_gain".Loc(entry.RankedRPDelta);
                        _txtRPDelta.color = new Color(0.15f, 0.6f, 0.35f, 1f);
                    }
                    else
                    {
                        _txtRPDelta.text = "ui_history_rp_loss".Loc(entry.RankedRPDelta);
                        _txtRPDelta.color = new Color(0.65f, 0.15f, 0.15f, 1f);
                    }
                }

                if (_imgRankIconAfter != null && _rankSystemConfig != null)
                {
                    // The stored tier number is cast straight to RankTier; if the config has no
                    // definition for it, the icon and rank name keep their previous values.
                    RankTierDefinition tierDef = _rankSystemConfig.GetTierDef((RankTier)entry.RankedTierAfter);
                    if (tierDef != null)
                    {
                        _imgRankIconAfter.sprite = tierDef.TierIcon;
                        if (_txtRankNameAfter != null)
                        {
                            _txtRankNameAfter.text = tierDef.DisplayNameLocKey.Loc();
                        }
                    }
                }
            }
            else if (_rankedInfoContainer != null)
            {
                _rankedInfoContainer.SetActive(false);
            }
        }

        /// <summary>
        /// The portrait stays hidden (from ClearUnits) unless the advisor id resolves, so an
        /// unknown id leaves no stale portrait visible.
        /// </summary>
        private void PopulateAdvisor(MatchHistoryEntry entry)
        {
            if (_advisorPortrait != null && _advisorDatabase != null)
            {
                AdvisorSO advisor = _advisorDatabase.GetAdvisorById(entry.AdvisorId);
                if (advisor != null)
                {
                    _advisorPortrait.gameObject.SetActive(true);
                    _advisorPortrait.sprite = advisor.Portrait;
                    if (_advisorNameText != null)
                    {
                        _advisorNameText.text = advisor.LocalizedName;
                    }
                    // Scaling from zero to one with OutBack gives a small overshoot pop on each
                    // reveal.
                    _advisorPortrait.transform.localScale = Vector3.zero;
                    _advisorPortrait.transform.DOScale(1f, 0.4f).SetEase(Ease.OutBack);
                }
            }
        }

        /// <summary>
        /// Resets the per-showing visuals: hides the advisor, destroys the old unit icons and
        /// removes victory effects left by the previous entry.
        /// </summary>
        private void ClearUnits()
        {
            if (_advisorPortrait != null)
            {
                _advisorPortrait.gameObject.SetActive(false);
            }
            if (_advisorNameText != null)
            {
                _advisorNameText.text = "";
            }

            if (_unitsContainer != null)
            {
                // Destroy takes effect at the end of the frame, so removing children while
                // iterating the container does not disturb the loop.
                foreach (Transform child in _unitsContainer)
                {
                    Destroy(child.gameObject);
                }
            }

            // Limpa efeitos de vitória anteriores
            foreach (var eff in _spawnedEffects)
            {
                if (eff != null) Destroy(eff);
            }
            // Effects already destroyed by their own fade callback show as null and are skipped
            // above, so clearing here just drops the stale references.
            _spawnedEffects.Clear();
            _spawnedSpotlights.Clear();
        }

        /// <summary>
        /// Builds one icon per unit whose stats id matches a creature asset name; units with no
        /// match are skipped without an icon. Needs the container, prefab and creature database to
        /// be assigned.
        /// </summary>
        private void PopulateTeam(MatchHistoryEntry entry)
        {
            if (_unitsContainer == null || _unitIconPrefab == null || _creatureDatabase == null) return;

            HorizontalLayoutGroup layout = _unitsContainer.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
            {
                // Up to five units share a fixed overlap of -100; each extra unit tightens the
                // spacing by 40, e.g. seven units give -100 - 2 * 40 = -180.
                if (entry.Units.Count <= 5)
                {
                    layout.spacing = -100f;
                }
                else
                {
                    layout.spacing = -100f - (entry.Units.Count - 5) * 40f;
                }
            }

            // A sequence on unscaled time that chains each icon's scale tween, so icons pop in one
            // after another at 0.3 seconds each instead of all together.
            Sequence staggerSeq = DOTween.Sequence().SetUpdate(true);

            foreach (var unit in entry.Units)
            {
                // Creature lookup is a linear search by asset name, repeated for each unit; a null
                // creature list yields no match.
                UnitStatsSO stats = _creatureDatabase.AllCreatures?.FirstOrDefault(c => c.name == unit.UnitStatsId);
                if (stats != null)
                {
                    Image iconInst = Instantiate(_unitIconPrefab, _unitsContainer);
                    iconInst.sprite = stats.UnitSprite;
                    iconInst.gameObject.SetActive(true);
                    iconInst.preserveAspect = true;
                    iconInst.transform.localScale = Vector3.zero;
                    // Icons start at zero scale and only grow when their turn in the stagger
                    // sequence comes.
                    staggerSeq.Append(iconInst.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack));

                    // Bosses recebem Boss Shader próprio
                    if (stats.IsBoss)
                    {
                        // Bosses get their own shader whether or not they are shiny, and a shiny
                        // boss gets the shiny settings on that boss material; if the shader cannot
                        // be found, the icon keeps the prefab's material.
                        Shader bossShader = Shader.Find("UI/ProceduralBossUI");
                        if (bossShader != null)
                        {
                            Material mat = new Material(bossShader);
                            if (unit.IsShiny) ShinyVisualsUtility.ConfigureShinyMaterial(mat, stats);
                            iconInst.material = mat;
                        }
                    }
                    else if (unit.IsShiny)
                    {
                        // Shiny NÃO-boss recebe Shiny Shader regular
                        Shader shinyShader = Shader.Find("UI/ProceduralShinyUI");
                        if (shinyShader != null)
                        {
                            Material mat = new Material(shinyShader);
                            ShinyVisualsUtility.ConfigureShinyMaterial(mat, stats);
                            iconInst.material = mat;
                        }
                    }

                    // A cosmetic renderer is added only to units with an equipped cosmetic, using
                    // the unit's stored evolution stage cast to the enum.
                    if (!string.IsNullOrEmpty(unit.EquippedCosmeticId))
                    {
                        UICosmeticRenderer renderer = iconInst.gameObject.AddComponent<UICosmeticRenderer>();
                        renderer.ApplyCosmetics(stats, (Forge.Core.Enums.EvolutionStage)unit.EvolutionStage, overrideCosmeticIds: unit.EquippedCosmeticId);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the first unit flagged as MVP; with no flagged unit the MVP block is hidden. If
        /// the MVP's stats id does not resolve, the container is activated but none of its fields
        /// are refreshed.
        /// </summary>
        private void PopulateMVP(MatchHistoryEntry entry)
        {
            if (_mvpContainer == null || _creatureDatabase == null) return;
            // FirstOrDefault means that only the first flagged unit is shown when several are
            // marked as MVP.
            HistoryUnitEntry mvpUnit = entry.Units.FirstOrDefault(u => u.IsMVP);
            if (mvpUnit != null)
            {
                _mvpContainer.SetActive(true);
                UnitStatsSO stats = _creatureDatabase.AllCreatures?.FirstOrDefault(c => c.name == mvpUnit.UnitStatsId);
                if (stats != null)
                {
                    if (_mvpPortrait != null)
                    {
                        _mvpPortrait.sprite = stats.UnitSprite;

                        // Bosses recebem Boss Shader próprio
                        if (stats.IsBoss)
                        {
                            Shader bossShader = Shader.Find("UI/ProceduralBossUI");
                            if (bossShader != null)
                            {
                                Material mat = new Material(bossShader);
                                if (mvpUnit.IsShiny) ShinyVisualsUtility.ConfigureShinyMaterial(mat, stats);
                                _mvpPortrait.material = mat;
                            }
                        }
                        else if (mvpUnit.IsShiny)
                        {
                            // Shiny NÃO-boss recebe Shiny Shader regular
                            Shader shinyShader = Shader.Find("UI/ProceduralShinyUI");
                            if (shinyShader != null)
                            {
                                Material mat = new Material(shinyShader);
                                ShinyVisualsUtility.ConfigureShinyMaterial(mat, stats);
                                _mvpPortrait.material = mat;
                            }
                        }
                        else
                        {
                            // The portrait persists between showings, so a plain unit clears any
                            // boss or shiny material left from an earlier entry.
                            _mvpPortrait.material = null;
                        }

                        if (!string.IsNullOrEmpty(mvpUnit.EquippedCosmeticId))
                        {
                            // The same portrait object is reused on every showing, so an existing
                            // cosmetic renderer is fetched before one is added, which avoids
                            // stacking components.
                            UICosmeticRenderer renderer = _mvpPortrait.gameObject.GetComponent<UICosmeticRenderer>();
                            if (renderer == null) renderer = _mvpPortrait.gameObject.AddComponent<UICosmeticRenderer>();
                            renderer.ApplyCosmetics(stats, (Forge.Core.Enums.EvolutionStage)mvpUnit.EvolutionStage, overrideCosmeticIds: mvpUnit.EquippedCosmeticId);
                        }
                    }
                    if (_mvpNameText != null) _mvpNameText.text = stats.UnitName;
                    if (_mvpDamageText != null) _mvpDamageText.text = $"Dano: {Mathf.RoundToInt(mvpUnit.DamageDealt)}";
                    // The container is reset to zero scale each time so the elastic pop replays
                    // for every entry.
                    _mvpContainer.transform.localScale = Vector3.zero;
                    _mvpContainer.transform.DOScale(1f, 0.5f).SetEase(Ease.OutElastic);
                }
            }
            else
            {
                _mvpContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Writes zero values with the same labels the counters use, so fields do not flash the
        /// previous entry's numbers before the animation starts.
        /// </summary>
        private void ResetStats()
        {
            if (_txtWaves != null) _txtWaves.text = "ui_honor_stats_rounds".Loc() + " 0";
            if (_txtWins != null) _txtWins.text = "ui_honor_stats_victories".Loc() + " 0";
            if (_txtLosses != null) _txtLosses.text = "ui_honor_stats_defeats".Loc() + " 0";
            if (_txtKills != null) _txtKills.text = "ui_honor_stats_kills".Loc() + " 0";
            if (_txtTime != null) _txtTime.text = "ui_honor_stats_playtime".Loc() + " 0m 0s";
            if (_txtDamage != null) _txtDamage.text = "Dano: 0";
        }

        /// <summary>
        /// Starts each counter 0.1 seconds after the last for a cascading effect; playtime is
        /// written at once rather than counted.
        /// </summary>
        private IEnumerator AnimateStats(MatchHistoryEntry entry)
        {
            AnimateCounter(_txtWaves, entry.WavesPlayed, "ui_honor_stats_rounds".Loc());
            yield return new WaitForSeconds(0.1f);

            AnimateCounter(_txtWins, entry.RoundsWon, "ui_honor_stats_victories".Loc());
            yield return new WaitForSeconds(0.1f);

            AnimateCounter(_txtLosses, entry.RoundsLost, "ui_honor_stats_defeats".Loc());
            yield return new WaitForSeconds(0.1f);

            AnimateCounter(_txtKills, entry.TotalKills, "ui_honor_stats_kills".Loc());
            yield return new WaitForSeconds(0.1f);

            // Playtime in seconds is split into whole minutes and seconds, e.g. 125.7 gives 2m 5s.
            int minutes = Mathf.FloorToInt(entry.PlayTime / 60f);
            int seconds = Mathf.FloorToInt(entry.PlayTime % 60f);
            if (_txtTime != null)
            {
                _txtTime.text = $"{"ui_honor_stats_playtime".Loc()} {minutes}m {seconds}s";
            }
            yield return new WaitForSeconds(0.1f);

            // Damage is rounded to an int because the counter tweens integer values.
            AnimateCounter(_txtDamage, Mathf.RoundToInt(entry.TotalDamage), "Dano:");
        }

        /// <summary>
        /// Tweens a local integer from 0 to the target over 0.5 seconds and rewrites the label with
        /// the prefix at each step; a null text does nothing.
        /// </summary>
        private void AnimateCounter(TextMeshProUGUI text, int target, string prefix)
        {
            if (text == null) return;
            // The captured local holds the tween's current value; each counter call gets its own,
            // so concurrent counters do not interfere.
            int val = 0;
            DOTween.To(() => val, x => {
                val = x;
                if (text != null) text.text = $"{prefix} {x}";
            }, target, 0.5f).SetEase(Ease.OutQuad);
        }

        // ─── SCREENSHOT ─────────────────────────────────────────────────
        private void TakeScreenshot()
        {
            // Both buttons are hidden before capture so they do not appear in the saved image.
            if (_btnScreenshot != null) _btnScreenshot.gameObject.SetActive(false);
            if (_btnClose != null) _btnClose.gameObject.SetActive(false);

            StartCoroutine(CaptureScreenshotRoutine());
        }

        private IEnumerator CaptureScreenshotRoutine()
        {
            // Waiting for end of frame lets the frame render without the buttons before the
            // capture is requested.
            yield return new WaitForEndOfFrame();
            string dateTime = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string filename = $"Screenshot_HallOfFame_{dateTime}.png";
            UnityEngine.ScreenCapture.CaptureScreenshot(filename);
            Debug.Log($"<color=cyan>[HallOfFamePanelUI]</color> Screenshot salvo: {filename}");
            // The buttons stay hidden for half a second after the capture request, then return.
            yield return new WaitForSeconds(0.5f);

            if (_btnScreenshot != null) _btnScreenshot.gameObject.SetActive(true);
            if (_btnClose != null) _btnClose.gameObject.SetActive(true);
        }

        /// <summary>
        /// Spawns 80 colored squares along the top of the panel that fall, spin and fade out,
        /// destroying themselves once the fade completes.
        /// </summary>
        private void SpawnVictoryConfetti()
        {
            if (_mainPanel == null) return;

            Color[] colors = new Color[] { Color.yellow, Color.green, new Color(1f, 0.5f, 0f), Color.cyan, Color.magenta };

            // Each piece is also added to _spawnedEffects, so ClearUnits can remove any that are
            // still falling when the panel is reshown.
            for (int i = 0; i < 80; i++)
            {
                GameObject confObj = new GameObject("Confetti");
                _spawnedEffects.Add(confObj);
                confObj.transform.SetParent(_mainPanel.transform, false);

                Image img = confObj.AddComponent<Image>();
                img.color = colors[Random.Range(0, colors.Length)];

                RectTransform rt = confObj.GetComponent<RectTransform>();
                rt.sizeDelta = new Vector2(20f, 20f);
                // Pieces start on a horizontal band at y = 600, spread from -800 to 800.
                rt.anchoredPosition = new Vector2(Random.Range(-800f, 800f), 600f);

                // Angles between 200 and 340 degrees have negative sines, so every piece travels
                // downward, drifting left or right by up to 900 units.
                float angle = Random.Range(200f, 340f) * Mathf.Deg2Rad;
                float dist = Random.Range(300f, 900f);
                Vector2 targetPos = rt.anchoredPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist;

                float duration = Random.Range(2.5f, 4.5f);

                rt.DOAnchorPos(targetPos, duration).SetEase(Ease.OutQuad).SetUpdate(true);
                rt.DORotate(new Vector3(0, 0, Random.Range(-360f, 360f) * 8f), duration, RotateMode.FastBeyond360).SetUpdate(true);
                // The fade starts 0.3 seconds before the move ends, so each piece disappears
                // exactly as it lands and is then destroyed, e.g. a 3.0s fall starts fading at
                // 2.7s.
                img.DOFade(0f, 0.3f).SetDelay(duration - 0.3f).SetUpdate(true).OnComplete(() => Destroy(confObj));
            }
        }

        /// <summary>
        /// Creates swinging translucent beams hanging from above the panel, each tracked for
        /// cleanup and looping forever on unscaled time.
        /// </summary>
        private void SpawnSpotlights(int count)
        {
            if (_mainPanel == null) return;

            for (int i = 0; i < count; i++)
            {
                GameObject spotObj = new GameObject($"Spotlight_{i}");
                _spawnedEffects.Add(spotObj);
                spotObj.transform.SetParent(_mainPanel.transform, false);
                // Sibling index 2 puts each beam low in the panel's draw order, so siblings after
                // it render over it.
                spotObj.transform.SetSiblingIndex(2);

                Image img = spotObj.AddComponent<Image>();
                img.color = new Color(1f, 0.95f, 0.6f, 0.15f);

                RectTransform rt = spotObj.GetComponent<RectTransform>();
                _spawnedSpotlights.Add(rt);
                rt.sizeDelta = new Vector2(400f, 2500f);
                // The pivot at the top edge makes rotation swing the beam from its top like a
                // hanging lamp.
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(Random.Range(-500f, 500f), 1200f);

                float angleMin = Random.Range(-45f, -20f);
                float angleMax = Random.Range(20f, 45f);
                float swingDur = Random.Range(3f, 5f);

                // Each beam starts at its random left limit, then sweeps to a random right limit
                // and back.
                rt.localRotation = Quaternion.Euler(0, 0, angleMin);

                Sequence s = DOTween.Sequence().SetUpdate(true);
                s.Append(rt.DORotate(new Vector3(0, 0, angleMax), swingDur).SetEase(Ease.InOutSine));
                s.Append(rt.DORotate(new Vector3(0, 0, angleMin), swingDur).SetEase(Ease.InOutSine));
                // A loop count of -1 repeats the swing until the beam object is destroyed.
                s.SetLoops(-1, LoopType.Restart);

                // A zero-length fade sets alpha to 0 right away, so the beam then fades in from
                // invisible to 0.15 over one second.
                img.DOFade(0f, 0f);
                img.DOFade(0.15f, 1f).SetUpdate(true);
            }
        }
    }
}
