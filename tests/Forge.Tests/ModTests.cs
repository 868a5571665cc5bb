/*
 * Tests mod handling from the lobby hub. Mod folders are written into the data folder's Mods
 * directory, the mod panel is opened and its toggles are clicked. The tests then read ModManager's
 * available and active lists, the saved active ids, the state hash and its label colour, and the
 * portraits AssetSwapper returns. Folders are read on worker threads, so checks that wait on disk
 * reads go through Settle. Restarts call Program.Start on the same data folder, so saved active
 * mods and deleted folders are seen as on a relaunch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Infrastructure.Modding;
using Forge.Core.Systems;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Online;
using Forge.Player;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Mods from the lobby hub: ModPanelUI over ModManager's providers, the template wizard, AssetSwapper.</summary>
    public class ModTests : GameTest
    {
        const string Panel = "Canvas/LobbyPanel/Mods/ModPanel";
        static ModManager Mods => ModManager.Instance;
        static GameLoopManager Loop => GameLoopManager.Instance;

        static void Type(params string[] lines) { foreach (var line in lines) Program.Execute(line); }

        /// <summary>Mod folders are read on worker threads (Task.Run): runs frames, in real time too, until the condition holds.</summary>
        static void Settle(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // The loop gives up after 5000 ms of wall-clock time, and the 1 ms sleep yields to the
            // worker threads between frames. The assertion after it reports a condition that still
            // fails.
            while (!condition() && clock.ElapsedMilliseconds < 5000) { Engine.Step(); Thread.Sleep(1); }
            Assert.True(condition());
        }

        /// <summary>A hand-made mod folder: manifest.json and, for each advisor named, a PNG portrait of that size (or other bytes).</summary>
        void WriteMod(string dir, string manifest, int width = 0, int height = 0, byte[] bytes = null, params string[] advisors)
        {
            // Each mod is a folder under Mods in the test's data folder, and its Sprites/Tamers
            // subfolder is created even when no portrait is written.
            string root = Path.Combine(DataPath, "Mods", dir);
            Directory.CreateDirectory(Path.Combine(root, "Sprites", "Tamers"));
            File.WriteAllText(Path.Combine(root, "manifest.json"), manifest);
            // Without given bytes, the portrait is a short PNG header with its width and height
            // fields filled from the arguments. Each field is four bytes, highest first, so width
            // 64 becomes 0, 0, 0, 64.
            byte[] png = bytes ?? new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
                (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width, (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height, 8, 6, 0, 0, 0 };
            // The same bytes are written once per advisor, to a file named after the advisor with
            // .png; with no advisor names, only the manifest is written.
            foreach (var advisor in advisors) File.WriteAllBytes(Path.Combine(root, "Sprites", "Tamers", advisor + ".png"), png);
        }

        /// <summary>
        /// Asset names of every advisor in the database, so that each one can get a portrait.
        /// </summary>
        static string[] AllAdvisors => Resources.Load<AdvisorDatabaseSO>("Data/AdvisorDatabase").Advisors.Select(a => a.name).ToArray();

        /// <summary>
        /// Reads each listed mod's display name from every child object called Name under the list.
        /// </summary>
        static string[] ListedNames() => Engine.FindByPath(Panel + "/List").GetComponentsInChildren<Transform>()
            .Where(t => t.name == "Name").Select(t => t.GetComponent<TMPro.TMP_Text>().text).ToArray();

        /// <summary>Clicks the toggle of the listed mod with that name, as the player's click does.</summary>
        static void ClickToggle(string modName)
        {
            // Finds the Name label with that text and takes its parent, where the Toggle sits;
            // First throws when no listed mod has that name.
            var item = Engine.FindByPath(Panel + "/List").GetComponentsInChildren<Transform>()
                .First(t => t.name == "Name" && t.GetComponent<TMPro.TMP_Text>().text == modName).parent;
            Assert.True(Engine.Click(item.Find("Toggle").gameObject));
            // Two steps give the panel time to apply the toggle before the caller checks.
            Engine.Step(2);
        }

        static void OpenModPanel()
        {
            OpenHub();
            Type("click Canvas/LobbyPanel/Mods/ModsButton", "wait 1");
            // Waits until at least one mod folder has been read before the list is looked at.
            Settle(() => Mods.AvailableMods.Count > 0);
            Type("wait 1");
        }

        [Fact]
        public void TheHubListsAWizardModForTheDropdownsTamerAHandMadeFolderAndABuiltInModButNotAManifestWithoutId()
        {
            // Three sources are set up: a folder with an Id, one without an Id, and a built-in mod
            // under StreamingAssets' DefaultMods.
            WriteMod("handmade", "{\"Id\":\"com.me.handmade\",\"Name\":\"Hand Made\",\"Version\":\"1\"}");
            WriteMod("noid", "{\"Name\":\"No Id\"}");
            string builtIn = Path.Combine(Application.streamingAssetsPath, "DefaultMods", "classic");
            Directory.CreateDirectory(builtIn);
            File.WriteAllText(Path.Combine(builtIn, "manifest.json"), "{\"Id\":\"com.forge.classic\",\"Name\":\"Classic\"}");
            // The finally deletes the whole StreamingAssets folder, built-in mod included, even
            // when an assertion fails.
            try
            {
                OpenModPanel();
                Type("click " + Panel + "/CloseButton", "wait 1", "click Canvas/LobbyPanel/Mods/ModsButton", "wait 1"); // opened again, it still follows the list
                const string Wizard = "Canvas/LobbyPanel/Mods/ModTemplateWizard";
                // This is the third advisor; the wizard's dropdown lists it as item 2 under its
                // localized name.
                var tamer = Resources.Load<AdvisorDatabaseSO>("Data/AdvisorDatabase").Advisors[2];
                Type("click " + Panel + "/GenerateTemplateButton", "wait 1", "click " + Wizard + "/TamerDropdown",
                    $"click {Wizard}/TamerDropdown/Dropdown List/Item 2: {tamer.LocalizedName}", "click " + Wizard + "/GenerateButton");
                // Generating writes a third folder, so the list grows to three; the manifest
                // without an Id is never listed.
                Settle(() => ListedNames().Length == 3);

                // Both lists are compared sorted, so only their contents count, not their order.
                Assert.Equal(new[] { "Classic", "Hand Made", "My First Tamer Mod" }, ListedNames().OrderBy(n => n));
                Assert.Equal(new[] { "com.forge.classic", "com.me.handmade", "com.player123.my_first_tamer_mod" }, Mods.AvailableMods.Select(m => m.Id).OrderBy(i => i));
                var generated = Mods.AvailableMods.Single(m => m.Id == "com.player123.my_first_tamer_mod");
                Assert.Equal(ModType.Cosmetic, generated.DeclaredType);
                Assert.Equal(new[] { tamer.name }, generated.TargetIds);   // the tamer chosen in the wizard's dropdown
                // The wizard also writes a portrait named after the chosen tamer into the new
                // mod's folder.
                Assert.True(File.Exists(Path.Combine(DataPath, "Mods", "my_first_tamer_mod", "Sprites", "Tamers", tamer.name + ".png")));
                // With no mod enabled, the hash label is green; the dependency test sees it turn
                // yellow once mods are active.
                Assert.True(Engine.FindByPath(Panel + "/Hash").GetComponent<TMPro.TMP_Text>().color == Color.green);
                Assert.Empty(Engine.Exceptions);
            }
            finally { Directory.Delete(Application.streamingAssetsPath, true); }
        }

        [Fact]
        public void AModWhoseDependencyIsNotEnabledIsRefusedAndTheActiveModsComeBackAfterARestart()
        {
            WriteMod("base", "{\"Id\":\"base\",\"Name\":\"Base\",\"Version\":\"1\"}");
            WriteMod("addon", "{\"Id\":\"addon\",\"Name\":\"Addon\",\"Version\":\"1\",\"Dependencies\":[{\"ModId\":\"base\"}]}");
            OpenModPanel();

            // Addon depends on base, which is not enabled yet, so the toggle is refused: nothing
            // becomes active, and the hash keeps the no-mods value.
            ClickToggle("Addon");
            Assert.Empty(Mods.ActiveMods);
            Assert.Equal("", PlayerPrefs.GetString("ForgeBattle_ActiveMods"));
            Assert.Equal(ModManager.NO_MODS_HASH, Mods.ModStateHash);

            ClickToggle("Base");
            ClickToggle("Addon");
            // Enabled in dependency order, both become active and are saved as their ids joined by
            // a comma, in that order.
            Assert.Equal(new[] { "base", "addon" }, Mods.ActiveMods.Select(m => m.Id));
            Assert.Equal("base,addon", PlayerPrefs.GetString("ForgeBattle_ActiveMods"));
            Assert.NotEqual(ModManager.NO_MODS_HASH, Mods.ModStateHash);
            Assert.True(Engine.FindByPath(Panel + "/Hash").GetComponent<TMPro.TMP_Text>().color == Color.yellow);

            // A restart on the same data folder must reload both active mods from the saved
            // preference.
            Program.Start(seed: 1, dataPath: DataPath);
            Engine.LoadScene(Scenes.First);
            Settle(() => Mods.ActiveMods.Count == 2);
        }

        [Fact]
        public void AnEnabledModWhoseDependencyFolderIsGoneIsNotActiveAfterARestart()
        {
            WriteMod("base", "{\"Id\":\"base\",\"Name\":\"Base\",\"Version\":\"1\"}");
            WriteMod("addon", "{\"Id\":\"addon\",\"Name\":\"Addon\",\"Version\":\"1\",\"Dependencies\":[{\"ModId\":\"base\"}]}");
            OpenModPanel();
            ClickToggle("Base");
            ClickToggle("Addon");

            // Removing base's folder before the restart leaves addon with a missing dependency.
            Directory.Delete(Path.Combine(DataPath, "Mods", "base"), true);
            Program.Start(seed: 1, dataPath: DataPath);
            Engine.LoadScene(Scenes.First);
            Settle(() => Mods.AvailableMods.Count == 1);
            Type("wait 1");
            // Only addon is found; it was saved as enabled, yet it does not become active.
            Assert.Empty(Mods.ActiveMods);
        }

        [Fact]
        public void AnEnabledModSwapsTheAdvisorPortraitShownInCombat()
        {
            // A 64 by 32 portrait is written for every advisor, so whichever advisor is picked
            // later has a replacement.
            WriteMod("portraits", "{\"Id\":\"com.me.portraits\",\"Name\":\"Portraits\",\"Version\":\"1\"}", 64, 32, null, AllAdvisors);
            OpenModPanel();
            ClickToggle("Portraits");
            var advisors = Resources.Load<AdvisorDatabaseSO>("Data/AdvisorDatabase").Advisors;
            // The swapped sprite is named Mod_ followed by the advisor's asset name; it is loaded
            // off the main thread, so Settle waits for it.
            Settle(() => AssetSwapper.GetPortrait(advisors[0]).name == "Mod_" + advisors[0].name);

            // An Honor run follows: the advisor is picked, one card is bought and benched, and the
            // battle is started.
            Type("click Canvas/LobbyPanel/Mods/ModPanel/CloseButton", "wait 1", "click Canvas/LobbyPanel/PlayTab/Carousel/Content/Slot_0/HonorLevelCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop != null && Loop.CurrentPhase == GamePhase.AdvisorSelection, 10f));
            Type("wait 1", "click Canvas/AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 10f));
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "wait 1", "click Canvas/ShopPanel/ShopHand/CloseButton",
                "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0", "click Canvas/SetupPanel/StartBattleButton");

            var image = Engine.FindByPath("Canvas/CombatHealth/PlayerPortrait").GetComponent<Image>();
            // The player's portrait in the combat health panel gets its sprite once combat begins.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat && image.sprite != null, 10f)); // CombatHealthUI.Show
            var portrait = image.sprite;
            Assert.Equal("Mod_" + AdvisorManager.Instance.CurrentAdvisor.name, portrait.name);
            // The portrait shown belongs to the chosen advisor and keeps the 64 by 32 size from
            // its header.
            Assert.Equal((64f, 32f), (portrait.rect.width, portrait.rect.height)); // the size read from the mod's PNG
        }

        [Fact]
        public void APortraitThatIsNotAPngOrIsLargerThan2048PxKeepsTheOriginal()
        {
            var advisor = Resources.Load<AdvisorDatabaseSO>("Data/AdvisorDatabase").Advisors[0];
            // One bad portrait for this advisor: its header claims a width of 4096.
            WriteMod("huge", "{\"Id\":\"huge\",\"Name\":\"Huge\"}", 4096, 16, null, advisor.name);
            // A second bad portrait for the same advisor: 64 zero bytes instead of a header.
            WriteMod("fake", "{\"Id\":\"fake\",\"Name\":\"Fake\"}", 0, 0, new byte[64], advisor.name);
            var log = new System.Collections.Generic.List<string>();
            // Log messages can arrive from worker threads, so every read and write of the list is
            // locked; the handler is removed in finally.
            Application.LogCallback listen = (message, trace, type) => { lock (log) log.Add(message); };
            Application.logMessageReceived += listen;
            try
            {
                OpenModPanel();
                ClickToggle("Huge");
                Settle(() => { lock (log) return log.Any(m => m.Contains("ultrapassa 2048px")); });
                // The oversized portrait is refused with a log message, and the advisor keeps its
                // own portrait.
                Assert.True(AssetSwapper.GetPortrait(advisor) == advisor.Portrait);

                // Huge is turned off before Fake is turned on, so only fake is active when its
                // message is logged.
                ClickToggle("Huge");
                ClickToggle("Fake");
                Settle(() => { lock (log) return log.Any(m => m.Contains("PNG inválido")); });
                Assert.Equal(new[] { "fake" }, Mods.ActiveMods.Select(m => m.Id));
                // Fake stays active as a mod, but its unreadable portrait does not replace the
                // original.
                Assert.True(AssetSwapper.GetPortrait(advisor) == advisor.Portrait);
            }
            finally { Application.logMessageReceived -= listen; }
        }

        [Fact]
        public void DuringARankedMatchThePanelShowsTheLockAndTogglesChangeNothing()
        {
            WriteMod("handmade", "{\"Id\":\"com.me.handmade\",\"Name\":\"Hand Made\"}");
            OpenHub();
            Settle(() => Mods.AvailableMods.Count > 0);
            // a ranked match under way (leaving its scene abandons it, so it is set here, where the hub's panel is opened)
            var ranked = RankedMatchManager.Instance; // the menu scene holds it
            // Sets RankedMatchManager's private _isMatchActive flag through reflection, as a
            // ranked match in progress would.
            typeof(RankedMatchManager).GetField("_isMatchActive", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(ranked, true);
            Type("click Canvas/LobbyPanel/Mods/ModsButton", "wait 1");

            // The panel shows the lock text; clicking a toggle afterwards enables nothing.
            Assert.Contains(Panel + "/RankedLock: Mods are locked during a ranked match", ScreenText.Describe());
            ClickToggle("Hand Made");
            Assert.Empty(Mods.ActiveMods);
        }
    }
}
