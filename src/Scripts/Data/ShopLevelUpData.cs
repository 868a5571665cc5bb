/*
 * Holds the content of a shop level-up screen: the level, title, description, perk rows, featured
 * unlock items and the total unlock count. The two structs are plain value holders filled through
 * their constructors. AdditionalUnlocksCount turns the gap between the total and the featured list
 * into the '+X' badge.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data
{
    [System.Serializable]
    public struct ShopUnlockPerk
    {
        public string IconSymbol;   // Emoji/text symbol for the circle
        public string Title;        // e.g. "GANHOS MAIS FORTES"
        public string Detail;       // e.g. "+1 🪙 de renda base a cada wave"
        public Color AccentColor;

        public ShopUnlockPerk(string iconSymbol, string title, string detail, Color accentColor)
        {
            IconSymbol = iconSymbol;
            Title = title;
            Detail = detail;
            AccentColor = accentColor;
        }
    }

    public struct ShopUnlockItem
    {
        public string Name;
        public Sprite Icon;
        public EvolutionStage Stage;
        public bool IsUnit;  // True for Unit, False for Non-Unit
        public int Cost;
        public Color StageColor;

        public ShopUnlockItem(string name, Sprite icon, EvolutionStage stage, bool isUnit, int cost, Color stageColor)
        {
            Name = name;
            Icon = icon;
            Stage = stage;
            IsUnit = isUnit;
            Cost = cost;
            StageColor = stageColor;
        }
    }

    public class ShopLevelUpData
    {
        public int Level;
        public string LevelTitle;
        public string Description;
        public int TotalUnlocksCount;
        
        // Perks de melhoria/power-up da loja
        public List<ShopUnlockPerk> Perks = new List<ShopUnlockPerk>();
        
        // Lista destacada de unidades/non-units novos
        public List<ShopUnlockItem> FeaturedItems = new List<ShopUnlockItem>();
        
        // Cálculo automático de "+X"
        public int AdditionalUnlocksCount
        {
            get
            {
                int featuredCount = FeaturedItems != null ? FeaturedItems.Count : 0;
                // Example: 7 total with 3 featured gives 4. More featured items than the total
                // gives 0 rather than a negative count, and a null list counts as none.
                return Mathf.Max(0, TotalUnlocksCount - featuredCount);
            }
        }
    }
}
