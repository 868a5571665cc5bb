/*
 * Fills one match-history row from a MatchHistoryEntry: result label and color, play time, wave
 * count, timestamp, level name, advisor portrait and one mini icon per unit. For ranked matches it
 * also shows the RP change and the rank icon. Setup looks each id up in the databases the list
 * panel passes in. Any database or UI reference left null just skips its step, leaving the
 * prefab's default in place. Setup clears the team icons and button listeners it added earlier, so
 * a row can be set up again for another entry.
 */
using Forge.Core.Data;
using Forge.Core.Data.HonorMode;
using Forge.Core.Localization;
using Forge.Core.Data.Online;
using Forge.Core.Systems.Online;
using Forge.View.UI.Juice;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Represents a single Match History entry row in the Hall of Records list.
    /// Populates match results, level details, advisor portrait, and unit squad icons.
    /// </summary>
    public class MatchHistoryRowUI : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private Image _resultColorBar;
        [SerializeField] private Image _imgAdvisorPortrait;
        [SerializeField] private TextMeshProUGUI _txtResult;
        [SerializeField] private TextMeshProUGUI _txtLevelName;
        [SerializeField] private TextMeshProUGUI _txtRounds;
        [SerializeField] private TextMeshProUGUI _txtTime;
        [SerializeField] private TextMeshProUGUI _txtTimestamp;
        
        [Header("Team Container")]
        [SerializeField] private Transform _teamMiniIconsContainer;
        [SerializeField] private Image _miniUnitIconPrefab;
        
        [Header("Ranked Info")]
        [SerializeField] private GameObject _rankedBadgeContainer;
        [SerializeField] private TextMeshProUGUI _txtRPDelta;
        [SerializeField] private Image _imgRankIcon;

        [Header("Click Area")]
        [SerializeField] private UIJuiceButton _clickArea;

        /// <summary>
        /// Shared by the result bar and the RP delta text, so gains read in victory green and
        /// losses in defeat red.
        /// </summary>
        private static readonly Color ColorVictory = new Color(0.15f, 0.6f, 0.35f, 0.9f);
        private static readonly Color ColorDefeat = new Color(0.65f, 0.15f, 0.15f, 0.9f);

        public void Setup(MatchHistoryEntry entry, AdvisorDatabaseSO advisorDB, CreatureDatabaseSO creatureDB, HonorLevelDatabaseSO levelDB, RankSystemConfigSO rankDB, System.Action<MatchHistoryEntry> onClick)
        {
            // A null entry leaves the row exactly as instantiated.
            if (entry == null) return;

            // 1. Result & Colors
            if (_resultColorBar != null)
                _resultColorBar.color = entry.IsVictory ? ColorVictory : ColorDefeat;

            if (_txtResult != null)
                _txtResult.text = (entry.IsVictory ? "ui_history_row_victory" : "ui_history_row_defeat").Loc();

            // 2. Time formating
            if (_txtTime != null)
            {
                // Splits the seconds into whole minutes and leftover seconds, both floored: 125.7
                // gives 2 and 5, shown as "2m 5s".
                int minutes = Mathf.FloorToInt(entry.PlayTime / 60f);
                int seconds = Mathf.FloorToInt(entry.PlayTime % 60f);
                _txtTime.text = string.Format("{0}m {1}s", minutes, seconds);
            }

            // 3. Wave info
            if (_txtRounds != null)
                _txtRounds.text = "ui_history_wave_count".Loc(entry.WavesPlayed);

            // 4. Timestamp
            if (_txtTimestamp != null)
            {
                System.DateTime dt;
                // Values above the threshold take the file-time route. Unix seconds for
                // present-day times, around 1,700,000,000, sit far below it, while file times
                // count 100-nanosecond ticks and are far larger. An unconvertible file time falls
                // back to the current time.
                if (entry.TimestampUnix > 30000000000L)
                {
                    // Legacy records stored as file time
                    try { dt = System.DateTime.FromFileTimeUtc(entry.TimestampUnix).ToLocalTime(); }
                    catch { dt = System.DateTime.Now; }
                }
                else
                {
                    dt = System.DateTimeOffset.FromUnixTimeSeconds(entry.TimestampUnix).LocalDateTime;
                }
                // "/" in this custom format becomes the current culture's date separator, and the
                // time shown is local.
                _txtTimestamp.text = dt.ToString("dd/MM/yy HH:mm");
            }

            // 5. Level Name
            if (_txtLevelName != null)
            {
                if (levelDB != null)
                {
                    // Without a matching level, or without a database, the row shows "Level " plus
                    // the raw index.
                    var level = levelDB.GetLevelSafe(entry.HonorLevelIndex);
                    _txtLevelName.text = level != null 
                        ? level.LevelNameLocKey.LocOrDefault(level.LevelName) 
                        : $"Level {entry.HonorLevelIndex}";
                }
                else
                {
                    _txtLevelName.text = $"Level {entry.HonorLevelIndex}";
                }
            }

            // 6. Advisor Portrait
            if (_imgAdvisorPortrait != null && advisorDB != null)
            {
                var advisor = advisorDB.GetAdvisorById(entry.AdvisorId);
                // If the advisor or its portrait is missing, the prefab's portrait sprite stays.
                if (advisor != null && advisor.Portrait != null)
                {
                    _imgAdvisorPortrait.sprite = advisor.Portrait;
                }
            }

            // 7. Squad mini-icons
            if (_teamMiniIconsContainer != null && _miniUnitIconPrefab != null)
            {
                // Clears icons from any earlier Setup so a reused row does not accumulate them.
                foreach (Transform child in _teamMiniIconsContainer) Destroy(child.gameObject);
                foreach (var unit in entry.Units)
                {
                    var spawnedIcon = Instantiate(_miniUnitIconPrefab, _teamMiniIconsContainer);
                    if (creatureDB != null)
                    {
                        // Matches each creature asset's name against the unit's stats id, with one
                        // linear search per unit; when nothing matches, the icon keeps the
                        // prefab's sprite.
                        var stats = creatureDB.AllCreatures?.FirstOrDefault(c => c.name == unit.UnitStatsId);
                        if (stats != null)
                        {
                            spawnedIcon.sprite = stats.UnitSprite;
                        }
                    }
                }
            }

            // 8. Ranked Info
            if (entry.IsRanked && _rankedBadgeContainer != null)
            {
                _rankedBadgeContainer.SetActive(true);
                if (_txtRPDelta != null)
                {
                    // Zero counts as a gain, so an unchanged RP total gets the gain text and green
                    // color.
                    if (entry.RankedRPDelta >= 0)
                    {
                        _txtRPDelta.text = "ui_history_rp_gain".Loc(entry.RankedRPDelta);
                        _txtRPDelta.color = ColorVictory;
                    }
                    else
                    {
                        _txtRPDelta.text = "ui_history_rp_loss".Loc(entry.RankedRPDelta);
                        _txtRPDelta.color = ColorDefeat;
                    }
                }
                
                if (_imgRankIcon != null && rankDB != null)
                {
                    // Display the rank tier after match
                    var tierDef = rankDB.GetTierDef((RankTier)entry.RankedTierAfter);
                    if (tierDef != null)
                    {
                        _imgRankIcon.sprite = tierDef.TierIcon;
                    }
                }
            }
            else if (_rankedBadgeContainer != null)
            {
                // Non-ranked entries hide the badge, which matters when the row previously showed
                // a ranked match.
                _rankedBadgeContainer.SetActive(false);
            }

            // 9. Click Action binding
            if (_clickArea != null && _clickArea.TryGetComponent<Button>(out var btn))
            {
                // Clearing first keeps a reused row from also invoking a previous entry's
                // callback; if the click area has no Button, the row gets no click handling.
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => onClick?.Invoke(entry));
            }
        }
    }
}
