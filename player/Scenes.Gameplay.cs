// The Gameplay scene: the match's systems, the board (bench slots, arena) and the screens.
using System.Linq;
using CraftCards;
using Forge.Core.Abilities;
using Forge.Core.Abilities.Debug;
using Forge.Core.Audio;
using Forge.Core.Data;
using Forge.Core.DebugTools;
using Forge.Core.Infrastructure.Cursor;
using Forge.Core.InputManagement;
using Forge.Core.Localization;
using Forge.Core.Logic;
using Forge.Core.Settings;
using Forge.Core.StatusEffects.VFX;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Combat.Formation;
using Forge.Core.Systems.Combat.MatchSystems;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.Synergy;
using Forge.Core.VFX;
using Forge.View.UI;
using Forge.View.UI.Core;
using Forge.View.UI.Shop;
using Forge.View.UI.Tutorial;
using Forge.View.VFX;
using UnityEngine;

namespace Forge.Player
{
    public static partial class Scenes
    {
        const int BenchSlots = 7;
        // Slots open at the start (BenchProgressionConfigSO, level 1); the others start locked (BenchSlot._startLocked)
        // until the game unlocks them (SlotManager.UnlockFirstNSlots: quest rewards, a restored run).
        const int UnlockedBenchSlots = 4;
        // Wider than a merge's reach (CardMergeController: 1.5 around the drop point, plus the unit's collider),
        // so that a card dropped on an empty slot is not taken as a merge with the unit beside it.
        const float BenchSlotSpacing = 2.2f;

        static void Gameplay()
        {
            // ═══ Persistent services (the menu scene also holds them; duplicates destroy themselves) ═══
            Root<SaveManager>("SaveManager");
            // LocalizationManager on the settings' object: one persistent instance, in the saved language before a scene's UI reads the tables
            Set(Add<LocalizationManager>(Root<GameSettings>("GameSettings").gameObject), "_config", Asset<LocalizationConfig>("Config/LocalizationConfig"));
            Set(Root<AudioManager>("AudioManager"), "_showDebugLogs", true);   // its own switch: logs the playlists and sounds it plays
            Root<InputReader>("InputReader");
            Root<CursorManager>("CursorManager");
            JuiceSounds();

            // ═══ Board ═══
            var ground = Root("Ground");
            ground.layer = LayerMask.NameToLayer("Ground");
            Add<BoxCollider>(ground).size = new Vector3(40f, 0.1f, 40f);
            var arenaCenter = Root("ArenaCenter").transform;
            arenaCenter.position = new Vector3(8.5f, 0f, 2f);   // x: where FormationSolver lines both armies up (FormationConfigSO.ArenaCenterX)
            var benchFocus = Root("BenchFocus").transform;
            benchFocus.position = new Vector3(0f, 0f, -5f);
            var bench = Root<SlotManager>("Bench");
            var slotPrefab = Asset<GameObject>("Prefabs/Bench/BenchSlot");
            for (int i = 0; i < BenchSlots; i++)
            {
                var slot = Object.Instantiate(slotPrefab, bench.transform, false);
                slot.name = "Slot" + i;
                slot.transform.localPosition = new Vector3((i - (BenchSlots - 1) / 2f) * BenchSlotSpacing, 0f, -5f);
                Set(slot.GetComponent<BenchSlot>(), "_startLocked", i >= UnlockedBenchSlots);
            }
            var unitPrefab = Asset<GameObject>("Prefabs/Units/Template_Unit2.5D");

            // ═══ Match systems ═══
            Set(Root<EvolutionSystemBootstrap>("EvolutionSystemBootstrap"), "_creatureDatabase", Asset<CreatureDatabaseSO>("Data/CreatureDatabase"));
            var loop = Root<GameLoopManager>("GameLoopManager");
            Set(loop, "_arenaCenterPoint", arenaCenter);
            Set(loop, "_benchFocusPoint", benchFocus);
            Root<BattleManager>("BattleManager");
            Root<CombatOrchestrator>("CombatOrchestrator");
            Root<StatusEffectSystem>("StatusEffectSystem");
            Root<AbilityExecutionSystem>("AbilityExecutionSystem");
            Root<ElementalDamageSystem>("ElementalDamageSystem");
            Root<EngagementManager>("EngagementManager");
            Root<ArenaBoundsManager>("ArenaBoundsManager");
            Set(Root<CurrencyManager>("CurrencyManager"), "_economyConfig", Asset<EconomyConfigSO>("Config/EconomyConfig"));
            Set(Root<ShopProgressionSystem>("ShopProgressionSystem"), "_config", Asset<ShopProgressionConfigSO>("Config/ShopProgressionConfig"));
            Root<ShopStateValidator>("ShopStateValidator");
            var shop = Root<ShopManager>("ShopManager");
            Root<BenchManager>("BenchManager");
            Set(Root<UnitSpawner>("UnitSpawner"), "_unitPrefab", unitPrefab);
            var hand = Root<PlayerHandController>("PlayerHandController");
            Root<CardMergeController>("CardMergeController");
            Root<InteractionSystem>("InteractionSystem");
            var synergyDatabase = Asset<SynergyDatabaseSO>("Data/SynergyDatabase");
            Set(Root<SynergyPoolController>("SynergyPoolController"), "_database", synergyDatabase);
            Set(Root<TeamSynergySystem>("TeamSynergySystem"), "_database", synergyDatabase);
            Root<SynergyBuffAnimator>("SynergyBuffAnimator");   // the battle intro's synergy buff sequence (BattleSequencer)
            Root<MasteryEffectHandler>("MasteryEffectHandler");
            Set(Root<AdvisorManager>("AdvisorManager"), "_advisorDatabase", Asset<AdvisorDatabaseSO>("Data/AdvisorDatabase"));
            Root<AdvisorPassivesController>("AdvisorPassivesController");
            Root<PlayerFormationManager>("PlayerFormationManager");
            Root<RunRestoreManager>("RunRestoreManager");
            Root<LobbySystemInitializer>("LobbySystemInitializer");
            Root<PauseManager>("PauseManager");
            var gamepadFocus = Root<GamepadFocusController>("GamepadFocusController");
            Root<GamepadGameplayCoordinator>("GamepadGameplayCoordinator");
            Set(Root<FloatingTextManager>("FloatingTextManager"), "_showDebugLogs", true);
            Root<VFXManager>("VFXManager");
            Root<HUDManager>("HUDManager");
            // Music per phase and sound effects: PhaseMusicController and the audio bridges of the BattleEventBus (a prefab in the scene)
            Object.Instantiate(Asset<GameObject>("Prefabs/Audio/GameplayAudio")).name = "GameplayAudio";
            // Battle log: the game's own debug switches (abilities, status VFX, floating texts) write to the console
            Root<AbilityDebugger>("AbilityDebugger");
            Root<VFXEventBridge>("VFXEventBridge");
            Set(Root<StatusEffectVFXSystem>("StatusEffectVFXSystem"), "_debugMode", true);
            // The console lives across scenes (DontDestroyOnLoad): the first Gameplay load brings it
            if (Object.FindFirstObjectByType<DeveloperConsole>(FindObjectsInactive.Include) == null)
            {
                var console = Root<DeveloperConsole>("DeveloperConsole");
                Set(console, "_creatureDatabase", Asset<CreatureDatabaseSO>("Data/CreatureDatabase"));
                Set(console, "_advisorDatabase", Asset<AdvisorDatabaseSO>("Data/AdvisorDatabase"));   // testversus / F7 play the versus screen
                Set(console, "_debugUnits", new System.Collections.Generic.List<UnitStatsSO> { Asset<UnitStatsSO>("Units/FireBaby"), Asset<UnitStatsSO>("Units/WaterBaby") });
            }
            HonorSystems();

            // ═══ Screens ═══
            var canvas = Canvas();
            var shopPanel = View(canvas, "Views/Gameplay/ShopPanel");
            var handView = View(canvas, "Views/Gameplay/Hand");
            var setupPanel = View(canvas, "Views/Gameplay/SetupPanel");
            View(canvas, "Views/Gameplay/GoldDisplay");
            View(canvas, "Views/Gameplay/TeamSynergyPanel");
            View(canvas, "Views/Gameplay/PlayersHealthHUD");
            View(canvas, "Views/Gameplay/CombatHealth");
            View(canvas, "Views/Gameplay/BattleResolution");
            View(canvas, "Views/Gameplay/ShopLevelUpOverlay");
            View(canvas, "Views/Gameplay/MatchEndScreen");
            View(canvas, "Views/Gameplay/AdvisorSelection");
            View(canvas, "Views/MainMenu/AutoSaveIndicator");
            View(canvas, "Views/Gameplay/PauseMenu");
            HonorScreens(canvas);
            RankedScreens(canvas);
            HudScreens(canvas);
            DuoMatch(canvas);
            View(canvas, "Views/Gameplay/QuestNotification");
            View(canvas, "Views/MainMenu/OptionsMenu");
            // First-run tutorial (TutorialManager starts it on a profile that has not completed it); its spotlight targets
            var tutorial = Find<TutorialHighlightResolver>(View(canvas, "Views/Gameplay/Tutorial"), null);
            Set(tutorial, "_shopPanel", shopPanel.transform);
            Set(tutorial, "_shopCloseButton", shopPanel.transform.Find("ShopHand/CloseButton"));
            Set(tutorial, "_battleButton", setupPanel.transform.Find("StartBattleButton"));
            Set(tutorial, "_benchSlots3D", bench.GetComponentsInChildren<BenchSlot>(true).Select(s => s.transform).ToArray());

            var cardPrefab = Asset<GameObject>("Prefabs/Cards/ShopCard").GetComponent<ShopCardAdapter>();
            var theme = Asset<ShopThemeSO>("Config/ShopTheme");
            Set(shop, "_roster", Asset<ShopRosterSO>("Config/ShopRoster"));
            Set(shop, "_cardPrefab", Asset<GameObject>("Prefabs/Cards/ShopOfferCard").GetComponent<ShopCardAdapter>());
            Set(shop, "_shopTheme", theme);
            Set(shop, "_shopHandManager", Find<HandManager>(shopPanel, "ShopHand"));
            Set(gamepadFocus, "_shopGroup", Find<Forge.View.UI.Juice.UIJuiceNavGroup>(shopPanel, "ShopHand"));
            Set(hand, "_handManager", Find<HandManager>(handView, "HandCards"));
            Set(hand, "_visibilityController", Find<HandVisibilityController>(handView, null));
            Set(hand, "_cardPrefab", cardPrefab);
            Set(hand, "_unitTemplatePrefab", unitPrefab);
            Set(hand, "_shopTheme", theme);
            GameplayVisuals(canvas, benchFocus);
        }
    }
}
