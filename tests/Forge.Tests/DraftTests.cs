/*
 * Drives the draft that opens before a Hard Honor run. The player picks up to three synergies from
 * a grid and steps an advisor carousel in which locked advisors show "???". The Start button first
 * moves the loop to AdvisorSelection and then starts the run into Shopping, whose active pool
 * holds exactly the picks. A second Hard run opens the draft with the previous picks and advisor
 * already chosen.
 */
using System.Linq;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Synergy;
using Forge.Player;
using UnityEngine.StandIn;
using Xunit;

namespace Forge.Tests
{
    /// <summary>The draft before an Honor run on Hard (PreRunMode.DraftSelection): advisor carousel and synergy pick.</summary>
    public class DraftTests : GameTest
    {
        /// <summary>
        /// Path prefix shared by every element of the draft panel.
        /// </summary>
        const string Draft = "Canvas/DraftSelection/Panel/";
        static GameLoopManager Loop => GameLoopManager.Instance;

        /// <summary>
        /// Text dump of the visible UI, one "path: text" line per element, which the assertions
        /// search.
        /// </summary>
        static string Screen => ScreenText.Describe();
        /// <summary>
        /// Ids of the synergies in the active pool, in the pool's order.
        /// </summary>
        static string[] Pool => SynergyPoolController.Instance.GetActivePool().Select(s => s.SynergyId).ToArray();

        [Fact]
        public void HardRunStartsFromTheDraftWithinItsRulesAndTheNextDraftRepeatsIt()
        {
            OpenHub();
            // Progression 1 on BambooGrove is what the first difficulty step requires.
            SaveManager.Instance.UpdateLevelProgression("BambooGrove", 1); // a victory on Normal unlocks Hard
            // With pick false the draft stays open with nothing chosen, so the test makes every
            // choice itself.
            StartHonorRun(difficultySteps: 1, pick: false);
            Assert.Contains(Draft + "SynergyCount: 0/3", Screen);
            // No card from the ordinary advisor hand appears while the draft is showing.
            Assert.DoesNotContain("AdvisorSelection/Panel/AdvisorHand/AdvisorCard(Clone)", Screen);

            // Slots 1, 3 and 4 fill the three picks. The click on slot 0 is refused by the cap,
            // which is why the count stays at 3/3.
            foreach (int i in new[] { 1, 3, 4, 0 }) Program.Execute($"click {Draft}SynergyGrid/DraftSynergySlot(Clone)[{i}]");
            Assert.Contains(Draft + "SynergyCount: 3/3", Screen); // the fourth is past the cap
            Program.Execute($"click {Draft}Advisor/PrevButton");  // Ronin, still locked
            Assert.Contains(Draft + "Advisor/Name: ???", Screen);
            // The first Start press only advances the phase to AdvisorSelection; the run does not
            // begin yet.
            Program.Execute($"click {Draft}StartButton");
            Assert.Equal(GamePhase.AdvisorSelection, Loop.CurrentPhase);

            // Two steps forward land on Guardia, and Start then begins the run.
            Program.Execute($"click {Draft}Advisor/NextButton");
            Program.Execute($"click {Draft}Advisor/NextButton"); // Guardia
            Program.Execute($"click {Draft}StartButton");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 5f));
            // The active pool is exactly the three picked synergies, and the refused fourth is not
            // among them.
            Assert.Equal(new[] { "syn_fire", "syn_metal", "syn_water" }, Pool);
            Program.Execute("wait 1");
            // The team synergy panel shows one name row for each synergy in the pool.
            Assert.Equal(3, Screen.Split('\n').Count(l => l.StartsWith("Canvas/TeamSynergyPanel/Rows/") && l.Contains("/NameText: ")));
            Assert.Equal("Guardia", Forge.Core.Systems.Economy.AdvisorManager.Instance.CurrentAdvisor.AdvisorId);

            // The next Hard draft reopens with 3/3 picks and Guardia already chosen, shown by its
            // display name, so pressing Start alone yields the same pool.
            StartHonorRun(difficultySteps: 1, pick: false);
            Assert.Contains(Draft + "SynergyCount: 3/3", Screen);
            Assert.Contains(Draft + "Advisor/Name: Guardiã", Screen);
            Program.Execute($"click {Draft}StartButton");
            Assert.True(Engine.RunUntil(() => Loop.CurrentPhase == GamePhase.Shopping, 5f));
            Assert.Equal(new[] { "syn_fire", "syn_metal", "syn_water" }, Pool);
            // Engine.Exceptions collects any exception thrown during the run; it must stay empty.
            Assert.Empty(Engine.Exceptions);
        }
    }
}
