// The match's HUD pieces that the game's own flow drives (phase and wave events, singletons that BattleSequencer,
// PreWaveEventSystem, BenchManager and the interaction controllers call, the combat HUD of the canvas' CanvasManager), and
// the UI sound bridge of both scenes.
using Forge.Core.Audio;
using Forge.Core.Systems.Bench;
using Forge.View.UI;
using Forge.View.UI.Combat;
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
            // ═══ Combat HUD (timer, speed, kill feed, momentum, vignette): the canvas' CanvasManager drives it from the match's phases ═══
            var canvasManager = Add<CanvasManager>(canvas);
            Set(canvasManager, "_combatUI", Find<CombatUIManager>(View(canvas, "Views/Gameplay/CombatUI"), null));
            Set(canvasManager, "_killFeed", Find<CombatKillFeed>(View(canvas, "Views/Gameplay/KillFeed"), null));
            Set(canvasManager, "_momentumIndicator", Find<CombatMomentumIndicator>(View(canvas, "Views/Gameplay/MomentumIndicator"), null));
            Set(canvasManager, "_vignette", Find<CombatVignette>(View(canvas, "Views/Gameplay/CombatVignette"), null));
        }
    }
}
