// Honor mode: its systems and screens in the Gameplay scene (inert in a lobby match); the level carousel is in the
// lobby hub (Views/MainMenu/LobbyPanel).
using Forge.Core.Data.Events;
using Forge.Core.Data.HonorMode;
using Forge.Core.Systems;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.HonorMode;
using Forge.View.UI.Combat.BattleAnalytics;
using UnityEngine;

namespace Forge.Player
{
    public static partial class Scenes
    {
        static void HonorSystems()
        {
            // ═══ Honor run (inert in a lobby match) ═══
            Root<HonorSystem>("HonorSystem");
            Root<HonorRunStats>("HonorRunStats");
            Root<HonorEventSystem>("HonorEventSystem");
            Set(Root<HonorLevelManager>("HonorLevelManager"), "_levelDatabase", Asset<HonorLevelDatabaseSO>("HonorMode/HonorLevelDatabase"));
            Root<PreWaveEventSystem>("PreWaveEventSystem");
            Root<EventBuffAnimator>("EventBuffAnimator");   // the battle intro's event buff sequence (BattleSequencer)
            Add<Light>(Root("Directional Light")).type = LightType.Directional; // dimmed by the pre-wave events' weather
            var eventVisuals = Root<EventVisualManager>("EventVisualManager");
            Set(eventVisuals, "_database", Asset<WeatherEffectDatabaseSO>("Events/Visuals/WeatherEffectDatabase"));
            Set(eventVisuals, "_arenaCenter", Roots.Find(r => r.name == "ArenaCenter").transform); // the hazards lie where the armies fight
            Root<RelicCombatIntegration>("RelicCombatIntegration");
        }

        static void HonorScreens(GameObject canvas)
        {
            View(canvas, "Views/Gameplay/HonorTimeline");
            View(canvas, "Views/Gameplay/HonorRelicBar");
            View(canvas, "Views/Gameplay/PreWaveEvent");
            View(canvas, "Views/Gameplay/HonorOracle");
            View(canvas, "Views/Gameplay/HonorRelicSelection");
            View(canvas, "Views/Gameplay/HonorResolution");
            View(canvas, "Views/Gameplay/HonorMatchEnd");
            View(canvas, "Views/Gameplay/DraftSelection");   // before the run on a difficulty that drafts (PreRunMode.DraftSelection)
        }
    }
}
