/*
 * Checks two results: a stunned unit must not attack, and closing the player through the end of
 * its input must save the play time. The first buys a unit, starts the battle, applies a
 * six-second stun override and counts that unit's attacks on the battle event bus. The second
 * points FORGE_DATA at the test's folder, feeds Program.Main a script through standard input, and
 * restores both in finally before reloading the profile.
 */
using System;
using System.IO;
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.StatusEffects;
using Forge.Core.Systems;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Events;
using Forge.Player;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Results that came out wrong: a stun override in combat, and closing the player.</summary>
    public class WrongResultsTests : GameTest
    {
        static GameLoopManager Loop => GameLoopManager.Instance;

        [Fact]
        public void AStunOverrideKeepsTheUnitFromAttacking()
        {
            StartLobbyMatch();
            foreach (var line in new[] { "click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "click Canvas/ShopPanel/ShopHand/CloseButton",
                         "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0", "click Canvas/SetupPanel/StartBattleButton" })
                Program.Execute(line);
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 20f));
            // One bought unit means exactly one player unit is on the field.
            var unit = BattleManager.Instance.GetUnitsOfTeam(Team.Player).Single();
            int attacks = 0;
            // Counts only this unit's attacks, not those of the enemies.
            BattleEventBus.Instance.OnAttackPerformed += (attacker, target) => { if (attacker == unit.gameObject) attacks++; };

            StatusEffectSystem.Instance.ApplyEffect(unit, new StateOverrideStatusEffect("stun", "Stun", 6f, OverrideState.Stun));
            // Five seconds falls inside the six-second stun, so no attack may land.
            Engine.RunSeconds(5f);
            Assert.Equal(0, attacks);
            // Up to ten more seconds covers the stun's end at six; the unit dying also ends the
            // wait.
            Assert.True(Engine.RunUntil(() => attacks > 0 || unit.IsDead, 10f));   // once it wears off
        }

        [Fact]
        public void QuittingThePlayerClosesTheGameAsUnityDoes()
        {
            // Both are saved so the finally block can restore them for later tests.
            string data = Environment.GetEnvironmentVariable("FORGE_DATA");
            var input = Console.In;
            try
            {
                Environment.SetEnvironmentVariable("FORGE_DATA", DataPath);
                Console.SetIn(new StringReader(string.Join("\n", "wait 1", "click Canvas/MainPanel/PlayButton", "wait 1",
                    "click Canvas/ProfilePanel/Slots/ProfileSlot(Clone)[0]", "wait 1", "click Canvas/ProfilePanel/IconSelectionPanel/Grid/ProfileIconButton(Clone)[0]",
                    "click Canvas/ProfilePanel/IconSelectionPanel/ConfirmButton", "wait 30")));   // then the end of input
                // Main runs the script, whose last command waits 30 seconds, then reaches the end
                // of input and quits.
                Program.Main(new string[0]);
            }
            finally { Environment.SetEnvironmentVariable("FORGE_DATA", data); Console.SetIn(input); }

            // Application.quitting: the profile keeps the play time since its last save
            SaveManager.Instance.LoadProfile(1);
            // The "wait 30" must be counted as play time; the message shows the actual value if it
            // is not.
            Assert.True(SaveManager.Instance.CurrentProfile.TotalPlayTime >= 30f, SaveManager.Instance.CurrentProfile.TotalPlayTime.ToString());
        }
    }
}
