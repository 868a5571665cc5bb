/*
 * Runs two checks that need no match: ShopStateValidator's rules for rerolling and closing the
 * shop, and the ElementType extensions that walk the Wu Xing generating and destroying cycles.
 */
using Forge.Core.Enums;
using Forge.Core.Systems;
using UnityEngine;
using Xunit;

namespace Forge.Tests
{
    public class FoundationTests : GameTest
    {
        [Fact]
        public void ShopCanCloseOnlyWithUnitsOrWhenBroke()
        {
            var validator = new GameObject("ShopStateValidator").AddComponent<ShopStateValidator>();
            // A reroll is refused when the first argument is below the second, and the refusal
            // carries the exact message asserted.
            Assert.False(validator.CanReroll(1, 2).IsValid);
            Assert.Equal("Ouro insuficiente para reroll", validator.CanReroll(1, 2).Message);

            // The first case is refused with a message that mentions a unit. With 2 instead of 5
            // it passes, and with 0 the player counts as stuck.
            var noUnits = validator.CanCloseShop(5, 3, false);
            Assert.False(noUnits.IsValid);
            Assert.Contains("unidade", noUnits.Message);
            Assert.True(validator.CanCloseShop(2, 3, false).IsValid);
            Assert.True(validator.IsPlayerStuck(0, 3, false));

            // GetPlayerHandCount can be replaced. Reporting one card in hand lets the shop close
            // and clears the stuck state.
            validator.GetPlayerHandCount = () => 1;
            Assert.True(validator.CanCloseShop(5, 3, false).IsValid);
            Assert.False(validator.IsPlayerStuck(0, 3, false));
        }

        [Fact]
        public void WuXingCyclesGoRoundTheFiveElements()
        {
            var e = ElementType.Wood;
            // Five generating steps bring Wood back to Wood, so the cycle covers the five
            // elements.
            for (int i = 0; i < 5; i++) e = e.GetGeneratedElement();
            Assert.Equal(ElementType.Wood, e);
            Assert.Equal(ElementType.Fire, ElementType.Wood.GetGeneratedElement());
            Assert.Equal(ElementType.Metal, ElementType.Fire.GetDestroyedElement());
            // Neutral is outside the cycle, so it destroys nothing and gives None.
            Assert.Equal(ElementType.None, ElementType.Neutral.GetDestroyedElement());
        }
    }
}
