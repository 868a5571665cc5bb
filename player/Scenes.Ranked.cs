// Ranked: the persistent ranked systems and the hub's Ranked sub-tab (MainMenu scene), the ranked match's screens (Gameplay scene).
using System.Reflection;
using Forge.Core.Data.Online;
using Forge.Core.Systems.MatchLobby;
using Forge.Core.Systems.Online;
using Forge.View.UI.Menus;
using UnityEngine;

namespace Forge.Player
{
    public static partial class Scenes
    {
        static void RankedSystems()
        {
            // ═══ Persistent (DontDestroyOnLoad): identity, progression and the match carry on into the Gameplay scene ═══
            Root<RankedIdentityController>("RankedIdentityController");
            Root<RankedProgressionSystem>("RankedProgressionSystem");
            Root<RankedMatchManager>("RankedMatchManager");
        }

        /// <summary>The hub's Ranked sub-tab (disclaimer, registration, icon pick, standing, Find Match) and the leaderboard over the hub.</summary>
        static void RankedTab(GameObject canvas, LobbyPanelUI lobby)
        {
            var ranked = View(lobby.gameObject, "Views/MainMenu/Ranked");
            Set(lobby, "_rankSystemConfig", Asset<RankSystemConfigSO>("RankSystemConfig"));
            Set(lobby, "_rankedLeaderboardPanel", Find<Forge.View.UI.Online.RankedLeaderboardUI>(View(canvas, "Views/MainMenu/RankedLeaderboard"), null));
            foreach (var (field, path) in new[] { ("_rankedTabContainer", "Tab"), ("_rankedMainHubContainer", "Tab/Hub"), ("_txtRankedPlayerName", "Tab/Hub/RankedName"),
                         ("_txtRPDiff", "Tab/Hub/RPChange"), ("_txtRankedCoins", "Tab/Hub/Coins"), ("_btnPlayRanked", "Tab/Hub/FindMatchButton"),
                         ("_txtPlayRankedBtn", "Tab/Hub/FindMatchButton/Text"), ("_btnLeaderboard", "Tab/Hub/LeaderboardButton"),
                         ("_imgCurrentRank", "Tab/Hub/TierIcon"), ("_txtRankName", "Tab/Hub/TierName"), ("_rankedProgressBar", "Tab/Hub/TierProgress"), ("_txtRankPoints", "Tab/Hub/TierPoints"),
                         ("_rankedRegistrationPanel", "Tab/Registration"), ("_rankedDisclaimerPanel", "Disclaimer"), ("_iconSelectionPanel", "IconSelection") })
            {
                var type = typeof(LobbyPanelUI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).FieldType;
                var go = ranked.transform.Find(path).gameObject;
                Set(lobby, field, type == typeof(GameObject) ? go : (object)go.GetComponent(type));
            }
        }

        static void RankedScreens(GameObject canvas)
        {
            View(canvas, "Views/Gameplay/RankedMatchmakingOverlay");
            View(canvas, "Views/Gameplay/RankedResult");
        }
    }
}
