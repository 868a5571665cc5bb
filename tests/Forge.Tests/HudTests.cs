using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Events;
using Forge.Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>The match's HUD pieces that the game's flow drives: hover tooltips of the board and the battle intro's versus screen.</summary>
    public class HudTests : GameTest
    {
        static GameLoopManager Loop => GameLoopManager.Instance;

        /// <summary>
        /// Null when the path is inactive or has no text, so a hidden tooltip can be asserted with
        /// Assert.Null.
        /// </summary>
        static string Text(string path) => Engine.FindByPath(path, false)?.GetComponent<TMPro.TMP_Text>()?.text;

        [Fact]
        public void ABoardPieceShowsItsTooltipWhileHoveredInSetupAndTheBattleIntroShowsTheVersus()
        {
            StartLobbyMatch();
            BattleEventBus.Instance.TriggerUnitPurchased(Resources.Load<UnitStatsSO>("Units/FireBaby"), false);
            // A unit card and a non-unit card, placed on Slot0 and Slot1 below.
            BattleEventBus.Instance.TriggerNonUnitCardPurchased(Resources.Load<CardDefSO>("Cards/TotemDaSeiva"));
            foreach (var line in new[] { "click Canvas/ShopPanel/ShopHand/CloseButton",
                         "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0", "wait 0.5",
                         "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot1", "up Bench/Slot1", "wait 0.5",
                         "click Bench/Slot0", "wait 1" })
                Program.Execute(line);

            // The unit under the pointer: its name, calculated stats and the recipe it can evolve by
            Assert.Equal("Faisquinha", Text("Canvas/UnitTooltip/Container/Name"));
            // The value shown is the calculated stat.
            Assert.Equal("HP: 80", Text("Canvas/UnitTooltip/Container/HP"));
            Assert.Equal("Raposa Flamejante", Text("Canvas/UnitTooltip/Container/Recipes/Row(Clone)/Name"));
            Program.Execute("click Bench/Slot1");     // a press picks a piece up: the tooltip waits for it to settle under the pointer
            Program.Execute("wait 1");
            // Hovering the second piece hides the unit tooltip.
            Assert.Null(Text("Canvas/UnitTooltip/Container/Name"));
            Assert.Equal("Sap Totem", Text("Canvas/NonUnitTooltip/Container/Name"));

            // Only in the preparation phases: the battle hides it, and its intro plays the versus screen
            Program.Execute("click Canvas/SetupPanel/StartBattleButton");
            // Waits for the versus screen to be filled in, not only for the phase, since the
            // versus screen is what is under test.
            Assert.True(Engine.RunUntil(() => !string.IsNullOrEmpty(Text("Canvas/AdvisorVersus/Enemy/Name")), 10f));
            Assert.Equal(GamePhase.BattleIntro, Loop.CurrentPhase);
            Assert.Null(Text("Canvas/NonUnitTooltip/Container/Name"));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
