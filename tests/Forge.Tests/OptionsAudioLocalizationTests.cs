/*
 * Drives the game through typed player commands, scene loads and engine steps, then checks the
 * results through singletons, on-screen text and files in the data folder. Type passes each line
 * to Program.Execute in order, so a later line sees what the earlier ones did. Text reads a TMP
 * label by its scene path. The tests cover options opened from the title and from the pause menu,
 * and settings kept across a Program.Start restart. They also cover a language switch in the live
 * scene and the next one, music playlists per game phase, and a check that every localization key
 * the shipped data names has an entry in both language tables.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Forge.Core.Audio;
using Forge.Core.Data;
using Forge.Core.Data.Cosmetics;
using Forge.Core.Data.Events;
using Forge.Core.Data.GameMode;
using Forge.Core.Data.HonorMode;
using Forge.Core.Data.Online;
using Forge.Core.Data.Quests;
using Forge.Core.Domains.Tutorial;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Settings;
using Forge.Core.Systems;
using Forge.Player;
using Forge.View.UI.Menus;
using ForgeBattle.Core.Domains.Guide.Data;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>Options (from the title and the pause menu), the language tables and the music per phase, through the player's scenes and typed commands.</summary>
    public class OptionsAudioLocalizationTests : GameTest
    {
        /// <summary>
        /// Scene path of the options menu root; every tab, slider and button path below is appended
        /// to it.
        /// </summary>
        const string Options = "Canvas/OptionsMenu";

        /// <summary>
        /// These properties are read again on each access rather than cached, so after
        /// Program.Start a later read reaches whatever instance is current then.
        /// </summary>
        static GameLoopManager Loop => GameLoopManager.Instance;
        static GameSettingsData Settings => GameSettings.Instance.Current;
        /// <summary>
        /// The live value on the bus, which can differ from Settings.MusicVolume while a slider
        /// change is only being previewed.
        /// </summary>
        static float MusicBus => AudioManager.Instance.GetBusVolume("MusicVolume");

        /// <summary>
        /// Lines run one after another, so a "wait" line gives the clicks before it time to take
        /// effect before the next line runs.
        /// </summary>
        static void Type(params string[] lines) { foreach (var line in lines) Program.Execute(line); }
        /// <summary>
        /// Returns the label's current string, so it shows whatever language was applied the last
        /// time the label refreshed.
        /// </summary>
        static string Text(string path) => Engine.FindByPath(path).GetComponent<TMPro.TMP_Text>().text;

        /// <summary>
        /// The first wait lets the title scene settle before its Settings button is clicked; the
        /// second lets the options menu open.
        /// </summary>
        static void OpenOptionsFromTitle() => Type("wait 1", "click Canvas/MainPanel/SettingsButton", "wait 1");

        [Fact]
        public void AVolumePreviewsLiveBackRevertsItApplySavesItAndARestartLoadsIt()
        {
            Engine.LoadScene(Scenes.First);
            OpenOptionsFromTitle();
            Assert.True(OptionsMenuUI.Instance.IsOpen);
            // With no saved settings the music bus starts at 0.8; every later slider value is
            // judged against this.
            Assert.Equal(0.8f, MusicBus, 3);

            // The slider applies live; Back restores the saved value and closes
            Type($"click {Options}/AudioTab/Music/Slider");
            // A click on the slider sets it to 0.5, and the bus follows at once, before anything
            // is saved.
            Assert.Equal(0.5f, MusicBus, 3);
            Type($"click {Options}/BackButton", "wait 1");
            // Back undid the preview, so the bus is at the saved 0.8 again.
            Assert.Equal(0.8f, MusicBus, 3);
            Assert.False(OptionsMenuUI.Instance.IsOpen);
            Assert.Equal(0.8f, Settings.MusicVolume, 3);

            // Apply saves what the three tabs hold
            OpenOptionsFromTitle();
            // The click sets 0.5 and LeftArrow lowers it one step to 0.4. The Skip Intro toggle is
            // then flipped on the Gameplay tab, and Apply saves both.
            Type($"click {Options}/AudioTab/Music/Slider", "key LeftArrow",
                $"click {Options}/Tabs/GameplayButton", $"click {Options}/GameplayTab/SkipIntro/Toggle",
                $"click {Options}/ApplyButton", "wait 1");
            Assert.Equal(0.4f, Settings.MusicVolume, 3);
            Assert.True(Settings.SkipBattleIntro);
            // Apply wrote settings.json under this test's DataPath; the restart below reads that
            // file back.
            Assert.True(File.Exists(Path.Combine(DataPath, "settings.json")));

            // A restart loads them: applied at start, shown by the options and read by the match
            Program.Start(seed: 1, dataPath: DataPath);
            Engine.LoadScene(Scenes.First);
            // Two steps let start-up push the loaded volume to the bus before the bus is checked.
            Engine.Step(2);
            Assert.Equal(0.4f, Settings.MusicVolume, 3);
            Assert.Equal(0.4f, MusicBus, 3);
            OpenOptionsFromTitle();
            // The slider line in the screen description shows the menu was built from the loaded
            // 0.4, not from the 0.8 default.
            Assert.Contains($"[Slider, 0.4] {Options}/AudioTab/Music/Slider", ScreenText.Describe());
            StartLobbyMatch();
            // The match's loop reads the saved toggle, so skipping the battle intro carries from
            // the options into gameplay.
            Assert.True(Loop.SkipBattleIntro);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OptionsOpenFromThePauseMenuAndEscapeClosesThemBackToIt()
        {
            Engine.LoadScene(Scenes.First);                       // the title's OptionsMenuUI goes with its scene
            OpenOptionsFromTitle();
            StartLobbyMatch();
            // Escape opens the pause menu, and its Options button then opens the options over it.
            Type("key Escape", $"click Canvas/PauseMenu/Panel/Content/OptionsButton", "wait 1");
            Assert.True(OptionsMenuUI.Instance.IsOpen);
            Assert.DoesNotContain("PauseMenu/Panel/Content/ResumeButton", ScreenText.Describe());

            // A second Escape while the options are open closes only the options.
            Type("key Escape", "wait 1");
            Assert.False(OptionsMenuUI.Instance.IsOpen);
            Assert.True(PauseManager.Instance.IsPaused);        // Escape closed the options, not the pause
            Assert.Contains("PauseMenu/Panel/Content/ResumeButton", ScreenText.Describe());
            Type("click Canvas/PauseMenu/Panel/Content/ResumeButton");   // (CraftCards.PauseState is static: leave it unpaused)
            Assert.False(PauseManager.Instance.IsPaused);
        }

        [Fact]
        public void SwitchingLanguageUpdatesLocalizedTextsAndTheNextSceneKeepsIt()
        {
            Engine.LoadScene(Scenes.First);
            OpenOptionsFromTitle();
            // Before any language is picked, the label reads in English.
            Assert.Equal("Apply", Text($"{Options}/ApplyButton/Label"));
            // The language control is on the Gameplay tab: the dropdown opens on the first click,
            // item 1 is chosen, and Apply saves and applies it.
            Type($"click {Options}/Tabs/GameplayButton", $"click {Options}/GameplayTab/Language/Dropdown",
                $"click {Options}/GameplayTab/Language/Dropdown/Dropdown List/Item 1: Português (BR)",
                $"click {Options}/ApplyButton");

            Assert.Equal("pt-BR", Settings.LanguageCode);
            Assert.Equal("Aplicar", Text($"{Options}/ApplyButton/Label"));      // LocalizedText
            Assert.Equal("Jogabilidade", Text($"{Options}/Tabs/GameplayButton/Label"));
            // The wait comes before the main panel is read, giving the change time to reach
            // listeners that are not LocalizedText components.
            Type("wait 1");
            Assert.Equal("Jogar", Text("Canvas/MainPanel/PlayButton/Text"));     // a panel listening to OnLanguageChanged

            // The LocalizationManager lives on into the Gameplay scene, in the saved language
            StartLobbyMatch();
            Assert.Equal("Loja Nv. 1", Text("Canvas/ShopPanel/ShopHand/ShopLevelText"));
            Assert.Equal("Pausado", Text("Canvas/PauseMenu/Panel/Content/Title"));
        }

        [Fact]
        public void WithPortugueseSavedTheHonorTimelineReadsPortugueseAsTheRunOpens()
        {
            OpenHub();
            var data = Settings;
            // Only the saved settings change here; nothing applies the language through the
            // options menu, so the timeline has to pick up the saved language on its own.
            data.LanguageCode = "pt-BR";
            GameSettings.Instance.Save(data);   // as the Options' Apply does
            StartHonorRun(pick: false);
            Assert.Equal("ONDA 1 - COMBATE", Text("Canvas/HonorTimeline/CurrentWave"));   // set in OnEnable, as the scene loads
        }

        [Fact]
        public void MusicFollowsTheSceneAndThePhaseAndCombatPlaysItsSounds()
        {
            Engine.LoadScene(Scenes.First);
            // Two steps give the title scene's music time to start its playlist before it is
            // checked.
            Engine.Step(2);
            var music = AudioManager.Instance.Music;
            Assert.Equal("MainMenu", music.CurrentPlaylist.name);
            Assert.True(music.IsPlaying);

            StartLobbyMatch();
            Assert.Equal("ShopAndSetup", music.CurrentPlaylist.name);
            Engine.RunSeconds(3f);                                // 1 s blank tracks: the playlist goes on
            Assert.True(music.IsPlaying);
            Assert.Equal("ShopAndSetup", music.CurrentPlaylist.name);

            // Buys a card, closes the shop, drags the card onto the first bench slot and starts
            // the battle, which moves the loop into BattleIntro.
            Type("click Canvas/ShopPanel/ShopHand/ShopCard(Clone)", "click Canvas/ShopPanel/ShopHand/CloseButton",
                "down Canvas/Hand/HandCards/ShopCard(Clone)", "drag Bench/Slot0", "up Bench/Slot0", "click Canvas/SetupPanel/StartBattleButton");
            Assert.Equal(GamePhase.BattleIntro, Loop.CurrentPhase);
            Assert.Null(music.CurrentPlaylist);                   // the intro fades the music out
            // The 20 s is an upper bound on how long the intro takes to hand over to Combat.
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Combat, 20f));
            Assert.Equal("Combat", music.CurrentPlaylist.name);
            // Checks every pooled source on each step, looking for one that is playing the hit cue
            // at that moment.
            Assert.True(Engine.RunUntil(() => UnityEngine.Object.FindObjectsByType<PooledAudioSource>(UnityEngine.FindObjectsSortMode.None)
                .Any(p => p.Source.isPlaying && p.CurrentCueId == "SFX_Hit"), 20f));   // combat hits sound through the bridge
        }

        [Fact]
        public void EveryKeyTheShippedDataAndViewsNameHasAnEntryInBothTablesAndTheHubShowsNoRawKey()
        {
            // The hub is opened first so that the carousel and the quest tab used below are on
            // screen.
            OpenHub();
            // The key fields of the shipped data, and the keys the code builds from their ids
            var keys = Resources.LoadAll<UnitStatsSO>("Units").Select(u => u.UnitName.Key)
                .Concat(Resources.LoadAll<CardDefSO>("Cards").SelectMany(c => new[] { c.DisplayName.Key, c.Description.Key }))
                .Concat(Resources.LoadAll<GuideEntrySO>("Guide/Entries").SelectMany(g => g.Sections.SelectMany(s => new[] { s.Title.Key, s.Body.Key }).Append(g.TabLabel.Key)))
                .Concat(Resources.LoadAll<TutorialStepSO>("Tutorial/Steps").SelectMany(t => new[] { t.TitleLocKey, t.BodyLocKey }).Where(k => !string.IsNullOrEmpty(k)))
                .Concat(Resources.LoadAll<QuestSO>("Quests").SelectMany(q => q.Objectives.Select(o => "quest_action_" + o.ActionType.ToString().ToLower()).Append(q.TitleLocKey).Append(q.DescriptionLocKey)))
                .Concat(Resources.LoadAll<CosmeticSO>("Cosmetics").Select(c => c.CosmeticNameLocKey))
                .Concat(Resources.LoadAll<HonorLevelConfigSO>("HonorMode/Levels").Select(l => l.LevelNameLocKey))
                .Concat(Resources.LoadAll<HonorDifficultyConfigSO>("HonorMode/Difficulties").SelectMany(d => new[] { d.DifficultyName, d.TooltipDescription }))
                .Concat(Resources.Load<RankSystemConfigSO>("RankSystemConfig").Tiers.Select(t => t.DisplayNameLocKey))
                .Concat(new[] { "Views", "Prefabs" }.SelectMany(folder => Resources.LoadAll<GameObject>(folder))
                    .SelectMany(view => view.GetComponentsInChildren<LocalizedText>(true).Select(t => t.LocalizationKey))).ToList();
            // The oracle's per-choice titles and flavor texts come from its event id and the
            // choice index, so they are checked as resolved strings rather than as keys.
            var oracle = Resources.Load<HonorOracleEventSO>("HonorMode/Oracles/CrossroadsOfFate");
            // Matches a bracketed lowercase name with an underscore, such as "[abc_def]". "[ok]"
            // has no underscore and so does not match.
            var rawKey = new Regex(@"\[[a-z][a-z0-9]*_[a-z0-9_]+\]");
            foreach (var lang in new[] { "en-US", "pt-BR" })
            {
                LocalizationManager.Instance.SetLanguage(lang);   // the tables as the game loads them: every file of the language merged
                // Filtering first means a failure lists exactly the keys that are missing.
                Assert.Empty(keys.Where(k => !LocalizationManager.Instance.HasKey(k)));
                // Relic, blessing and oracle texts come back already resolved, so they are
                // searched for a leftover bracketed key instead of being checked with HasKey.
                var texts = Resources.LoadAll<HonorRelicSO>("Relics").SelectMany(r => new[] { r.LocalizedName, r.LocalizedDescription })
                    .Concat(Resources.LoadAll<OracleBlessingSO>("HonorMode/Blessings").SelectMany(b => new[] { b.LocalizedName, b.LocalizedDescription }))
                    .Concat(oracle.Choices.SelectMany((c, i) => new[] { oracle.GetLocalizedTitle(oracle.EventId, i), oracle.GetLocalizedFlavorText(oracle.EventId, i) }))
                    .Append(oracle.LocalizedTitle).Append(oracle.LocalizedDescription);
                Assert.Empty(texts.Where(t => rawKey.IsMatch(t)));

                // The code's own keys on a screen: the carousel's difficulty tooltip and the quest tab
                Type("click Canvas/LobbyPanel/PlayTab/Carousel/Difficulty/NextButton", "click Canvas/LobbyPanel/PlayTab/Carousel/Difficulty/Name", "wait 1");
                // Captured before Q changes the screen, so the tooltip text is still part of the
                // combined check below.
                string tooltip = ScreenText.Describe();
                Assert.Contains("DifficultyTooltip/Panel/Description", tooltip);
                Type("key Q", "wait 1");
                Assert.DoesNotMatch(rawKey, tooltip + ScreenText.Describe());
                Type("key E", "wait 1");
            }
        }
    }
}
