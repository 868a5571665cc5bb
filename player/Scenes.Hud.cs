// The match's HUD pieces that the game's own flow drives (phase and wave events, singletons that BattleSequencer,
// PreWaveEventSystem, BenchManager and the interaction controllers call), and the UI sound bridge of both scenes.
using Forge.Core.Audio;
using Forge.Core.Systems.Bench;
using Forge.View.UI.GameState;
using Forge.View.UI.Juice.Integration;
using UnityEngine;

namespace Forge.Player
{
    public static partial class Scenes
    {
        /// <summary>UIJuiceSoundBridge (persistent; RankedResultUI and the evolution tree play through it) with the UI cues the game ships.</summary>
        static void JuiceSounds()
        {
            var sounds = Root<UIJuiceSoundBridge>("UIJuiceSoundBridge");
            Set(sounds, "_buttonClick", Asset<AudioCueSO>("Audio/UI_Click"));
            Set(sounds, "_panelOpen", Asset<AudioCueSO>("Audio/UI_PanelOpen"));
            Set(sounds, "_panelClose", Asset<AudioCueSO>("Audio/UI_PanelClose"));
        }

        static void HudScreens(GameObject canvas)
        {
            // ═══ Systems (BenchManager delegates the slots' visibility and hover visuals; relics/blessings feedback) ═══
            Root<BenchVisualController>("BenchVisualController");
            Root<HonorAcquisitionFeedback>("HonorAcquisitionFeedback");
            // ═══ Screens ═══
            View(canvas, "Views/Gameplay/WaveInfo");
            View(canvas, "Views/Gameplay/WaveTimeline");
            View(canvas, "Views/Gameplay/ActiveEventIndicator");
            View(canvas, "Views/Gameplay/AdvisorVersus");
            View(canvas, "Views/Gameplay/SynergyTooltip");
            View(canvas, "Views/Gameplay/UnitTooltip");
            View(canvas, "Views/Gameplay/NonUnitTooltip");
            View(canvas, "Views/Gameplay/Toast");
        }
    }
}
