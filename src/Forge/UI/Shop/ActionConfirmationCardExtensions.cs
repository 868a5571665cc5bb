/*
 * Copies a shop card's display data into the primary or secondary slot of a confirmation request.
 * Both methods perform the same field-by-field copy and return early if either argument is null.
 */
using Forge.Core.Systems.Confirmation;

namespace Forge.View.UI.Shop
{
    public static class ActionConfirmationCardExtensions
    {
        public static void SetPrimaryCard(this ActionConfirmationRequest req, ShopCardAdapter card)
        {
            if (req == null || card == null) return;
            req.PrimaryStats = card.UnitStats;
            // The icon is the unit sprite when present, else the card definition's EffectiveIcon,
            // else null.
            req.PrimaryIcon = card.UnitStats?.UnitSprite != null ? card.UnitStats.UnitSprite : card.CardDef?.EffectiveIcon;
            req.PrimaryIsShiny = card.IsShiny;
            req.PrimaryIsSheng = card.IsSheng;
            req.PrimaryShengElement = card.ShengElement;
            // Boss is false when the card has no unit stats.
            req.PrimaryIsBoss = card.UnitStats != null && card.UnitStats.IsBoss;
        }

        public static void SetSecondaryCard(this ActionConfirmationRequest req, ShopCardAdapter card)
        {
            if (req == null || card == null) return;
            req.SecondaryStats = card.UnitStats;
            req.SecondaryIcon = card.UnitStats?.UnitSprite != null ? card.UnitStats.UnitSprite : card.CardDef?.EffectiveIcon;
            req.SecondaryIsShiny = card.IsShiny;
            req.SecondaryIsSheng = card.IsSheng;
            req.SecondaryShengElement = card.ShengElement;
            req.SecondaryIsBoss = card.UnitStats != null && card.UnitStats.IsBoss;
        }
    }
}
