/*
 * Checks battle features by starting a match through the GameTest helpers and driving it with
 * typed commands and direct manager calls: the options' combat speed and Fast Pre-Combat, the
 * speed button and timer, the synergy and event buff sequences of the intro, synergy-raised
 * health, a hazard's slow, an enemy summoner and a player trap, and the bond pips on the tooltip.
 * StartBattleWith puts units on the first bench slots, closes the shop and presses start, then
 * runs the engine to a phase. Log lines are caught through Application.logMessageReceived, and the
 * handler is taken off once the wait is over.
 */
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Abilities;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Effects;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Lobby;
using Forge.Player;
using Forge.View.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>The battle's parts the match drives: combat HUD and speed, synergy intro and health, hazards, summons and traps, bond.</summary>
    public class BattlePartsTests : GameTest
    {
        static GameLoopManager Loop => GameLoopManager.Instance;

        /// <summary>
        /// Gives null when the path finds nothing or the object has no TMP_Text, so an assertion on
        /// the text fails on its value instead of throwing.
        /// </summary>
        static string Text(string path) => Engine.FindByPath(path, false)?.GetComponent<TMPro.TMP_Text>()?.text;

        /// <summary>
        /// Each line goes through Program.Execute in the given order, as the player would type it.
        /// </summary>
        static void Type(params string[] lines) { foreach (var line in lines) Program.Execute(line); }

        /// <summary>Units on the first slots, then the battle started as typed, run to the given phase.</summary>
        static UnitEntity[] StartBattleWith(GamePhase phase, params string[] units)
        {
            // Name i goes on Bench/Slot i, so the names fill slots 0, 1, … in order, each loaded
            // from Resources under Units/.
            for (int i = 0; i < units.Length; i++)
                BenchManager.Instance.SpawnUnitOnSpecificSlot(Resources.Load<UnitStatsSO>("Units/" + units[i]), Engine.FindByPath("Bench/Slot" + i).GetComponent<BenchSlot>());
            Type("wait 0.5", "click Canvas/ShopPanel/ShopHand/CloseButton", "click Canvas/SetupPanel/StartBattleButton");
            // Fails the test if the phase is not reached within the 20 passed to RunUntil.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == phase, 20f));
            // All player-team units the BattleManager holds, not only the ones spawned here.
            return BattleManager.Instance.GetAllUnits().Where(u => u.Team == Team.Player).ToArray();
        }

        [Fact]
        public void TheOptionsAndTheSpeedButtonSetTheBattleSpeedAndTheTimerCounts()
        {
            StartLobbyMatch();
            // Pause menu, Options, Gameplay tab, Combat Speed set to its item 2 (2x), Fast
            // Pre-Combat toggled, then Apply and Resume, so the settings are in place before the
            // battle starts.
            Type("key Escape", "click Canvas/PauseMenu/Panel/Content/OptionsButton", "wait 1", "click Canvas/OptionsMenu/Tabs/GameplayButton",
                "click Canvas/OptionsMenu/GameplayTab/CombatSpeed/Dropdown", "click Canvas/OptionsMenu/GameplayTab/CombatSpeed/Dropdown/Dropdown List/Item 2: 2x",
                "click Canvas/OptionsMenu/GameplayTab/FastPreCombat/Toggle", "click Canvas/OptionsMenu/ApplyButton", "click Canvas/PauseMenu/Panel/Content/ResumeButton");
            StartBattleWith(GamePhase.BattleIntro, "WoodBaby", "FireBaby");
            Assert.Equal(3f, Time.timeScale);                        // Fast Pre-Combat: the intro at full speed
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 10f));
            Assert.Equal(2f, Time.timeScale);                        // Combat Speed 2x
            // The speed button steps the 2x set in the options up to 3x.
            Type("click Canvas/CombatUI/SpeedButton", "wait 0.5");
            Assert.Equal(3f, Time.timeScale);
            Assert.Equal("3×", Text("Canvas/CombatUI/SpeedButton/Text"));
            Assert.Equal("00:01", Text("Canvas/CombatUI/Timer"));   // 1.5 s of battle
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Resolution, 30f));
            // Back to normal speed once the battle reaches Resolution.
            Assert.Equal(1f, Time.timeScale);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheIntroPlaysTheActiveSynergysBuffSequence()
        {
            StartLobbyMatch();
            string played = null;
            // Only the first matching message is kept, since played ?? text leaves an earlier one
            // in place.
            Application.LogCallback listen = (text, stack, type) => { if (text.Contains("[SynergyBuffAnimator]")) played = played ?? text; };
            Application.logMessageReceived += listen;
            StartBattleWith(GamePhase.Combat, "WoodBaby", "WoodBaby");
            Application.logMessageReceived -= listen;
            // Two WoodBaby units make one active synergy; the text is the log's own wording.
            Assert.Contains("Sequência de buffs: 1 sinergia(s) ativa(s)", played);
        }

        [Fact]
        public void AUnitAtFullHealthStartsTheBattleAtItsSynergyBonusedHealth()
        {
            StartLobbyMatch();
            var units = StartBattleWith(GamePhase.BattleIntro, "WoodBaby", "WoodBaby");  // Wood tier 1: +10 % max health
            // 110 × 1.1 = 121 for both values: the bonus raises current health as well as max, so
            // a unit at full health stays full.
            Assert.All(units, u => Assert.Equal((110f * 1.1f, 110f * 1.1f), (u.MaxHealth, u.CurrentHealth)));
        }

        [Fact]
        public void ThePreWaveEventsBuffsPlayInTheIntroAndItsHazardSlowsAUnitWhileItStandsInIt()
        {
            StartHonorRun();   // wave 1: the Monsoon (Water +20 % ATK), whose puddles the battle intro lays on the arena
            string played = null;
            Application.LogCallback listen = (text, stack, type) => { if (text.Contains("[EventBuffAnimator]")) played = played ?? text; };
            Application.logMessageReceived += listen;
            // The Wood unit, which gets no Monsoon buff.
            var unit = StartBattleWith(GamePhase.BattleIntro, "WoodBaby", "WaterBaby").Single(u => u.Stats.Element == ElementType.Wood);
            Assert.True(Engine.RunUntil(() => Object.FindObjectsByType<EnvironmentHazard>(FindObjectsSortMode.None).Length == 2, 10f));
            // The unit's speed before it enters a puddle, the baseline for both checks below.
            float speed = StatModifierCalculator.GetTotalMoveSpeed(unit);
            unit.transform.position = Object.FindFirstObjectByType<EnvironmentHazard>().transform.position;   // into a puddle
            Engine.Step(2);
            // A 20 % slow while inside, compared to 3 decimal places.
            Assert.Equal(speed * 0.8f, StatModifierCalculator.GetTotalMoveSpeed(unit), 3);
            unit.transform.position += Vector3.right * 3f;   // and out of it
            Engine.Step(2);
            // Speed is back to the baseline once the unit leaves, so the slow ends on leaving the
            // puddle rather than on a timer.
            Assert.Equal(speed, StatModifierCalculator.GetTotalMoveSpeed(unit), 3);
            // The event buff message may come later than the hazards, so it gets its own wait.
            Assert.True(Engine.RunUntil(() => played != null, 10f));
            Application.logMessageReceived -= listen;
            Assert.Contains("Monsoon: Water → 1 unidade(s)", played);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AnEnemySummonersSummonFightsOnItsSideAndATrapActsWhenAnAllyIsHit()
        {
            StartLobbyMatch();
            // The trap card must be in the shop roster before it is handed over.
            Assert.Contains(Resources.Load<CardDefSO>("Cards/ArmadilhaSismica"), Resources.Load<ShopRosterSO>("Config/ShopRoster").AvailableCards);
            // Puts the card in the hand as a shop purchase would, through the bus.
            BattleEventBus.Instance.TriggerNonUnitCardPurchased(Resources.Load<CardDefSO>("Cards/ArmadilhaSismica"));
            Type("click Canvas/ShopPanel/ShopHand/CloseButton", "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot1", "up Bench/Slot1");
            var trap = Object.FindFirstObjectByType<TrapEntity>();
            // The placed trap starts with two charges, the baseline for the check further down.
            Assert.Equal(2, trap.RemainingCharges);
            foreach (var cpu in LobbyManager.Instance.Players.Where(p => !p.IsHuman))   // every opponent fields a summoner
                cpu.SetArmy(new List<PlayerUnitData> { new PlayerUnitData(Resources.Load<UnitStatsSO>("Units/MetalBabySmith"), Vector3.zero) });
            StartBattleWith(GamePhase.Combat, "FireBaby");
            // A summon appears during combat; each one found must be on the enemy team.
            Assert.True(Engine.RunUntil(() => BattleManager.Instance.GetAllUnits().Any(u => u.GetComponent<SummonedUnit>() != null), 5f));
            Assert.All(BattleManager.Instance.GetAllUnits().Where(u => u.GetComponent<SummonedUnit>() != null), u => Assert.Equal(Team.Enemy, u.Team));
            // A trap that is gone or has spent a charge counts as having acted.
            Assert.True(Engine.RunUntil(() => trap == null || trap.RemainingCharges < 2, 20f), "the trap never acted");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OnTheDeathPenaltyDifficultyTheTooltipShowsAUnitsBond()
        {
            OpenHub();
            SaveManager.Instance.UpdateLevelProgression("BambooGrove", 1);   // a won Normal run unlocks Hard
            StartHonorRun(difficultySteps: 1);
            // One difficulty step above Normal is the one with the death penalty.
            Assert.True(HonorEventSystem.Instance.IsDeathPenaltyEnabled);
            // The card carries a saved unit with bond 3, which the tooltip reads.
            PlayerHandController.Instance.AddCardToHand(Resources.Load<UnitStatsSO>("Units/FireBaby"), false, new SavedUnit { UnitStatsId = "FireBaby", BondLevel = 3 });
            // Places the unit, then clicks its slot to open the tooltip.
            Type("click Canvas/ShopPanel/ShopHand/CloseButton", "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0", "wait 0.5",
                "click Bench/Slot0", "wait 1");
            Assert.Equal("Bond 3/5", Text("Canvas/UnitTooltip/Container/Bond/Label"));
            // With bond 3, Pip2 is lit and Pip3 is not: the boundary between filled and empty
            // pips.
            Assert.Equal(Color.white, Engine.FindByPath("Canvas/UnitTooltip/Container/Bond/Pip2").GetComponent<UnityEngine.UI.Image>().color);
            Assert.NotEqual(Color.white, Engine.FindByPath("Canvas/UnitTooltip/Container/Bond/Pip3").GetComponent<UnityEngine.UI.Image>().color);
        }
    }
}
