/*
 * Tests the core building blocks through the GameTest harness. It covers ElementalPoints
 * arithmetic, SaveManager writing a profile and run to JSON files under DataPath, and recovery
 * from a damaged profile file. Two match flows started by StartLobbyMatch check a shop purchase
 * through gold, hand and purchase message, and a fire synergy crossing its unit threshold. The
 * save tests rely on files written by one SaveManager being read back by a fresh one after the
 * first is destroyed.
 */
using System.IO;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Synergy;
using Forge.View.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    public class CoreBlockTests : GameTest
    {
        [Fact]
        public void ElementalPointsAddSubtractAndSatisfyRecipes()
        {
            // a holds 2 Fire and 1 Water: Total 3, two distinct elements, and Fire dominant
            // because it has the most points.
            var a = ElementalPoints.Single(ElementType.Fire, 2) + ElementalPoints.Single(ElementType.Water, 1);
            Assert.Equal(3, a.Total);
            Assert.Equal(2, a.UniqueElementCount);
            Assert.Equal(ElementType.Fire, a.GetDominant());
            // Taking 5 Fire from 2 leaves Fire at 0 rather than -3, so subtraction stops at zero
            // per element.
            Assert.Equal(0, (a - ElementalPoints.Single(ElementType.Fire, 5)).Fire);
            // Satisfies compares element by element: 2 Fire covers a 2-Fire requirement but not a
            // 3-Fire one.
            Assert.True(a.Satisfies(ElementalPoints.Single(ElementType.Fire, 2)));
            Assert.False(a.Satisfies(ElementalPoints.Single(ElementType.Fire, 3)));
            // Neutral points do not count toward IsEmpty: four Neutral points still read as empty.
            Assert.True(ElementalPoints.Single(ElementType.Neutral, 4).IsEmpty);
            // The 2 Fire points come back as 2 Earth, the element Fire generates in the Wu Xing
            // cycle.
            Assert.Equal(2, a.ShiftWuXing().Earth);
        }

        [Fact]
        public void SaveManagerRoundTripsProfileAndRun()
        {
            // SaveManager is a MonoBehaviour, so it is created by adding it to a new GameObject.
            var save = new GameObject("SaveManager").AddComponent<SaveManager>();
            int autosaves = 0;
            // The counter proves the save below raises the autosave event exactly once.
            save.OnAutoSaveTriggered += () => autosaves++;
            save.CreateNewProfile(1, "icon_a");
            save.AddPersistentGold(40);
            save.CurrentRun.CurrentWave = 5;
            save.CurrentRun.CurrentPhase = GamePhase.Setup;
            save.SaveCurrentRun(true);
            Assert.Equal(1, autosaves);

            // Destroying the first manager means the second starts with no state in memory and has
            // to read everything back from disk.
            Object.DestroyImmediate(save.gameObject);
            var reloaded = new GameObject("SaveManager").AddComponent<SaveManager>();
            // A fresh manager reports no run until a profile is loaded.
            Assert.False(reloaded.HasActiveRun());
            reloaded.LoadProfile(1);
            Assert.True(reloaded.HasActiveRun());
            Assert.Equal(5, reloaded.CurrentRun.CurrentWave);
            Assert.Equal(GamePhase.Setup, reloaded.CurrentRun.CurrentPhase);
            Assert.Equal("icon_a", reloaded.CurrentProfile.ProfileIconId);
            Assert.Equal(40, reloaded.CurrentProfile.PersistentGold);

            // Loading the profile again after DeleteCurrentRun shows the deletion reached the
            // stored run, not only the copy in memory.
            reloaded.DeleteCurrentRun();
            reloaded.LoadProfile(1);
            Assert.False(reloaded.HasActiveRun());
        }

        [Fact]
        public void ADamagedProfileIsCopiedAsideWhenItsSlotIsLoaded()
        {
            var save = new GameObject("SaveManager").AddComponent<SaveManager>();
            save.CreateNewProfile(1, "icon_a");
            // Profiles are stored as Saves/profile_<slot>.json under the harness's DataPath.
            string path = Path.Combine(DataPath, "Saves", "profile_1.json");
            // The JSON breaks off without its closing brace, so it cannot be parsed.
            File.WriteAllText(path, "{\"PersistentGold\": 4");   // cut short

            // LoadProfile still returns true for the damaged slot, and the unreadable text is kept
            // verbatim in a .corrupt file beside the original.
            Assert.True(save.LoadProfile(1));
            Assert.Equal("{\"PersistentGold\": 4", File.ReadAllText(path + ".corrupt"));
        }
    

        [Fact]
        public void AShopPurchaseReachesTheHandThroughTheEventBus()
        {
            StartLobbyMatch();
            string result = null;
            // The handler keeps the last message ShopManager reports for a purchase.
            ShopManager.Instance.OnPurchaseResult += m => result = m;
            int gold = CurrencyManager.Instance.CurrentGold;
            // Clicks the first shop card by its scene path. As the gold check shows, this card
            // costs 3 gold.
            Forge.Player.Program.Execute("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)");
            Assert.Equal(1, PlayerHandController.Instance.CardCount);
            Assert.Equal(gold - 3, CurrencyManager.Instance.CurrentGold);
            // The purchase message contains the word the test matches, which proves the success
            // path ran.
            Assert.Contains("comprado", result);
        }

        [Fact]
        public void TeamSynergyActivatesAtItsThreshold()
        {
            StartLobbyMatch();
            // FireBaby is loaded from Resources/Units and spawned directly on bench slots,
            // bypassing the shop.
            var fire = Resources.Load<UnitStatsSO>("Units/FireBaby");
            BenchManager.Instance.SpawnUnitOnSpecificSlot(fire, Engine.FindByPath("Bench/Slot0").GetComponent<BenchSlot>());
            // Half a second of game time lets the synergy system recount after the spawn.
            Engine.RunSeconds(0.5f);
            // One fire unit is counted toward syn_fire but is still below the threshold, so the
            // synergy is not active.
            Assert.Equal(1, TeamSynergySystem.Instance.GetUnitCountForSynergy("syn_fire"));
            Assert.False(TeamSynergySystem.Instance.ActiveSynergies.ContainsKey("syn_fire"));

            BenchManager.Instance.SpawnUnitOnSpecificSlot(fire, Engine.FindByPath("Bench/Slot1").GetComponent<BenchSlot>());
            Engine.RunSeconds(0.5f);
            // The second fire unit reaches the threshold and the synergy becomes active.
            Assert.True(TeamSynergySystem.Instance.ActiveSynergies.ContainsKey("syn_fire"));

            // the tier bonus (+10% ATK) applies in battle
            Forge.Player.Program.Execute("click Canvas/ShopPanel/ShopHand/CloseButton");
            // Closing the shop and pressing Start Battle moves the loop toward Combat. The wait
            // allows up to 20 seconds of game time.
            Forge.Player.Program.Execute("click Canvas/SetupPanel/StartBattleButton");
            Assert.True(Engine.RunUntil(() => GameLoopManager.Instance.CurrentPhase == GamePhase.Combat, 20f));
            var unit = Engine.FindByPath("Bench/Slot0").GetComponent<BenchSlot>().Occupant.GetComponent<Forge.Core.Logic.UnitEntity>();
            // The unit on Slot0 carries an attack modifier of 0.1, compared to three decimal
            // places, which comes from the active synergy tier.
            Assert.Equal(0.1f, Forge.Core.Systems.Effects.StatModifierCalculator.GetAttackModifier(unit), 3);
        }
    }
}
