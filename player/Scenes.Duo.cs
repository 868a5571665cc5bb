// Duo co-op: the persistent lobby manager and the Duo panel of the hub's Ranked sub-tab (MainMenu scene); the Duo match's
// systems and the Honor HUD that shows the Duo parts in a Duo match (Gameplay scene, inert in other matches).
using Forge.Core.Systems.Online;
using Forge.View.UI.Menus;
using UnityEngine;

namespace Forge.Player
{
    public static partial class Scenes
    {
        static void DuoSystems()
        {
            Root<DuoLobbyManager>("DuoLobbyManager"); // persistent (DontDestroyOnLoad): the room carries on into the match
        }

        /// <summary>The Duo lobby panel inside the Ranked sub-tab's container: LobbyPanelUI shows it with the ranked hub.</summary>
        static void DuoLobby(LobbyPanelUI lobby)
        {
            View(lobby.transform.Find("Ranked/Tab").gameObject, "Views/MainMenu/DuoLobby");
        }

        static void DuoMatch(GameObject canvas)
        {
            Root<DuoCoopSystem>("DuoCoopSystem");
            Root<DuoCombatSyncManager>("DuoCombatSyncManager");
            View(canvas, "Views/Gameplay/HonorUI");
        }
    }
}
