using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems;
using UnityEngine;
using Xunit;

namespace Forge.Tests
{
    public class CoreBlockTests : GameTest
    {
        [Fact]
        public void ElementalPointsAddSubtractAndSatisfyRecipes()
        {
            var a = ElementalPoints.Single(ElementType.Fire, 2) + ElementalPoints.Single(ElementType.Water, 1);
            Assert.Equal(3, a.Total);
            Assert.Equal(2, a.UniqueElementCount);
            Assert.Equal(ElementType.Fire, a.GetDominant());
            Assert.Equal(0, (a - ElementalPoints.Single(ElementType.Fire, 5)).Fire);
            Assert.True(a.Satisfies(ElementalPoints.Single(ElementType.Fire, 2)));
            Assert.False(a.Satisfies(ElementalPoints.Single(ElementType.Fire, 3)));
            Assert.True(ElementalPoints.Single(ElementType.Neutral, 4).IsEmpty);
            Assert.Equal(2, a.ShiftWuXing().Earth);
        }

        [Fact]
        public void SaveManagerRoundTripsProfileAndRun()
        {
            var save = new GameObject("SaveManager").AddComponent<SaveManager>();
            int autosaves = 0;
            save.OnAutoSaveTriggered += () => autosaves++;
            save.CreateNewProfile(1, "icon_a");
            save.AddPersistentGold(40);
            save.CurrentRun.CurrentWave = 5;
            save.CurrentRun.CurrentPhase = GamePhase.Setup;
            save.SaveCurrentRun(true);
            Assert.Equal(1, autosaves);

            Object.DestroyImmediate(save.gameObject);
            var reloaded = new GameObject("SaveManager").AddComponent<SaveManager>();
            Assert.False(reloaded.HasActiveRun());
            reloaded.LoadProfile(1);
            Assert.True(reloaded.HasActiveRun());
            Assert.Equal(5, reloaded.CurrentRun.CurrentWave);
            Assert.Equal(GamePhase.Setup, reloaded.CurrentRun.CurrentPhase);
            Assert.Equal("icon_a", reloaded.CurrentProfile.ProfileIconId);
            Assert.Equal(40, reloaded.CurrentProfile.PersistentGold);

            reloaded.DeleteCurrentRun();
            reloaded.LoadProfile(1);
            Assert.False(reloaded.HasActiveRun());
        }
    }
}
