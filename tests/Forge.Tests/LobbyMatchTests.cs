/*
 * Plays a four-player lobby match to its end through typed commands. Each pass of the loop is one
 * round: buy a shop card, close the shop, drag the card from the hand onto a bench slot, start the
 * battle, then wait for the round to end in the shop or at game over. After the match ends, the
 * test checks that every player has a distinct place in the final standings. It then checks that
 * Play Again starts a new match at wave 1 with no bench units and no hand cards.
 */
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Lobby;
using Forge.Player;
using Forge.View.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>The lobby match as the player runs it: the Gameplay scene, typed commands, the game's own systems.</summary>
    public class LobbyMatchTests : GameTest
    {
        static GameLoopManager Loop => GameLoopManager.Instance;
        /// <summary>
        /// These are the two phases a round can end in: Shopping starts the next round, and
        /// GameOver ends the loop.
        /// </summary>
        static bool AtRest => Loop.CurrentPhase == GamePhase.Shopping || Loop.CurrentPhase == GamePhase.GameOver;

        [Fact]
        public void WholeMatchReachesGameOverWithStandingsForEveryPlayerAndPlayAgainStartsEmpty()
        {
            StartLobbyMatch();
            Assert.Equal(4, LobbyManager.Instance.Players.Count);

            // At most 20 rounds are played, and the loop stops as soon as the match is over.
            for (int round = 0; round < 20 && Loop.CurrentPhase != GamePhase.GameOver; round++)
            {
                // Cycles over the seven bench slots, so round 9 drops its card on Slot2.
                string slot = "Bench/Slot" + round % 7;
                foreach (var line in new[] { "click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "click Canvas/ShopPanel/ShopHand/CloseButton",
                             "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag " + slot, "up " + slot, "click Canvas/SetupPanel/StartBattleButton" })
                    Program.Execute(line);
                // Starting the battle must move the match out of Setup straight away.
                Assert.NotEqual(GamePhase.Setup, Loop.CurrentPhase);
                Assert.True(Engine.RunUntil(() => AtRest, 120f), "the round did not come back to the shop");
            }

            Assert.Equal(GamePhase.GameOver, Loop.CurrentPhase);
            var standings = EliminationTracker.Instance.GenerateFinalStandings();
            // Sorted, the placements must be exactly 1 to 4, each taken once.
            Assert.Equal(new[] { 1, 2, 3, 4 }, standings.Placements.Select(p => p.Placement).OrderBy(p => p));
            Assert.Equal(4, standings.Placements.Select(p => p.Player).Distinct().Count());
            var lobby = LobbyManager.Instance;
            Assert.True(lobby.HumanPlayer.IsEliminated || lobby.Players.Count(p => !p.IsEliminated) == 1);
            // Five more seconds give the end screen time to show its buttons before the screen
            // text is read.
            Engine.RunSeconds(5f);
            Assert.Contains("MatchEndScreen/PlayAgainButton", ScreenText.Describe());

            // Play Again: the new match starts with an empty board and hand, as the first did
            Assert.True(SlotManager.Instance.GetOccupiedSlotCount() > 0 && PlayerHandController.Instance.CardCount > 0);
            Program.Execute("click Canvas/MatchEndScreen/PlayAgainButton");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 10f));
            // Wave 1 with zero occupied slots and zero cards is the state a fresh match starts in.
            Assert.Equal((1, 0, 0), (Loop.CurrentWave, SlotManager.Instance.GetOccupiedSlotCount(), PlayerHandController.Instance.CardCount));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
