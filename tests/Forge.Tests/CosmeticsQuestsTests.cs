/*
 * Drives the player through scripted input lines to check quests and cosmetics end to end. Helpers
 * run each line through Program.Execute in order, creating a fresh profile either in the hub or in
 * the shop phase of an honor match. Assertions then read profile state from SaveManager and
 * on-screen text by scene path. Restarting runs Program again on the same DataPath, so checks made
 * after it see only what was saved. Some steps raise game events directly on BattleEventBus or
 * call CosmeticManager instead of clicking.
 */
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.Core.Systems.Cosmetics;
using Forge.Core.Systems.Events;
using Forge.Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Quests tracked in a match and shown in the hub, and the hub's cosmetics collection, as the player runs them.</summary>
    public class CosmeticsQuestsTests : GameTest
    {
        /// <summary>
        /// The first profile slot clone, index [0], which every helper opens.
        /// </summary>
        const string Slot0 = "Canvas/ProfilePanel/Slots/ProfileSlot(Clone)[0]";
        const string Cosmetics = "Canvas/LobbyPanel/CosmeticsTab";

        static SaveManager Save => SaveManager.Instance;
        static GameLoopManager Loop => GameLoopManager.Instance;

        static void Type(params string[] lines) { foreach (var line in lines) Program.Execute(line); }
        static string Text(string path) => Engine.FindByPath(path).GetComponent<TMPro.TMP_Text>().text;
        /// <summary>
        /// Single throws if the quest is not among the active profile quests or appears twice, and
        /// only the first progress counter is read.
        /// </summary>
        static int Progress(string questId) => Save.CurrentProfile.ActiveProfileQuests.Single(q => q.QuestId == questId).CurrentProgress[0];

        /// <summary>
        /// Loads the first scene, presses Play, takes empty slot 0, picks the icon at index [1] and
        /// confirms; the waits let each panel appear before the next click.
        /// </summary>
        static void NewProfileInTheHub()
        {
            Engine.LoadScene(Scenes.First);
            Type("wait 1", "click Canvas/MainPanel/PlayButton", "wait 1", $"click {Slot0}", "wait 1",
                "click Canvas/ProfilePanel/IconSelectionPanel/Grid/ProfileIconButton(Clone)[1]",
                "click Canvas/ProfilePanel/IconSelectionPanel/ConfirmButton", "wait 1");
        }

        /// <summary>Runs the player again on the same data folder and opens the saved profile in the hub.</summary>
        void RestartIntoTheHub()
        {
            // Seed 1 and the same DataPath mean the profile saved by the previous run is loaded,
            // so clicking the slot opens it without icon selection.
            Program.Start(seed: 1, dataPath: DataPath);
            Engine.LoadScene(Scenes.First);
            Type("wait 1", "click Canvas/MainPanel/PlayButton", "wait 1", $"click {Slot0}", "wait 1");
        }

        /// <summary>
        /// Picks the honor level card in carousel slot 0, then polls up to 10 seconds for advisor
        /// selection, guarding Loop against null, picks an advisor and polls again until the shop
        /// opens.
        /// </summary>
        static void NewProfileInTheShopOfAnHonorMatch()
        {
            NewProfileInTheHub();
            Type("click Canvas/LobbyPanel/PlayTab/Carousel/Content/Slot_0/HonorLevelCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.AdvisorSelection, 10f));
            Type("wait 1", "click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 10f));
        }

        [Fact]
        public void AQuestCompletedInAMatchUnlocksAHatThatStaysEquippedAfterARestart()
        {
            NewProfileInTheShopOfAnHonorMatch();

            // "Buy 2 units": the first purchase advances it, the second completes it, grants the hat and shows the toast
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "wait 1");
            // After one purchase the quest's first counter reads 1.
            Assert.Equal(1, Progress("quest_buy_units"));
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "wait 1");
            Assert.Contains("quest_buy_units", Save.CurrentProfile.CompletedProfileQuests);
            // Equal against an array requires the unlocked list to hold exactly this one cosmetic.
            Assert.Equal(new[] { "hat_crown" }, Save.CurrentProfile.UnlockedCosmetics);
            Assert.Equal("quest_buy_units_title".Loc(), Text("Canvas/QuestNotification/Title"));
            // An alpha above 0.9 is taken to mean the toast is fully shown.
            Assert.True(Engine.FindByPath("Canvas/QuestNotification").GetComponent<CanvasGroup>().alpha > 0.9f);

            // Save and quit with a unit on the bench: the hub offers Resume with the run's MVP
            Type("click Canvas/ShopPanel/ShopHand/CloseButton", "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0",
                "key Escape", "wait 1", "click Canvas/PauseMenu/Panel/Content/QuitButton", "wait 1",
                "click Canvas/PauseMenu/QuitConfirm/QuitPanel/SaveAndQuitButton", "wait 3");
            // Back in the hub after save and quit, the first quest card must read as completed
            // rather than show a count.
            Type("key Q", "wait 1");
            Assert.Equal("ui_quest_completed".Loc(), Text("Canvas/LobbyPanel/QuestsTab/Grid/QuestCard(Clone)[0]/Progress"));

            // Cosmetics: the unlocked hat comes first and is selected; Equip saves it and the MVP portrait wears it
            Type("key E", "key E", "wait 1");
            Assert.Equal("cosmetic_hat_crown".Loc(), Text($"{Cosmetics}/Selected/Name"));
            Type($"click {Cosmetics}/Selected/EquipButton");
            Assert.Equal("ui_cosmetic_unequip".Loc(), Text($"{Cosmetics}/Selected/EquipButton/Text"));
            Assert.Equal("ui_cosmetic_equipped".Loc(), Text($"{Cosmetics}/Grid/CosmeticCard(Clone)[0]/Status"));
            Type("key Q", "wait 1");
            // The portrait gets a child object named after the worn cosmetic, so finding it proves
            // the hat is drawn.
            Assert.NotNull(Engine.FindByPath("Canvas/LobbyPanel/PlayTab/ResumeRun/MvpPortrait/UICosmetic_hat_crown"));

            // After a fresh start the equipped list must come from the saved profile, not from
            // memory.
            RestartIntoTheHub();
            Assert.Equal(new[] { "hat_crown" }, Save.CurrentProfile.EquippedCosmetics);
            Type("key E", "wait 1");
            Assert.Equal("ui_cosmetic_equipped".Loc(), Text($"{Cosmetics}/Grid/CosmeticCard(Clone)[0]/Status"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AQuestToastHiddenWhileItShowsStaysHiddenAndTheNextCompletedQuestIsShown()
        {
            NewProfileInTheShopOfAnHonorMatch();
            // No wait follows the second purchase, so the toast is hidden while it is still
            // showing.
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "wait 1", "click Canvas/ShopPanel/ShopHand/ShopCard(Clone)");
            var toast = Engine.FindByPath("Canvas/QuestNotification");
            // Toggling the object off and on mid-animation must not restart the toast: after a
            // wait its alpha is still exactly 0.
            toast.SetActive(false);
            toast.SetActive(true);
            Type("wait 1");
            Assert.Equal(0f, toast.GetComponent<CanvasGroup>().alpha);

            // Wave clears 1 to 3 raised straight on the bus complete another quest, whose toast
            // must show despite the earlier hide.
            for (int wave = 1; wave <= 3; wave++) BattleEventBus.Instance.TriggerWaveCleared(wave);
            Type("wait 1");
            Assert.Equal("quest_clear_waves_title".Loc(), Text("Canvas/QuestNotification/Title"));
            Assert.True(toast.GetComponent<CanvasGroup>().alpha > 0.9f);
        }

        [Fact]
        public void ALockedCosmeticCannotBeEquipped()
        {
            NewProfileInTheHub();
            Type("key F2", "key E", "wait 1");
            // A fresh profile owns no cosmetics, so the selected entry is locked.
            Assert.Empty(Save.CurrentProfile.UnlockedCosmetics);
            Assert.Equal("???", Text($"{Cosmetics}/Selected/Name"));
            Assert.False(Engine.FindByPath($"{Cosmetics}/Selected/EquipButton").GetComponent<UnityEngine.UI.Button>().interactable);
            Type($"click {Cosmetics}/Selected/EquipButton");
            // The manager rejects equipping a locked item directly as well, returning false.
            Assert.False(CosmeticManager.Instance.EquipCosmetic("hat_wizard"));
            Assert.Empty(Save.CurrentProfile.EquippedCosmetics);
        }

        [Fact]
        public void ACompletedQuestUnlocksItsLevelInTheCarousel()
        {
            NewProfileInTheHub();
            // Before the quest is done, slot 2 shows a non-empty requirement text.
            Assert.NotEqual("", Text("Canvas/LobbyPanel/PlayTab/Carousel/Content/Slot_2/HonorLevelCard(Clone)/Requirement"));
            // Four wave clears, raised in the hub without a match, must leave exactly one
            // completed quest, the clear-waves one.
            for (int wave = 1; wave <= 4; wave++) BattleEventBus.Instance.TriggerWaveCleared(wave);
            Assert.Single(Save.CurrentProfile.CompletedProfileQuests, "quest_clear_waves");

            // The carousel is rebuilt from the saved profile, and an empty requirement marks the
            // level as unlocked.
            RestartIntoTheHub();
            Assert.Equal("level_jade_temple_name".Loc(), Text("Canvas/LobbyPanel/PlayTab/Carousel/Content/Slot_2/HonorLevelCard(Clone)/Name"));
            Assert.Equal("", Text("Canvas/LobbyPanel/PlayTab/Carousel/Content/Slot_2/HonorLevelCard(Clone)/Requirement"));
        }
    }
}
