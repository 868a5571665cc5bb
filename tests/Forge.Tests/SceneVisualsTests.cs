using Forge.Core.Logic;
using UnityEngine;
using Xunit;

namespace Forge.Tests
{
    /// <summary>The scenes' visual systems (VFX, camera and environment) where a rule of the battle rests on them.</summary>
    public class SceneVisualsTests : GameTest
    {
        [Fact]
        public void TheArenaFloorBoundsWhereUnitsMayStand()
        {
            StartLobbyMatch();
            // ArenaBoundsManager measures the Ground layer's floor (40 x 40 around the origin) less its margins
            Assert.True(ArenaBoundsManager.Instance.HasBounds);
            // The outside point clamps to x 18.5 and z -17.5, and y rises from -1 to 0. The inside
            // point comes back unchanged, height included.
            Assert.Equal(new Vector3(18.5f, 0f, -17.5f), ArenaBoundsManager.Instance.ClampPosition(new Vector3(50f, -1f, -50f)));
            Assert.Equal(new Vector3(-3f, 0.5f, 4f), ArenaBoundsManager.Instance.ClampPosition(new Vector3(-3f, 0.5f, 4f)));
            Assert.Empty(UnityEngine.StandIn.Engine.Exceptions);
        }
    }
}
