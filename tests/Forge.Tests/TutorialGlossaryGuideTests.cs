/*
 * Plays a new profile's first run through typed commands and checks the tutorial's step index, its
 * bubble text and the profile saved to disk, then the hub's glossary and guide. SavedProfile reads
 * profile_1.json from the test's own data folder, so the asserts see what was written and not what
 * is held in memory. SaveAndQuitToTheHub goes through the pause menu's save-and-quit, which the
 * tests use to return to the hub between a run and the glossary, or to resume the run later.
 */
using System.IO;
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Domains.Tutorial;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>The first-run tutorial in a new profile's first match, and the hub's glossary and guide, as typed.</summary>
    public class TutorialGlossaryGuideTests : GameTest
    {
        const string Bubble = "Canvas/Tutorial/View/Bubble";
        const string Glossary = "Canvas/LobbyPanel/GlossaryTab";

        static GameLoopManager Loop => GameLoopManager.Instance;
        static TutorialManager Tutorial => TutorialManager.Instance;

        static void Type(params string[] lines) { foreach (var line in lines) Program.Execute(line); }
        static string Text(string path) => Engine.FindByPath(path).GetComponent<TMPro.TMP_Text>().text;
        /// <summary>
        /// FindByPath with false gives null for an absent object, so this is a presence check that
        /// does not fail the test.
        /// </summary>
        static bool Active(string path) => Engine.FindByPath(path, false) != null;
        /// <summary>
        /// Slot 1 is the profile OpenHub creates in the first slot.
        /// </summary>
        ProfileSaveData SavedProfile() => JsonUtility.FromJson<ProfileSaveData>(File.ReadAllText(Path.Combine(DataPath, "Saves", "profile_1.json")));

        static void SaveAndQuitToTheHub() =>
            Type("key Escape", "wait 1", "click Canvas/PauseMenu/Panel/Content/QuitButton", "wait 1",
                "click Canvas/PauseMenu/QuitConfirm/QuitPanel/SaveAndQuitButton", "wait 3");

        [Fact]
        public void TheTutorialAdvancesOnlyOnTheEventEachStepWaitsForAndIsNotShownOnceCompleted()
        {
            OpenHub();
            StartHonorRun();
            Assert.True(Engine.RunUntil(() => Tutorial.IsTutorialActive, 1f));
            Assert.Equal("tutorial_buy_body".Loc(), Text($"{Bubble}/Body"));
            // The first step waits for a purchase, so it shows no Continue button.
            Assert.False(Active($"{Bubble}/ContinueButton"));

            // Purchase → close the shop → place on the bench → confirm; another event does not advance a step
            Type("click Canvas/ShopPanel/ShopHand/RerollButton");
            // A reroll is not the purchase step 0 waits for, so the index stays at 0.
            Assert.Equal(0, Tutorial.CurrentIndex);
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)");
            Assert.Equal(1, Tutorial.CurrentIndex);
            Assert.Equal("tutorial_close_shop_body".Loc(), Text($"{Bubble}/Body"));
            // A second purchase does not advance step 1, which waits for the shop to close.
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)");
            Assert.Equal(1, Tutorial.CurrentIndex);
            Type("click Canvas/ShopPanel/ShopHand/CloseButton");
            Assert.Equal(2, Tutorial.CurrentIndex);
            Type("down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0");
            Assert.Equal(3, Tutorial.CurrentIndex);
            // Placing the unit reaches the last step, but completion is written only once Continue
            // is clicked.
            Assert.False(SavedProfile().HasCompletedTutorial);
            Type($"click {Bubble}/ContinueButton", "wait 1");
            Assert.False(Tutorial.IsTutorialActive);
            Assert.False(Active("Canvas/Tutorial/View"));
            Assert.True(SavedProfile().HasCompletedTutorial);

            // The profile's next match goes without it
            SaveAndQuitToTheHub();
            // Resumes the saved run; it comes back in Setup because the shop was already closed.
            Type("click Canvas/LobbyPanel/PlayTab/ResumeRun/ResumeButton");
            Assert.True(Engine.RunUntil(() => Loop != null, 3f));
            Type("wait 3");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            Assert.False(Tutorial.IsTutorialActive);
            Assert.False(Active("Canvas/Tutorial/View"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AGlossaryCreatureStaysLockedUntilItsSpeciesIsBoughtAndItsTreeShowsTheLineage()
        {
            OpenHub();
            // Two Q presses move the hub to the glossary tab; two E presses move it back.
            Type("key Q", "key Q", "wait 1");
            var database = Resources.Load<CreatureDatabaseSO>("Data/CreatureDatabase");
            // With nothing discovered yet, every creature's card shows "???" in place of its name.
            foreach (var creature in database.AllCreatures)
                Assert.Equal("???", Text($"{Glossary}/Grid/Slot_{creature.name}/GlossaryCard(Clone)/Visuals/Name"));

            Type("key E", "key E", "wait 1");
            StartHonorRun();
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)");
            // Single() requires exactly one discovered species after one purchase; that species is
            // the one looked up.
            var bought = database.GetBySpeciesId(SaveManager.Instance.CurrentProfile.DiscoveredUnits.Single());
            SaveAndQuitToTheHub();
            Type("key Q", "key Q", "wait 1");

            string card = $"{Glossary}/Grid/Slot_{bought.name}/GlossaryCard(Clone)";
            Assert.Equal(bought.UnitName.Value, Text($"{card}/Visuals/Name"));
            // Exactly one card is named after the run, the bought one.
            Assert.Single(database.AllCreatures, c => Text($"{Glossary}/Grid/Slot_{c.name}/GlossaryCard(Clone)/Visuals/Name") != "???");
            Type($"click {card}", "wait 1");
            Assert.Equal(bought.UnitName.Value, Text($"{Glossary}/Details/Name"));

            // Its evolution tree: the bought baby is named, what it evolves into is still a silhouette
            Type($"click {Glossary}/Details/EvolutionTreeButton", "wait 1");
            var nodes = Engine.FindByPath($"{Glossary}/EvolutionTree/Viewport/Nodes").GetComponentsInChildren<Forge.View.UI.Glossary.EvolutionTreeNodeUI>();
            Assert.True(nodes.Length >= 2);
            // Only the bought baby is unlocked in its tree; a Child-stage node it can evolve into
            // stays locked.
            Assert.Equal(new[] { bought }, nodes.Where(n => n.IsUnlocked).Select(n => n.Stats));
            Assert.Contains(nodes, n => n.Stats.EvolutionStage == EvolutionStage.Child && !n.IsUnlocked);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheGuideOpensFromTheHubWithItsTabsInOrderAndClosesBackToIt()
        {
            OpenHub();
            Type("click Canvas/LobbyPanel/TopBar/GuideButton", "wait 1");
            // The guide's first two tabs must come in this order, and the first tab opens by
            // default.
            Assert.Equal(new[] { "The Round", "Evolution" }, new[] { 0, 1 }.Select(i => Text($"Canvas/GuidePanel/TabBar/GuideTabButton(Clone)[{i}]/Label")));
            Assert.Equal("Shop", Text("Canvas/GuidePanel/Content/GuideSectionCard(Clone)[0]/Title"));
            Type("click Canvas/GuidePanel/TabBar/GuideTabButton(Clone)[1]", "wait 1");
            Assert.Equal("Fusion", Text("Canvas/GuidePanel/Content/GuideSectionCard(Clone)[0]/Title"));
            // Escape closes the guide and leaves the hub's play tab showing.
            Type("key Escape", "wait 1");
            Assert.DoesNotContain("Canvas/GuidePanel", ScreenText.Describe());
            Assert.True(Active("Canvas/LobbyPanel/PlayTab"));
        }
    }
}
