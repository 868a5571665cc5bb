// Honor mode: its systems and screens in the Gameplay scene (inert in a lobby match), and the level carousel as the
// lobby hub shows it (the "HonorMenu" scene stands for the main menu's Play tab until the menu scene is built here).
using Forge.Core.Data.Events;
using Forge.Core.Data.HonorMode;
using Forge.Core.Systems;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.HonorMode;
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
            Add<Light>(Root("Directional Light")).type = LightType.Directional; // dimmed by the pre-wave events' weather
            Set(Root<EventVisualManager>("EventVisualManager"), "_database", Asset<WeatherEffectDatabaseSO>("Events/Visuals/WeatherEffectDatabase"));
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
        }

        static void HonorMenu()
        {
            // The profile screen (menu issue) loads the chosen slot before the hub opens: slot 0 here.
            var save = SaveManager.Instance;
            if (save == null)
            {
                save = Root<SaveManager>("SaveManager");
                save.gameObject.SetActive(true);
            }
            if (save.CurrentProfile == null) save.LoadProfile(0);
            View(Canvas(), "Views/MainMenu/HonorLevelCarousel");
        }
    }
}
