/*
 * Checks gamepad input end to end. InputReader switches the current device on the last input and
 * shows or hides the cursor to match. D-pad presses move EventSystem focus through the title,
 * options and profile screens. In a match, the pad buys, places, merges and swaps units. Pad sends
 * each control name as a "pad" console command, and "wait" or Engine.Step advance frames so the UI
 * can react. Menu tests start from Scenes.First, and match tests start from StartLobbyMatch.
 */
using System.Collections.Generic;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.InputManagement;
using Forge.Core.Logic;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Player;
using Forge.View.UI;
using Forge.View.UI.Shop;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Input devices, gamepad menu navigation and cursor, gamepad control in a match: typed gamepad input.</summary>
    public class GamepadInputTests : GameTest
    {
        static GameLoopManager Loop => GameLoopManager.Instance;
        static PlayerHandController Hand => PlayerHandController.Instance;
        /// <summary>
        /// The object the EventSystem currently focuses; it is null while nothing has focus.
        /// </summary>
        static GameObject Selected => EventSystem.current.currentSelectedGameObject;
        /// <summary>
        /// The unit standing on the slot at this index, or null when the slot is empty.
        /// </summary>
        static UnitEntity OnSlot(int index) => SlotManager.Instance.GetSlotByIndex(index).Occupant?.UnitEntity;
        static UnitStatsSO Unit(string name) => Resources.Load<UnitStatsSO>("Units/" + name);

        /// <summary>
        /// Each button becomes its own command, run in the given order, so one call plays a
        /// sequence of presses.
        /// </summary>
        static void Pad(params string[] buttons)
        {
            foreach (var button in buttons) Program.Execute("pad " + button);
        }

        [Fact]
        public void TheDeviceFollowsTheLastInputAndTheCursorHidesOnGamepad()
        {
            Engine.LoadScene(Scenes.First);
            Program.Execute("wait 1");
            var changes = new List<InputDeviceType>();
            // Collects every device switch in order, so the final assertion checks the whole
            // history.
            InputReader.Instance.OnDeviceChanged += changes.Add;

            // A single face-button press switches to the gamepad and hides the cursor.
            Pad("buttonNorth");
            Assert.True(InputReader.Instance.IsUsingGamepad);
            Assert.False(UnityEngine.Cursor.visible);

            // Moving the mouse and stepping two frames switches back and shows the cursor again.
            Engine.SetMousePosition(new Vector2(200, 300));
            Engine.Step(2);
            Assert.True(UnityEngine.Cursor.visible);

            // History: pad, mouse move, pad, then the Tab key, which counts as MouseKeyboard
            // rather than as a separate device.
            Pad("buttonNorth");
            Program.Execute("key Tab");
            Assert.Equal(new[] { InputDeviceType.Gamepad, InputDeviceType.MouseKeyboard, InputDeviceType.Gamepad, InputDeviceType.MouseKeyboard }, changes);
            Assert.Equal(InputDeviceType.MouseKeyboard, InputReader.Instance.CurrentDevice);
        }

        [Fact]
        public void TheDpadMovesTheFocusThroughTheTitleMenuAndAOpensTheFocusedScreen()
        {
            Engine.LoadScene(Scenes.First);
            Program.Execute("wait 1");
            // No element has focus until the first D-pad press.
            Assert.Null(Selected);

            // The first down press lands on PlayButton instead of moving past it.
            Pad("dpad/down");
            Assert.Equal("PlayButton", Selected.name);
            Pad("dpad/down");
            Assert.Equal("SettingsButton", Selected.name);
            // From Settings, one up press reaches Play and the next wraps to Quit. Down from Quit
            // wraps back to Play.
            Pad("dpad/up", "dpad/up");
            Assert.Equal("QuitButton", Selected.name);
            Pad("dpad/down");
            Assert.Equal("PlayButton", Selected.name);

            Pad("buttonSouth");
            Program.Execute("wait 1");
            // The lookup is checked against null, so a missing panel fails the assertion instead
            // of the lookup.
            Assert.True(Engine.FindByPath("Canvas/ProfilePanel", false) != null);
            // Opening the profile panel hands focus to its first slot.
            Assert.Equal("ProfileSlot(Clone)", Selected.name);
            Assert.Same(Engine.FindByPath("Canvas/ProfilePanel/Slots").transform.GetChild(0).gameObject, Selected);
        }

        [Fact]
        public void AnOptionIsChangedAndAProfileCreatedAndLoadedAgainWithTheGamepadAlone()
        {
            Engine.LoadScene(Scenes.First);
            Program.Execute("wait 1");
            Pad("dpad/down", "dpad/down", "buttonSouth");     // Settings
            Program.Execute("wait 1");
            Assert.Equal("AudioButton", Selected.name);      // the options take the focus when they open
            Pad("dpad/down", "dpad/left");                     // the master volume, one step down
            Pad("dpad/up", "dpad/left", "dpad/left");          // back to the tabs, along to Apply
            Assert.Equal("ApplyButton", Selected.name);
            Pad("buttonSouth");
            Program.Execute("wait 1");
            // After Apply, the master volume one step down is stored as 0.9, compared to three
            // decimal places.
            Assert.Equal(0.9f, Forge.Core.Settings.GameSettings.Instance.Current.MasterVolume, 3);

            Pad("buttonSouth");                                // Play (focused again on the title)
            Program.Execute("wait 1");
            Pad("buttonSouth");                                // the empty first slot: its icon panel takes the focus
            Program.Execute("wait 1");
            Assert.Same(Engine.FindByPath("Canvas/ProfilePanel/IconSelectionPanel/Grid").transform.GetChild(0).gameObject, Selected);
            // Down and South choose the grid's second icon, and two more downs reach
            // ConfirmButton.
            Pad("dpad/down", "buttonSouth", "dpad/down", "dpad/down");
            Assert.Equal("ConfirmButton", Selected.name);
            Pad("buttonSouth");
            Program.Execute("wait 1");
            var icons = Resources.Load<ProfileIconDatabaseSO>("ProfileIconDatabase").Icons;
            Assert.Equal(icons[1].Id, SaveManager.Instance.CurrentProfile.ProfileIconId);

            Pad("buttonEast");                                 // from the hub back to the title
            Program.Execute("wait 1");
            Pad("buttonSouth");                                // Play: the profiles again, without the icon panel
            Program.Execute("wait 1");
            Pad("dpad/down");
            // Without the icon panel, the first down press focuses the first slot, which holds the
            // profile just created.
            Assert.Same(Engine.FindByPath("Canvas/ProfilePanel/Slots").transform.GetChild(0).gameObject, Selected);
            Pad("buttonSouth");                                // the profile just created
            Program.Execute("wait 1");
            // Reaching the LobbyPanel shows the profile loaded and the hub opened.
            Assert.True(Engine.FindByPath("Canvas/LobbyPanel", false) != null);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void AGamepadBuysACardPlacesItOnTheBenchAndStartsTheBattle()
        {
            StartLobbyMatch();
            int gold = CurrencyManager.Instance.CurrentGold;

            // From the default focus in the shop, one up press reaches RerollButton and the next
            // reaches a shop offer.
            Pad("dpad/up");
            Assert.Equal("RerollButton", Selected.name);
            Pad("dpad/up");
            var offer = Selected.GetComponent<ShopCardAdapter>();
            Assert.True(offer != null && offer.IsInShop);
            Pad("buttonSouth");
            // Assert.Single returns the only card in hand, and it must carry the stats of the
            // focused offer.
            Assert.Equal(offer.UnitStats, Assert.Single(Hand.CardsInHand).UnitStats);
            Assert.Equal(gold - offer.Cost, CurrencyManager.Instance.CurrentGold);

            // Start closes the shop and moves the loop to Setup.
            Pad("start");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);
            // South places the hand card on Slot0, where the reticle begins.
            Pad("buttonSouth");
            Program.Execute("wait 0.5");
            Assert.Equal(offer.UnitStats, OnSlot(0).Stats);
            Assert.Empty(Hand.CardsInHand);

            Pad("start");
            // In Setup, Start begins the battle at BattleIntro.
            Assert.Equal(GamePhase.BattleIntro, Loop.CurrentPhase);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void InSetupTheMouseTakesOverFromThePadWhileThePadStaysConnected()
        {
            StartLobbyMatch();
            Pad("dpad/up", "dpad/up", "buttonSouth", "start");   // a card bought with the pad, the shop closed
            // The card navigator sits on the same object as the gameplay coordinator.
            var navigator = GamepadGameplayCoordinator.Instance.GetComponent<GamepadCardNavigator>();
            Assert.True(navigator.IsActive);

            Engine.SetMousePosition(new Vector2(240, 320));   // not where the other test leaves the pointer, so it moves
            Engine.Step(3);
            // The mouse move takes over input and deactivates the navigator while the pad is still
            // connected.
            Assert.False(InputReader.Instance.IsUsingGamepad);
            Assert.False(navigator.IsActive);
        }

        [Fact]
        public void OnAnOccupiedSlotACardMergesAfterConfirmationAndACarriedUnitSwapsPlaces()
        {
            StartLobbyMatch();
            // The purchase event puts the three cards in hand without using the shop or spending
            // gold.
            foreach (var card in new[] { Unit("FireBaby"), Unit("FireBaby"), Unit("WaterChild") })
                BattleEventBus.Instance.TriggerUnitPurchased(card, false);
            Pad("start");
            Assert.Equal(GamePhase.Setup, Loop.CurrentPhase);

            Pad("buttonSouth");                       // the first card onto the slot under the reticle (Slot0)
            Program.Execute("wait 0.5");
            Assert.Equal(Unit("FireBaby"), OnSlot(0).Stats);

            Pad("dpad/down", "buttonSouth");          // back to the hand; the second card onto the same slot asks first
            Program.Execute("wait 0.5");
            // Both cards are still in hand while the confirmation dialog is open, so the merge
            // waits for the answer.
            Assert.Equal(2, Hand.CardCount);
            Pad("buttonSouth");                       // confirm (the dialog's focused button): the card is absorbed by the unit
            Program.Execute("wait 2");
            // After the merge, one card has been used, the board still has a single unit, and that
            // unit records one absorption.
            Assert.Equal(1, Hand.CardCount);
            Assert.Equal(1, SlotManager.Instance.GetOccupiedSlotCount());
            Assert.Equal(1, OnSlot(0).EvolutionData.TotalAbsorptions);

            Pad("dpad/right", "dpad/down", "buttonSouth");    // the reticle to Slot1, back to the hand: the water card onto Slot1
            Program.Execute("wait 0.5");
            // References are kept before the swap so the checks below test identity, not only
            // stats.
            var water = OnSlot(1);
            var fire = OnSlot(0);
            Assert.Equal(Unit("WaterChild"), water.Stats);

            Pad("dpad/left", "buttonSouth");          // pick up the fire unit
            Program.Execute("wait 0.2");               // (the board navigator's repeat delay)
            Pad("dpad/right", "buttonSouth");         // and drop it on the water unit (no merge across stages): they swap
            Program.Execute("wait 1");
            // The same two objects trade slots. Their x positions match their new slots to one
            // decimal place, so the units moved and not only the data.
            Assert.Same(fire, OnSlot(1));
            Assert.Same(water, OnSlot(0));
            Assert.Equal(SlotManager.Instance.GetSlotByIndex(1).transform.position.x, fire.transform.position.x, 1);
            Assert.Equal(SlotManager.Instance.GetSlotByIndex(0).transform.position.x, water.transform.position.x, 1);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
