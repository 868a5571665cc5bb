/*
 * Runs battles in the Gameplay scene and checks their rules: a full battle bought from the shop,
 * element damage multipliers, a status effect's ticks and expiry, the Guerreira advisor's revive,
 * and the advisor choice at the start of an Honor run. StartBattleFromTheShop buys and places two
 * cards by typed commands and waits for Combat; Spawn puts a unit straight on a bench slot.
 * Counters and captured values hook game events before the battle starts, so nothing fired early
 * is missed.
 */
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.StatusEffects;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Battle, synergies and advisors in the Gameplay scene.</summary>
    public class BattleTests : GameTest
    {
        static GameLoopManager Loop => GameLoopManager.Instance;

        /// <summary>Buys two cards, places them and starts the battle, as the player types it.</summary>
        static void StartBattleFromTheShop()
        {
            // The hand path has no index, so each drag takes the first card in the hand: the
            // second bought card becomes first once the first one is placed.
            foreach (var line in new[] { "click Canvas/ShopPanel/ShopHand/ShopCard(Clone)[0]", "click Canvas/ShopPanel/ShopHand/ShopCard(Clone)[1]",
                         "click Canvas/ShopPanel/ShopHand/CloseButton",
                         "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot2", "up Bench/Slot2",
                         "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot3", "up Bench/Slot3",
                         "click Canvas/SetupPanel/StartBattleButton" })
                Program.Execute(line);
            // Fails unless combat begins within the 20 passed to RunUntil.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 20f));
        }

        static UnitEntity Spawn(string unit, int slot)
        {
            BenchManager.Instance.SpawnUnitOnSpecificSlot(Resources.Load<UnitStatsSO>("Units/" + unit), Engine.FindByPath("Bench/Slot" + slot).GetComponent<BenchSlot>());
            // Half a second lets the spawned unit settle before its slot's occupant is read.
            Engine.RunSeconds(0.5f);
            return Engine.FindByPath("Bench/Slot" + slot).GetComponent<BenchSlot>().Occupant.GetComponent<UnitEntity>();
        }

        /// <summary>A lethal hit that lands (a unit may dodge a hit).</summary>
        static void Kill(UnitEntity unit) => Assert.True(Enumerable.Range(0, 20).Any(_ => unit.TakeDamage(unit.MaxHealth * 10f, null, false)));

        [Fact]
        public void ABattleFromTheShopCastsAbilitiesAndAppliesStatuses()
        {
            StartLobbyMatch();
            // Every counter must end above zero, which shows the battle really cast, hit and both
            // applied and removed statuses.
            int abilities = 0, applied = 0, removed = 0, hits = 0;
            bool? playerWon = null;
            BattleEventBus.Instance.OnAbilityExecuted += (caster, ability) => abilities++;
            BattleEventBus.Instance.OnDamageDealt += d => hits++;
            StatusEffectSystem.Instance.OnEffectApplied += (u, e) => applied++;
            StatusEffectSystem.Instance.OnEffectRemoved += (u, e) => removed++;
            // Stays null until the battle ends; the bool is whether the player won.
            Loop.OnBattleEnded += won => playerWon = won;

            StartBattleFromTheShop();
            Assert.True(Engine.RunUntil(() => playerWon.HasValue, 60f), "the battle did not end");
            Assert.True(hits > 0 && abilities > 0 && applied > 0 && removed > 0, $"hits {hits}, abilities {abilities}, statuses {applied}/{removed}");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ElementAdvantageChangesDamage()
        {
            StartLobbyMatch();
            var fire = Spawn("FireBaby", 0);
            var metal = Spawn("MetalBaby", 1);
            var earth = Spawn("EarthBaby", 2);

            // canCrit: false keeps the damage fixed, so exact values can be compared.
            var strong = DamageCalculator.Calculate(fire.gameObject, metal.gameObject, canCrit: false);
            Assert.Equal(ElementalRelation.Strong, strong.ElementRelation);
            // Fire beats Metal: FireBaby's 12 × 1.25 = 15.
            Assert.Equal(12f * 1.25f, strong.FinalDamage, 3);
            var neutral = DamageCalculator.Calculate(fire.gameObject, earth.gameObject, canCrit: false);
            Assert.Equal(ElementalRelation.Neutral, neutral.ElementRelation);
            Assert.Equal(12f, neutral.FinalDamage, 3);
            var weak = DamageCalculator.Calculate(metal.gameObject, fire.gameObject, canCrit: false);
            Assert.Equal(ElementalRelation.Weak, weak.ElementRelation);
            // Metal is weak against Fire: MetalBaby's 13 × 0.85 = 11.05.
            Assert.Equal(13f * 0.85f, weak.FinalDamage, 3);
            // Same element on both sides: 12 × 0.9 = 10.8.
            Assert.Equal(12f * 0.9f, DamageCalculator.Calculate(fire.gameObject, fire.gameObject, canCrit: false).FinalDamage, 3);
        }

        [Fact]
        public void AStatusEffectAppliesTicksAndExpiresDuringCombat()
        {
            StartLobbyMatch();
            StartBattleFromTheShop();
            // The enemy with the most current health.
            var target = BattleManager.Instance.GetUnitsOfTeam(Team.Enemy).OrderByDescending(u => u.CurrentHealth).First();
            IStatusEffect expired = null;
            StatusEffectSystem.Instance.OnEffectRemoved += (u, e) => { if (u == target) expired = e; };

            float health = target.CurrentHealth;
            // The test expects the effect gone after 1.2 s, so it lasts no longer than that.
            StatusEffectSystem.Instance.ApplyEffect(target, new DamageOverTimeStatusEffect("debuff_burn", "debuff_burn", 1f, 5f, null));
            Assert.True(StatusEffectSystem.Instance.HasEffect(target, "debuff_burn"));

            Engine.RunSeconds(1.2f);
            // Still in Combat, so the burn ended by expiring, not because the battle ended.
            Assert.Equal(GamePhase.Combat, Loop.CurrentPhase);
            Assert.False(StatusEffectSystem.Instance.HasEffect(target, "debuff_burn"));
            // The removal event carries the same effect id that was applied.
            Assert.Equal("debuff_burn", expired?.EffectId);
            Assert.True(target.CurrentHealth < health);
        }

        [Fact]
        public void GuerreiraBringsBackTheFirstFallenAllyOncePerBattle()
        {
            StartLobbyMatch();
            var guerreira = Resources.Load<AdvisorSO>("Advisors/Guerreira");
            AdvisorType? passive = null;
            AdvisorPassivesController.Instance.OnPassiveActivated += (type, text) => passive = type;
            AdvisorManager.Instance.SelectAdvisor(guerreira);
            StartBattleFromTheShop();

            // The first living player unit takes the first lethal hit.
            var unit = BattleManager.Instance.GetUnitsOfTeam(Team.Player).First(u => !u.IsDead);
            Kill(unit);
            Assert.False(unit.IsDead);
            // Brought back at 30 % of max health, marked by the spectre debuff.
            Assert.Equal(unit.MaxHealth * 0.3f, unit.CurrentHealth, 3);
            Assert.True(StatusEffectSystem.Instance.HasEffect(unit, "guerreira_spectre_debuff"));
            Assert.Equal(AdvisorType.Guerreira, passive);

            var other = BattleManager.Instance.GetUnitsOfTeam(Team.Player).First(u => u != unit && !u.IsDead);
            // A second lethal hit on another ally in the same battle is not undone: the revive is
            // spent.
            Kill(other);
            Assert.True(other.IsDead);
        }

        [Fact]
        public void AnHonorRunOffersUnlockedAdvisorsAndTheClickedOneIsPicked()
        {
            // Loads the scene directly; Honor mode starts with the advisor choice.
            Engine.LoadScene("Gameplay");
            Loop.SetGameMode(GameMode.Honor);
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.AdvisorSelection, 5f));
            // One more second before the cards in the hand are read.
            Engine.RunSeconds(1f);

            var hand = Engine.FindByPath("Canvas/AdvisorSelection/Panel/AdvisorHand").transform;
            // Three advisor cards are offered.
            Assert.Equal(3, hand.childCount);
            // Clicks the second card (index 1).
            Program.Execute("click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)[1]");
            var picked = AdvisorManager.Instance.CurrentAdvisor;
            Assert.NotNull(picked);
            // The advisor picked from that card is a default one.
            Assert.True(picked.IsDefault);
            // Picking an advisor moves the game on from AdvisorSelection.
            Assert.NotEqual(GamePhase.AdvisorSelection, Loop.CurrentPhase);
        }
    }
}
