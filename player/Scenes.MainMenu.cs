// The MainMenu scene (the first): the persistent services, the menu's controller and its screens (title, profiles, lobby hub).
using Forge.Core.Audio;
using Forge.Core.Infrastructure.Cursor;
using Forge.Core.InputManagement;
using Forge.Core.Data;
using Forge.Core.Infrastructure.Modding;
using Forge.Core.Localization;
using Forge.Core.Logic;
using Forge.Core.Settings;
using Forge.Core.Systems;
using Forge.Core.Systems.Cosmetics;
using Forge.Core.Systems.GameState;
using Forge.Core.Data.Quests;
using Forge.View.UI.Menus;
using UnityEngine;

namespace Forge.Player
{
    public static partial class Scenes
    {
        static void MainMenu()
        {
            // ═══ Persistent services (DontDestroyOnLoad: they live on into the Gameplay scene) ═══
            Root<SaveManager>("SaveManager");
            // LocalizationManager on the settings' object: one persistent instance, in the saved language before a scene's UI reads the tables
            Set(Add<LocalizationManager>(Root<GameSettings>("GameSettings").gameObject), "_config", Asset<LocalizationConfig>("Config/LocalizationConfig"));
            Set(Root<AudioManager>("AudioManager"), "_showDebugLogs", true);   // its own switch: logs the playlists and sounds it plays
            Root<InputReader>("InputReader");
            Root<CursorManager>("CursorManager");
            JuiceSounds();
            Root<LoadingManager>("LoadingManager");
            Root<CosmeticManager>("CosmeticManager");
            Set(Root<QuestManager>("QuestManager"), "_questDatabase", Asset<QuestDatabaseSO>("Data/QuestDatabase"));
            // ═══ Scene services (one per scene) ═══
            Set(Root<SceneMusicStarter>("SceneMusicStarter"), "_sceneMusic", Asset<MusicPlaylistSO>("Audio/Music/MainMenu"));
            RankedSystems();
            // Mods: the manager and the asset swapper share one persistent object (ModManager moves itself to the root)
            var mods = Root<ModManager>("ModManager");
            Set(Add<AssetSwapper>(mods.gameObject), "_advisorDatabase", Asset<AdvisorDatabaseSO>("Data/AdvisorDatabase"));
            DuoSystems();

            // ═══ Screens ═══
            var canvas = Canvas();
            var controller = Root<MainMenuController>("MainMenuController");
            Set(controller, "_mainPanel", View(canvas, "Views/MainMenu/MainPanel").GetComponent<MainPanel>());
            Set(controller, "_profilePanel", View(canvas, "Views/MainMenu/ProfilePanel").GetComponent<ProfilePanel>());
            Set(controller, "_lobbyPanel", View(canvas, "Views/MainMenu/LobbyPanel").GetComponent<LobbyPanelUI>());
            var hubTabs = Find<LobbyPanelUI>(canvas, "LobbyPanel");
            Set(hubTabs, "_questTabContainer", View(hubTabs.gameObject, "Views/MainMenu/QuestsTab"));
            Set(hubTabs, "_cosmeticTabContainer", View(hubTabs.gameObject, "Views/MainMenu/CosmeticsTab"));
            Set(hubTabs, "_glossaryTabContainer", View(hubTabs.gameObject, "Views/MainMenu/GlossaryTab"));
            var tamers = View(hubTabs.gameObject, "Views/MainMenu/TamersTab");
            Set(hubTabs, "_tamerGlossaryContainer", tamers);
            Set(hubTabs, "_tamerGlossaryPanel", tamers.GetComponent<Forge.View.UI.Glossary.AdvisorGlossaryUI>());
            var synergies = View(hubTabs.gameObject, "Views/MainMenu/SynergiesTab");
            Set(hubTabs, "_synergyGlossaryContainer", synergies);
            Set(hubTabs, "_synergyGlossaryPanel", synergies.GetComponent<SynergyGlossaryPanel>());
            var history = View(hubTabs.gameObject, "Views/MainMenu/HistoryTab");
            Set(hubTabs, "_historyTabContainer", history);
            Set(hubTabs, "_matchHistoryPanel", history.GetComponent<MatchHistoryPanelUI>());
            View(canvas, "Views/MainMenu/GuidePanel");
            MainMenuVisuals(hubTabs);
            RankedTab(canvas, hubTabs);
            View(hubTabs.gameObject, "Views/MainMenu/Mods"); // the hub's Mods button, ModPanelUI and ModTemplateWizardUI
            DuoLobby(hubTabs);
            View(canvas, "Views/MainMenu/AutoSaveIndicator");
            View(canvas, "Views/MainMenu/OptionsMenu");
        }
    }
}
