/*
 * Plays the lobby match's shop through typed commands given to Program.Execute, then checks gold,
 * hand size, the purchase messages and the game phase. StartMatch loads the match to its first
 * Shopping phase and adds each purchase result to _messages, so a test can read the newest one
 * with Last(). BuyAndPlaceAUnit and LoseTheBattle chain a round: buy, close the shop, drop the
 * card on the bench, start the battle, force a loss, then wait for the next Shopping phase. Gold
 * starts at 10, as the refused purchases show, and every gold figure below is traced from there.
 */
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Lobby;
using Forge.Player;
using Forge.View.UI;
using Forge.View.UI.Shop;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Shop, gold and shop levels in the lobby match, through typed commands.</summary>
    public class ShopTests : GameTest
    {
        /// <summary>
        /// A path ending in (Clone) is used for the shop's cards; the tests pair a click on it with
        /// ShopCards().First(), so they rely on both picking the same card.
        /// </summary>
        const string ShopCard = "Canvas/ShopPanel/ShopHand/ShopCard(Clone)";
        readonly List<string> _messages = new List<string>();

        static GameLoopManager Loop => GameLoopManager.Instance;
        static int Gold => CurrencyManager.Instance.CurrentGold;
        static int HandCount => PlayerHandController.Instance.CardCount;

        void StartMatch()
        {
            StartLobbyMatch();
            // Subscribed once per test on the fresh instance, so _messages holds only this match's
            // results.
            ShopManager.Instance.OnPurchaseResult += _messages.Add;
        }

        /// <summary>
        /// includeInactive lets a test still reach the cards after the shop is closed and its panel
        /// hidden.
        /// </summary>
        static IEnumerable<ShopCardAdapter> ShopCards(bool includeInactive = false) =>
            Engine.FindByPath("Canvas/ShopPanel/ShopHand").GetComponentsInChildren<ShopCardAdapter>(includeInactive);

        [Fact]
        public void BuyingSpendsTheCardsCostAndPutsItInTheHandUntilTheGoldRunsOut()
        {
            StartMatch();
            // Each pass reads the first card's cost before clicking; with 10 gold, three buys
            // leave 1, which the fourth click cannot pay.
            for (int bought = 1; bought <= 3; bought++)
            {
                var card = ShopCards().First();
                int gold = Gold;
                Program.Execute("click " + ShopCard);
                Program.Execute("wait 0.5");
                Assert.Equal(gold - card.Cost, Gold);
                Assert.Equal(bought, HandCount);
                Assert.Equal(card.UnitStats, PlayerHandController.Instance.CardsInHand.Last().UnitStats);
            }
            Assert.Equal(1, Gold);

            Program.Execute("click " + ShopCard);
            Assert.Equal(1, Gold);
            Assert.Equal(3, HandCount);
            Assert.Equal("<color=red>Ouro insuficiente!</color>", _messages.Last());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void PurchaseIsRefusedWithAFullHandAndOutsideShopping()
        {
            StartMatch();
            var unit = ShopCards().First().UnitStats;
            // The hand is filled directly, not bought, so gold stays at 10 and only the full hand
            // can refuse the click.
            for (int i = 0; i < PlayerHandController.Instance.MaxHandSize; i++) PlayerHandController.Instance.AddCardToHand(unit);

            Program.Execute("click " + ShopCard);
            Assert.Equal("<color=red>Mão cheia!</color>", _messages.Last());
            Assert.Equal(10, Gold);

            // Closing the shop moves the phase to Setup, after which a purchase is refused even
            // with gold and room.
            Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            var card = ShopCards(includeInactive: true).First();
            // The call goes straight to TryPurchaseUnit because the closed shop's cards cannot be
            // clicked.
            Assert.False(ShopManager.Instance.TryPurchaseUnit(card.UnitStats, card));
            Assert.Equal("<color=red>Loja fechada!</color>", _messages.Last());
            Assert.Equal(10, Gold);
        }

        [Fact]
        public void RerollRollsANewShopForItsCostAndTheSafetyNetGivesACardWhenBroke()
        {
            StartMatch();
            int refreshes = 0;
            // Counts refresh events so the test can check that one reroll rolls the shop exactly
            // once.
            ShopManager.Instance.OnShopRefreshed += _ => refreshes++;

            // One reroll costs 2, taking 10 gold to 8.
            Program.Execute("click Canvas/ShopPanel/ShopHand/RerollButton");
            Assert.Equal(8, Gold);
            Assert.Equal(1, refreshes);
            Assert.Equal(4, ShopCards().Count());
            Assert.Equal("<color=orange>Reroll (-2g)</color>", _messages.Last());

            // 2 gold, no card in hand and nothing on the board: the player is stuck
            for (int i = 0; i < 3; i++) Program.Execute("click Canvas/ShopPanel/ShopHand/RerollButton");
            Program.Execute("wait 0.5");
            // Three more rerolls take 8 to 6, 4 and 2; the free card costs nothing, so gold stays
            // at 2 and the hand holds one card.
            Assert.Equal(2, Gold);
            Assert.Equal(1, HandCount);
            Assert.Contains("<color=#90EE90>★ Card grátis! (Safety Net)</color>", _messages);
            // After the free card the shop shows three cards instead of four.
            Assert.Equal(3, ShopCards().Count());
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>Buys the first card and places it on the bench (round 1's start).</summary>
        static void BuyAndPlaceAUnit()
        {
            // The first card costs 3 here, leaving 7 gold, which the income test asserts.
            foreach (var line in new[] { "click " + ShopCard, "click Canvas/ShopPanel/ShopHand/CloseButton",
                         "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0" })
                Program.Execute(line);
        }

        /// <summary>Starts the battle from Setup and loses it (the developer console's "lose"); returns when the battle is over.</summary>
        static void LoseTheBattle()
        {
            // Closing the shop first lets this run both right after BuyAndPlaceAUnit and after
            // waiting for the next Shopping phase.
            if (Loop.CurrentPhase == GamePhase.Shopping) Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
            Program.Execute("click Canvas/SetupPanel/StartBattleButton");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 30f));
            // Forces a loss once combat has begun, so the round's result does not depend on the
            // fight.
            Loop.DevForceBattleResult(false);
        }

        [Fact]
        public void RoundIncomePaysSalaryInterestAndTheLossStreak()
        {
            StartMatch();
            BuyAndPlaceAUnit();
            Assert.Equal(7, Gold);

            for (int round = 1; round <= 2; round++)
            {
                LoseTheBattle();
                // The count is taken after the forced loss, so the slice read below holds only
                // what was paid before the next Shopping phase.
                int transactions = CurrencyManager.Instance.TransactionCount;
                Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 60f));
                var income = CurrencyManager.Instance.GetTransactionsFromIndex(transactions).Select(t => t.Amount).ToArray();

                if (round == 1) Assert.Equal(new[] { 5 }, income);          // salary; 7 gold earns no interest, one loss no streak
                else Assert.Equal(new[] { 5, 1, 1 }, income);               // salary, interest on 12 gold, two losses in a row
            }
            Assert.Equal(2, LobbyManager.Instance.HumanPlayer.LossStreak);
            // 7 + 5 = 12 after round 1, and 12 + 5 + 1 + 1 = 19 after round 2.
            Assert.Equal(19, Gold);
            // The gold display's text must show the same 19.
            Assert.Equal("19", Engine.FindByPath("Canvas/GoldDisplay/GoldText").GetComponent<TMPro.TMP_Text>().text);
        }

        [Fact]
        public void TheShopLevelsUpAtItsWaveAndTheOverlayIsDismissedByAKey()
        {
            StartMatch();
            var progression = ShopProgressionSystem.Instance;
            BuyAndPlaceAUnit();
            // Waves 2 and 3 still open a level 1 shop of four cards.
            for (int wave = 2; wave <= 3; wave++)
            {
                LoseTheBattle();
                Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 60f));
                Assert.Equal(1, progression.CurrentLevel);
                Assert.Equal(4, ShopCards().Count());
            }

            LoseTheBattle();
            // The third loss reaches wave 4, where the shop moves to level 2.
            Assert.True(Engine.RunUntil(() => progression.CurrentLevel == 2, 60f));
            Assert.Equal(4, Loop.CurrentWave);
            // Steps frames so the overlay is up before its text is checked.
            Engine.Step(10);
            Assert.Contains("Canvas/ShopLevelUpOverlay/LevelText", ScreenText.Describe());
            // the unlocks: the five Child creatures and the three cards sold from shop level 2
            Assert.Equal(8, Engine.FindByPath("Canvas/ShopLevelUpOverlay/Icons").transform.childCount);

            // The Space key dismisses the overlay before the next Shopping phase.
            Program.Execute("key Space");
            Program.Execute("wait 1");
            Assert.DoesNotContain("ShopLevelUpOverlay", ScreenText.Describe());

            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 60f));
            // A level 2 shop offers five cards, one more than level 1.
            Assert.Equal(5, ShopCards().Count());
            Assert.True(progression.IsStageUnlocked(EvolutionStage.Child));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
