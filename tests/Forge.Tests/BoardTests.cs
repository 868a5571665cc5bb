using System.Collections.Generic;
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Player;
using Forge.View.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Hand, board, selling and merging in the lobby match, through typed commands.</summary>
    public class BoardTests : GameTest
    {
        /// <summary>
        /// With no index the path matches the first card, so each drag takes the card at the front
        /// of the hand.
        /// </summary>
        const string HandCard = "Canvas/Hand/HandCards/ShopCard(Clone)";

        static GameLoopManager Loop => GameLoopManager.Instance;
        static PlayerHandController Hand => PlayerHandController.Instance;
        static int Gold => CurrencyManager.Instance.CurrentGold;
        static UnitStatsSO Unit(string name) => Resources.Load<UnitStatsSO>("Units/" + name);
        /// <summary>
        /// Null when the slot is empty.
        /// </summary>
        static UnitEntity OnSlot(int index) => SlotManager.Instance.GetSlotByIndex(index).Occupant?.UnitEntity;

        /// <summary>The lobby match in Setup, with these cards bought into the hand (as the shop hands them on, through the bus).</summary>
        static void StartSetupWith(params UnitStatsSO[] cards)
        {
            StartLobbyMatch();
            // Cards enter the hand in the order given; the first one is the first dragged.
            foreach (var card in cards) BattleEventBus.Instance.TriggerUnitPurchased(card, false);
            Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
        }

        /// <summary>A pointer drag; a unit on the board follows the pointer, so it is given time to get there.</summary>
        static void Drag(string from, string to, bool unit = false)
        {
            Program.Execute("down " + from);
            Program.Execute("drag " + to);
            if (unit) Program.Execute("wait 0.5");
            Program.Execute("up " + to);
            // The wait after the release lets the drop resolve before anything is checked.
            Program.Execute("wait 0.5");
        }

        [Fact]
        public void AHandCardDroppedOnAFreeSlotSpawnsItsUnitAnnouncedOnceAndLockedSlotsWaitToBeUnlocked()
        {
            StartSetupWith(Unit("FireBaby"), Unit("WaterBaby"));
            var spawned = new List<GameObject>();
            // Subscribed after setup, so only spawns from drops are counted; Single requires
            // exactly one announcement.
            BattleEventBus.Instance.OnEntitySpawned += spawned.Add;

            Drag(HandCard, "Bench/Slot0");
            Assert.Equal(Unit("FireBaby"), OnSlot(0).Stats);
            Assert.Same(OnSlot(0).gameObject, Assert.Single(spawned));
            Assert.Equal(Team.Player, OnSlot(0).Team);
            Assert.Equal(1, BattleManager.Instance.GetPlayerUnitCount());
            Assert.Equal(1, Hand.CardCount);

            // Slot 4 starts locked, so a drop there is refused and the card stays in the hand.
            Assert.True(SlotManager.Instance.GetSlotByIndex(4).IsLocked);
            Drag(HandCard, "Bench/Slot4");
            Assert.Null(OnSlot(4));
            Assert.Equal(1, Hand.CardCount);

            // Opens indices 0 to 4, slot 4 included.
            SlotManager.Instance.UnlockFirstNSlots(5);   // as a quest's IncreaseBenchSlot reward does
            Drag(HandCard, "Bench/Slot4");
            Assert.Equal(Unit("WaterBaby"), OnSlot(4).Stats);
            Assert.Equal(0, Hand.CardCount);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AConsumableIsUsedOnAUnitAndABuildingIsBuiltOnASlotAndSold()
        {
            StartSetupWith(Unit("FireBaby"));
            BattleEventBus.Instance.TriggerNonUnitCardPurchased(Resources.Load<CardDefSO>("Cards/EssenciaDeFogo"));
            BattleEventBus.Instance.TriggerNonUnitCardPurchased(Resources.Load<CardDefSO>("Cards/TotemDaSeiva"));
            Drag(HandCard, "Bench/Slot0");   // the unit card, first in the hand

            Drag(HandCard, "Bench/Slot0");   // the essence, on the unit
            // One essence gives 2 Fire points.
            Assert.Equal(2, OnSlot(0).EvolutionData.Points.Fire);
            Assert.Equal(1, Hand.CardCount);

            Drag(HandCard, "Bench/Slot1");   // the totem, on a free slot
            var building = SlotManager.Instance.GetSlotByIndex(1).NonUnitOccupant?.GetComponent<BuildingEntity>();
            Assert.NotNull(building);
            Assert.Equal("Sap Totem", building.DisplayName);
            Assert.Equal(0, Hand.CardCount);

            int gold = Gold;
            Drag("Bench/Slot1", "Canvas/Hand/SellZone", unit: true);
            Assert.Equal(gold + 2, Gold);    // cost 4, half refunded
            Assert.Null(SlotManager.Instance.GetSlotByIndex(1).NonUnitOccupant);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AUnitMovesReturnsToTheHandAndIsSoldForItsValueWithTheSellSound()
        {
            StartSetupWith(Unit("FireBaby"), Unit("WaterBaby"));
            Drag(HandCard, "Bench/Slot0");
            Drag(HandCard, "Bench/Slot1");
            var water = OnSlot(1);

            // A move leaves the old slot empty and keeps the same entity on the new one.
            Drag("Bench/Slot1", "Bench/Slot2", unit: true);
            Assert.Null(OnSlot(1));
            Assert.Equal(water, OnSlot(2));

            Drag("Bench/Slot2", "Canvas/Hand/ReturnToHandZone", unit: true);
            Assert.Equal(1, BattleManager.Instance.GetPlayerUnitCount());
            Assert.Equal(Unit("WaterBaby"), Hand.CardsInHand.Single().UnitStats);
            // A unit returned to the hand cannot be played again this turn.
            Assert.True(Hand.CardsInHand.Single().IsLockedThisTurn);

            // the last unit on the board stays while the hand holds no card that can take its place
            Drag("Bench/Slot0", "Canvas/Hand/ReturnToHandZone", unit: true);
            Assert.NotNull(OnSlot(0));
            Assert.Equal(1, Hand.CardCount);

            // The value is read before the sale, while the unit is still on the slot.
            int gold = Gold, value = UnitValueCalculator.CalculateSellValue(OnSlot(0));
            var log = new List<string>();
            Application.LogCallback listen = (message, _, _) => log.Add(message);
            Application.logMessageReceived += listen;
            Drag("Bench/Slot0", "Canvas/Hand/SellZone", unit: true);
            Application.logMessageReceived -= listen;
            // Half of 3 is 1.5, which pays 2, so a half value rounds up; the totem's cost of 4
            // pays 2.
            Assert.Equal(2, value);          // bought for 3, half back
            Assert.Equal(gold + value, Gold);
            Assert.Contains(log, l => l.Contains("▶ SFX_Sell"));   // the sale on the bus: GameplayAudioBridge's sell sound
            // Selling the last unit is allowed, though returning it to the hand was not.
            Assert.Equal(0, BattleManager.Instance.GetPlayerUnitCount());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void MergingAddsThePointsAndARecipeEvolvesTheUnit()
        {
            StartSetupWith(Unit("FireBaby"), Unit("FireBaby"), Unit("FireBaby"));
            Drag(HandCard, "Bench/Slot0");
            Drag(HandCard, "Bench/Slot1");

            // The dragged card is absorbed by the unit on slot 0. It is not placed as a unit.
            Drag(HandCard, "Bench/Slot0");   // a card on a unit
            var unit = OnSlot(0);
            Assert.Equal(2, unit.EvolutionData.Points.Fire);
            Assert.Equal(1, unit.TotalAbsorptions);
            Assert.Equal(EvolutionStage.Baby, unit.CurrentStage);

            Drag("Bench/Slot1", "Bench/Slot0", unit: true);   // a unit on a unit: Fire 3 meets FireBabyToChild
            // Gives the evolution time to finish.
            Program.Execute("wait 3");
            // The target keeps its entity and evolves in place; the dragged unit is consumed.
            Assert.Equal(unit, OnSlot(0));
            Assert.Null(OnSlot(1));
            Assert.Equal(EvolutionStage.Child, unit.CurrentStage);
            Assert.Equal(Unit("FireChild"), unit.Stats);
            // The evolved unit keeps the stats id it had before in its history.
            Assert.Contains("FireBaby", unit.EvolutionData.EvolutionHistoryStatsIds);
            Assert.Equal(1, BattleManager.Instance.GetPlayerUnitCount());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AMergeBetweenStagesIsRefusedWithTheCodesMessage()
        {
            StartSetupWith(Unit("FireChild"), Unit("FireBaby"));
            var failures = new List<string>();
            CardMergeController.Instance.OnCardMergeFailed += failures.Add;
            Drag(HandCard, "Bench/Slot0");
            var child = OnSlot(0);

            Drag(HandCard, "Bench/Slot0");   // the Baby card on the Child: it goes back to the hand
            Assert.Equal(1, Hand.CardCount);
            Assert.Equal(0, child.TotalAbsorptions);
            Assert.Equal(EvolutionStage.Child, child.CurrentStage);

            Assert.False(CardMergeController.Instance.TryCardMerge(child.transform.position, Unit("FireBaby")));
            // The refused drag above raised no failure event: exactly one message was recorded,
            // from this direct call.
            Assert.Equal(new[] { "Estágios diferentes" }, failures);
            Assert.Contains("FloatingTextManager/FloatingText: Estágios diferentes", ScreenText.Describe());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AMegaCountsItsRoundsDownExpiresAtSetupAndAConstituentReturnsLockedPastAFullHand()
        {
            StartSetupWith(Unit("FireMega"), Unit("WaterBaby"), Unit("WoodBaby"), Unit("EarthBaby"));
            // Four units fill slots 0 to 3; slot 4 is still locked, as the first test shows.
            for (int slot = 0; slot < 4; slot++) Drag(HandCard, "Bench/Slot" + slot);   // no free slot left
            // Fills the hand to its limit, so a card that returns later has to go past it.
            for (int i = 0; i < Hand.MaxHandSize; i++) BattleEventBus.Instance.TriggerUnitPurchased(Unit("MetalBaby"), false);
            var ticks = new List<int>();
            int expired = 0;
            MegaTimerSystem.Instance.OnMegaCountdownTick += (_, rounds) => ticks.Add(rounds);
            MegaTimerSystem.Instance.OnMegaExpired += _ => expired++;

            for (int round = 1; round <= 4; round++)
            {
                Program.Execute("click Canvas/SetupPanel/StartBattleButton");
                Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 30f));
                // Every round is lost so the match goes on to the next Setup.
                Loop.DevForceBattleResult(false);   // the developer console's "lose"
                Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 60f));
                Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
                Program.Execute("wait 2");   // the regression animation
                // The Mega expires only in the fourth round, after three countdown ticks.
                Assert.Equal(round < 4 ? 0 : 1, expired);
                // the two that formed it, as a merge keeps them: the first regresses in its slot, the other finds no slot
                if (round == 1) OnSlot(0).EvolutionData.MegaConstituents = new List<MegaConstituentSnapshot>
                    { MegaConstituentSnapshot.FromCard(Unit("FireAdult")), MegaConstituentSnapshot.FromCard(Unit("WaterAdult")) };
            }
            Assert.Equal(new[] { 3, 2, 1 }, ticks);   // MegaEvolutionConfig: 3 rounds from the Setup that found it
            // One over the limit: the hand takes the returned constituent even when full.
            Assert.Equal(Hand.MaxHandSize + 1, Hand.CardCount);   // back in the full hand, past its limit
            Assert.Equal(Unit("WaterAdult"), Hand.CardsInHand.Last().UnitStats);
            Assert.True(Hand.CardsInHand.Last().IsLockedThisTurn);   // locked: MegaTimerSystem's call passes true as its 4th argument, isLocked
            Assert.Empty(Engine.Exceptions);
        }
    }
}
