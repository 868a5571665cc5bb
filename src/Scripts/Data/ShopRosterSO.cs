/*
 * A ScriptableObject asset, created from the Forge/Shop/Shop Roster menu, that holds shop data
 * only: unit and fallback card lists, a reroll cost, a minimum unit count and a shiny chance.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Lista de unidades e cartas disponíveis na Shop.
    /// </summary>
    [CreateAssetMenu(fileName = "ShopRoster", menuName = "Forge/Shop/Shop Roster")]
    public class ShopRosterSO : ScriptableObject
    {
        [Header("═══ AVAILABLE UNITS ═══")]
        public List<UnitStatsSO> AvailableUnits = new();
        
        [Header("═══ NON-UNIT CARDS (Fallback) ═══")]
        [Tooltip("Non-unit cards disponíveis quando DeckManager não tem deck")]
        public List<CardDefSO> AvailableCards = new();
        
        [Header("═══ ECONOMY ═══")]
        public int RerollCost = 2;
        
        [Header("═══ VALIDATION ═══")]
        public int MinUnitsRequired = 5;
        
        /// <summary>
        /// ShinyChance is a probability from 0 to 1, so the default of 0.01 is a 1 in 100 chance;
        /// Range clamps only the Inspector field, not values set from code.
        /// </summary>
        [Header("═══ SHINY SYSTEM ═══")]
        [Tooltip("Chance global (0 a 1) de uma unidade rolar como Shiny (Variante rara). Padrão: 0.01 (1%)")]
        [Range(0f, 1f)]
        public float ShinyChance = 0.01f;
    }
}
