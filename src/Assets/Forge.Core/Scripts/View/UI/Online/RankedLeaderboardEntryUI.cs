/*
 * Fills one leaderboard row from a LeaderboardEntry: position with podium colour and badge, name
 * and profile icon, tier name, icon and colour from RankSystemConfigSO, RP, wins with win rate,
 * and a highlight for the local player. Bind is the only entry point; it writes each assigned
 * widget from the arguments alone, and a null entry leaves the row untouched. Icons are switched
 * on only when a sprite is found and are never switched off here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Forge.Core.Data.Online;
using Forge.Core.Localization;
using Forge.Core.Systems.Online;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Item visual do leaderboard de ranqueados.
    /// Exibe posição, nome, tier, RP, W/L e destaca o jogador local.
    /// </summary>
    public class RankedLeaderboardEntryUI : MonoBehaviour
    {
        [Header("Rank & Position")]
        [SerializeField] private TextMeshProUGUI _txtRankPosition;
        [SerializeField] private Image _imgPodiumBadge;
        [SerializeField] private Sprite _goldPodiumSprite;
        [SerializeField] private Sprite _silverPodiumSprite;
        [SerializeField] private Sprite _bronzePodiumSprite;

        [Header("Player Info")]
        [SerializeField] private TextMeshProUGUI _txtPlayerName;
        [SerializeField] private Image _imgProfileIcon;

        [Header("Tier & RP")]
        [SerializeField] private Image _imgTierIcon;
        [SerializeField] private TextMeshProUGUI _txtTierName;
        [SerializeField] private TextMeshProUGUI _txtRPValue;

        [Header("Stats")]
        [SerializeField] private TextMeshProUGUI _txtWinRate;

        [Header("Local Player Highlight")]
        [SerializeField] private GameObject _localPlayerHighlight;
        [SerializeField] private Image _backgroundImage;

        /// <summary>
        /// The two background colours are chosen by isLocalPlayer at the end of Bind.
        /// </summary>
        [SerializeField] private Color _defaultBgColor = new Color(0.12f, 0.12f, 0.15f, 0.9f);
        [SerializeField] private Color _localPlayerBgColor = new Color(0.18f, 0.28f, 0.45f, 0.95f);

        [Header("Podium Colors")]
        [SerializeField] private Color _goldColor = new Color(1f, 0.84f, 0f);
        [SerializeField] private Color _silverColor = new Color(0.85f, 0.85f, 0.9f);
        [SerializeField] private Color _bronzeColor = new Color(0.85f, 0.55f, 0.25f);
        /// <summary>
        /// Colour of the position text for every rank other than 1, 2 and 3.
        /// </summary>
        [SerializeField] private Color _normalRankColor = new Color(0.7f, 0.7f, 0.75f);

        /// <summary>
        /// Preenche este item com os dados de um <see cref="LeaderboardEntry"/> resolvido localmente. Destaca o item se for o jogador local.
        /// </summary>
        public void Bind(LeaderboardEntry entry, bool isLocalPlayer, RankSystemConfigSO rankSystem, Forge.Core.Data.ProfileIconDatabaseSO iconDatabase = null)
        {
            if (entry == null) return;

            // ==========================================
            // 1. Rank Position & Medal Badges
            // ==========================================
            if (_txtRankPosition != null)
            {
                _txtRankPosition.text = $"#{entry.Rank}";
                // Ranks 1, 2 and 3 get the podium colours; rank 7, for example, shows "#7" in
                // _normalRankColor.
                _txtRankPosition.color = entry.Rank switch
                {
                    1 => _goldColor,
                    2 => _silverColor,
                    3 => _bronzeColor,
                    _ => _normalRankColor
                };
            }

            if (_imgPodiumBadge != null)
            {
                // The badge appears only for ranks 1 to 3 whose sprite is assigned; every other
                // case hides it, including rank 1 with no gold sprite.
                if (entry.Rank == 1 && _goldPodiumSprite != null)
                {
                    _imgPodiumBadge.sprite = _goldPodiumSprite;
                    _imgPodiumBadge.gameObject.SetActive(true);
                }
                else if (entry.Rank == 2 && _silverPodiumSprite != null)
                {
                    _imgPodiumBadge.sprite = _silverPodiumSprite;
                    _imgPodiumBadge.gameObject.SetActive(true);
                }
                else if (entry.Rank == 3 && _bronzePodiumSprite != null)
                {
                    _imgPodiumBadge.sprite = _bronzePodiumSprite;
                    _imgPodiumBadge.gameObject.SetActive(true);
                }
                else
                {
                    _imgPodiumBadge.gameObject.SetActive(false);
                }
            }

            // ==========================================
            // 2. Player Identity (Name & Profile Icon)
            // ==========================================
            if (_txtPlayerName != null)
            {
                _txtPlayerName.text = entry.DisplayName;
                // The local player's name uses a fixed light cyan that is not exposed in the
                // inspector; all other names are white.
                _txtPlayerName.color = isLocalPlayer ? new Color(0.4f, 0.9f, 1f) : Color.white;
            }

            // The profile icon changes only when a database is passed, the entry has an icon id
            // and the lookup returns a sprite; otherwise the image keeps its earlier sprite and
            // active state.
            if (_imgProfileIcon != null && iconDatabase != null && !string.IsNullOrEmpty(entry.ProfileIconId))
            {
                var iconSprite = iconDatabase.GetIcon(entry.ProfileIconId);
                if (iconSprite != null)
                {
                    _imgProfileIcon.sprite = iconSprite;
                    _imgProfileIcon.gameObject.SetActive(true);
                }
            }

            // ==========================================
            // 3. Tier & RP Visuals (Dynamic from RankSystemConfig)
            // ==========================================
            var tierDef = rankSystem != null ? rankSystem.GetTierDef(entry.Tier) : null;

            if (_txtTierName != null)
            {
                // Falls back to the enum name when there is no config or no definition for the
                // tier.
                string tierName = tierDef != null ? tierDef.DisplayNameLocKey.Loc() : entry.Tier.ToString();
                _txtTierName.text = tierName;
                
                // The colour is set only when a tier definition exists, which also guarantees
                // rankSystem is non-null at the GetTierColor call; without a definition, the text
                // keeps its current colour.
                if (tierDef != null)
                {
                    _txtTierName.color = rankSystem.GetTierColor(entry.Tier);
                }
            }

            // The tier icon follows the same rule as the profile icon: it is set and shown when
            // available, and otherwise left as it was.
            if (_imgTierIcon != null && tierDef != null && tierDef.TierIcon != null)
            {
                _imgTierIcon.sprite = tierDef.TierIcon;
                _imgTierIcon.gameObject.SetActive(true);
            }

            if (_txtRPValue != null)
            {
                _txtRPValue.text = $"{entry.RP:N0} RP";
            }

            // ==========================================
            // 4. Win Rate Stats
            // ==========================================
            if (_txtWinRate != null)
            {
                // The rate is shown only after at least one match, so 7 wins with WinRate 58.3
                // renders "7V (58%)"; with no matches, only the win count appears.
                if (entry.TotalMatches > 0)
                    _txtWinRate.text = $"{entry.Wins}V ({entry.WinRate:F0}%)";
                else
                    _txtWinRate.text = $"{entry.Wins}V";
            }

            // ==========================================
            // 5. Local Player Highlighting
            // ==========================================
            if (_localPlayerHighlight != null)
                _localPlayerHighlight.SetActive(isLocalPlayer);

            // The highlight object and the background are set on every call, on or off, so neither
            // carries over from an earlier Bind.
            if (_backgroundImage != null)
                _backgroundImage.color = isLocalPlayer ? _localPlayerBgColor : _defaultBgColor;
        }
    }
}
