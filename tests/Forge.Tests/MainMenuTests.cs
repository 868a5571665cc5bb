/*
 * Drives the first scene as a player would, through typed click, key and wait commands. Results
 * are read from which objects are present, from label text and from SaveManager's profile data.
 * CreateProfile goes from the title to the profile screen and picks a slot and an icon.
 * StartFromTheHub goes from the hub's level card through advisor selection to the first shop.
 * Restart starts the player again on the same data folder, so saved profiles and runs can be
 * checked as after a relaunch.
 */
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Lobby;
using Forge.Player;
using Forge.View.UI.Core;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>The first scene as the player runs it: title, profile slots, the lobby hub, the loading screen and the trip to a match and back.</summary>
    public class MainMenuTests : GameTest
    {
        /// <summary>
        /// Profile slot buttons; tests pick one by appending a zero-based index such as [1].
        /// </summary>
        const string Slots = "Canvas/ProfilePanel/Slots/ProfileSlot(Clone)";
        const string Icons = "Canvas/ProfilePanel/IconSelectionPanel";
        /// <summary>
        /// This is the first level card of the Play tab's carousel, and the first test checks that
        /// it starts an Honor run.
        /// </summary>
        const string LevelCard = "Canvas/LobbyPanel/PlayTab/Carousel/Content/Slot_0/HonorLevelCard(Clone)";

        static GameLoopManager Loop => GameLoopManager.Instance;
        static SaveManager Save => SaveManager.Instance;

        static void Type(params string[] lines) { foreach (var line in lines) Program.Execute(line); }
        /// <summary>
        /// A path counts as active when FindByPath, called with false, returns an object for it;
        /// Text uses the default lookup instead.
        /// </summary>
        static bool Active(string path) => Engine.FindByPath(path, false) != null;
        static string Text(string path) => Engine.FindByPath(path).GetComponent<TMPro.TMP_Text>().text;
        /// <summary>
        /// Keeps only the described lines under Canvas/Hand/, so a hand can be compared as text
        /// before and after a restart.
        /// </summary>
        static string HandText() => string.Join("\n", ScreenText.Describe().Split('\n').Where(l => l.StartsWith("Canvas/Hand/")));

        /// <summary>Runs the player again on the same data folder, as a restart does, and opens the profile screen.</summary>
        void Restart()
        {
            // Seed 1 and the shared data folder let the new run read the saves the earlier one
            // wrote.
            Program.Start(seed: 1, dataPath: DataPath);
            Engine.LoadScene(Scenes.First);
            Type("wait 1", "click Canvas/MainPanel/PlayButton", "wait 1");
        }

        static void CreateProfile(int slotIndex, int iconIndex)
        {
            // Goes from the title through Play to the slot, then picks an icon and confirms;
            // afterwards the first test finds the lobby panel open and the profile loaded.
            Type("wait 1", "click Canvas/MainPanel/PlayButton", "wait 1", $"click {Slots}[{slotIndex}]", "wait 1",
                $"click {Icons}/Grid/ProfileIconButton(Clone)[{iconIndex}]", $"click {Icons}/ConfirmButton", "wait 1");
        }

        /// <summary>The Play tab's level card loads Gameplay for an Honor run; the advisor pick leads to the first shop.</summary>
        static void StartFromTheHub()
        {
            Type($"click {LevelCard}");
            // Loop can still be null while Gameplay loads, so it is checked before its phase is
            // read.
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.AdvisorSelection, 10f));
            // Picking the advisor is what moves the match on to Shopping.
            Type("wait 1", "click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 10f));
        }

        [Fact]
        public void NewProfileReachesTheHubStartsARunComesBackAndIsStillThereAfterARestart()
        {
            Engine.LoadScene(Scenes.First);
            CreateProfile(slotIndex: 1, iconIndex: 1);
            // Slot index 1 is stored as ProfileSlot 2: the panel counts slots from zero, the saved
            // profile from one.
            Assert.Equal(2, Save.CurrentProfile.ProfileSlot);
            Assert.Equal("icon_fire", Save.CurrentProfile.ProfileIconId);
            Assert.True(Active("Canvas/LobbyPanel"));
            Assert.False(Active("Canvas/ProfilePanel"));

            // The Play tab's level card loads Gameplay through the loading screen
            Type($"click {LevelCard}");
            var loading = LoadingScreenUI.Instance.GetComponent<CanvasGroup>();
            // The loading screen must turn fully opaque within one second of the click. It must
            // then fade to fully transparent once Gameplay has its loop.
            Assert.True(Engine.RunUntil(() => loading.alpha >= 1f, 1f));
            Assert.True(Engine.RunUntil(() => Loop != null && loading.alpha <= 0f, 10f));
            Assert.Equal(GameMode.Honor, Loop.CurrentGameMode);
            Type("wait 1", "click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 10f));

            // The Setup autosave shows the indicator, which fades out again
            var indicator = Engine.FindByPath("Canvas/AutoSaveIndicator").GetComponent<CanvasGroup>();
            // Buying a card and closing the shop moves the match into Setup, and the active run
            // already exists at that point.
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "click Canvas/ShopPanel/ShopHand/CloseButton");
            Assert.True(Save.HasActiveRun());
            // The indicator has one second to show fully and then three more to fade out.
            Assert.True(Engine.RunUntil(() => indicator.alpha >= 1f, 1f));
            Assert.True(Engine.RunUntil(() => indicator.alpha <= 0f, 3f));

            // Save and quit goes back to the menu, where the loaded profile opens the hub with the run to resume
            Type("key Escape", "click Canvas/PauseMenu/Panel/Content/QuitButton", "wait 0.5", "click Canvas/PauseMenu/QuitConfirm/QuitPanel/SaveAndQuitButton");
            // Waits for the hub to open and the loading fade to finish; the title panel stays
            // hidden because the profile is still loaded.
            Assert.True(Engine.RunUntil(() => Active("Canvas/LobbyPanel") && loading.alpha <= 0f, 5f));
            Assert.False(Active("Canvas/MainPanel"));
            // The run saved on quitting is offered on the Play tab.
            Assert.True(Active("Canvas/LobbyPanel/PlayTab/ResumeRun"));

            Restart();
            // After the restart, slot [1] shows the saved profile's text and slot [0] shows the
            // localized empty label.
            Assert.Contains("Zenith", Text($"{Slots}[1]/Info"));
            Assert.Contains(Forge.Core.Localization.LocalizationExtensions.Loc("ui_profile_empty"), Text($"{Slots}[0]/Info"));
            Type($"click {Slots}[1]", "wait 1");
            Assert.True(Active("Canvas/LobbyPanel/PlayTab/ResumeRun"));
            // Loading the slot brings back the icon chosen before the restart.
            Assert.Equal("icon_fire", Save.CurrentProfile.ProfileIconId);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void DeletingAProfileAsksFirstAndCreatingOneNeedsAnIcon()
        {
            Engine.LoadScene(Scenes.First);
            CreateProfile(slotIndex: 0, iconIndex: 0);
            // Escape leaves the hub for the title, and Play reopens the profile screen where the
            // delete button is.
            Type("key Escape", "wait 1", "click Canvas/MainPanel/PlayButton", "wait 1");

            Type($"click {Slots}[0]/DeleteButton");
            Assert.True(Active("Canvas/ProfilePanel/ConfirmOverlay"));
            Type("click Canvas/ProfilePanel/ConfirmOverlay/NoButton");
            Assert.False(Active("Canvas/ProfilePanel/ConfirmOverlay"));
            // No closes the overlay and keeps the profile: preview 1 belongs to slot [0].
            Assert.NotNull(Save.GetProfilePreview(1));

            Type($"click {Slots}[0]/DeleteButton", "click Canvas/ProfilePanel/ConfirmOverlay/YesButton", "wait 0.1");
            // Yes deletes the profile, which also clears the loaded profile and the slot's
            // preview.
            Assert.Null(Save.CurrentProfile);
            Assert.Null(Save.GetProfilePreview(1));
            Assert.Contains(Forge.Core.Localization.LocalizationExtensions.Loc("ui_profile_empty"), Text($"{Slots}[0]/Info"));

            // An empty slot asks for an icon; Confirm does nothing before one is picked, and Cancel creates nothing
            Type($"click {Slots}[0]", "wait 1", $"click {Icons}/ConfirmButton");
            // Confirm with no icon picked leaves the icon panel open and loads no profile.
            Assert.True(Active(Icons));
            Assert.Null(Save.CurrentProfile);
            Type($"click {Icons}/CancelButton", "wait 1");
            Assert.False(Active(Icons));
            // Cancel closes the icon panel without saving a profile into the slot.
            Assert.Null(Save.GetProfilePreview(1));
            Assert.True(Active("Canvas/ProfilePanel"));
        }

        [Fact]
        public void TheMenuMovesBetweenTitleProfilesAndTheHub()
        {
            Engine.LoadScene(Scenes.First);
            Type("wait 1");
            Assert.True(Active("Canvas/MainPanel"));
            // At start only the title panel is present, and neither the profile screen nor the hub
            // is.
            Assert.False(Active("Canvas/ProfilePanel") || Active("Canvas/LobbyPanel"));

            Type("click Canvas/MainPanel/PlayButton", "wait 1");
            Assert.True(Active("Canvas/ProfilePanel"));
            Assert.False(Active("Canvas/MainPanel"));
            Type("click Canvas/ProfilePanel/BackButton", "wait 1");
            Assert.True(Active("Canvas/MainPanel"));
            Assert.False(Active("Canvas/ProfilePanel"));

            CreateProfile(slotIndex: 2, iconIndex: 0);
            Assert.True(Active("Canvas/LobbyPanel/PlayTab/Carousel"));
            // Play's sub-tabs are Normal and Ranked (D/A); Q/E move to the tabs beside it (Quests, Cosmetics)
            Type("key D");
            Assert.False(Active("Canvas/LobbyPanel/PlayTab"));
            // A goes back to the sub-tab the hub started on before E moves one tab over.
            Type("key A", "key E");
            Assert.True(Active("Canvas/LobbyPanel/CosmeticsTab"));
            Type("key Q");
            // Q moves back from Cosmetics to the Play tab with its carousel.
            Assert.True(Active("Canvas/LobbyPanel/PlayTab/Carousel"));

            Type("click Canvas/LobbyPanel/TopBar/HomeButton", "wait 1");
            Assert.True(Active("Canvas/MainPanel"));
            Assert.False(Active("Canvas/LobbyPanel"));
            // Clicking a slot that already holds a profile goes straight to the hub, without the
            // icon panel.
            Type("click Canvas/MainPanel/PlayButton", "wait 1", $"click {Slots}[2]", "wait 1");
            Assert.True(Active("Canvas/LobbyPanel"));
            Assert.False(Active(Icons));
            // Escape from the hub returns to the title, as the Home button does.
            Type("key Escape", "wait 1");
            Assert.True(Active("Canvas/MainPanel"));
            Assert.False(Active("Canvas/LobbyPanel"));
        }

        [Fact]
        public void AMatchLeftMidwayIsOfferedInTheHubToResumeWithItsHandShownAndTheShopClosedOrToAbandon()
        {
            Engine.LoadScene(Scenes.First);
            CreateProfile(slotIndex: 0, iconIndex: 0);
            StartFromTheHub();
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "click Canvas/ShopPanel/ShopHand/CloseButton");
            // One bought card and a closed shop leave the match in Setup with that card in the
            // hand; the gold and the hand text are kept for comparison after resuming.
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            int gold = CurrencyManager.Instance.CurrentGold;
            string hand = HandText();
            Assert.Contains("/Visuals/Name: ", hand);

            Restart();
            Type($"click {Slots}[0]", "wait 1");
            Assert.True(Active("Canvas/LobbyPanel/PlayTab/ResumeRun"));
            // While a run is saved, the resume offer replaces the level carousel.
            Assert.False(Active("Canvas/LobbyPanel/PlayTab/Carousel"));
            Type("click Canvas/LobbyPanel/PlayTab/ResumeRun/ResumeButton");
            // Resuming lands in Setup, the phase the run was saved in, not in Shopping.
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.Setup, 10f));
            Assert.Equal(GameMode.Honor, Loop.CurrentGameMode);
            Assert.Equal(gold, CurrencyManager.Instance.CurrentGold);
            Assert.Single(Forge.View.UI.PlayerHandController.Instance.GetHandSnapshot());
            Assert.Equal(hand, HandText());                       // the restored card shows as before saving
            Assert.False(Active("Canvas/ShopPanel/ShopHand"));    // and the shop stays closed in Setup

            // A second restart reaches the same save to test Abandon.
            Restart();
            Type($"click {Slots}[0]", "wait 1", "click Canvas/LobbyPanel/PlayTab/ResumeRun/AbandonButton");
            // Abandon deletes the saved run, and the level carousel comes back in place of the
            // offer.
            Assert.False(Save.HasActiveRun());
            Assert.True(Active("Canvas/LobbyPanel/PlayTab/Carousel"));
            Assert.False(Active("Canvas/LobbyPanel/PlayTab/ResumeRun"));
            Assert.Empty(Engine.Exceptions);
        }
    }
}
