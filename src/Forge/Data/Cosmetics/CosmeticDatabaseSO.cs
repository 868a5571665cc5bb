/*
 * Keeps a list of cosmetic items, with lookup by id and a null-filtered copy of the whole list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Forge.Core.Data.Cosmetics
{
    /// <summary>
    /// Master database containing all available cosmetic items.
    /// </summary>
    [CreateAssetMenu(fileName = "CosmeticDatabase", menuName = "Forge/Cosmetics/Cosmetic Database")]
    public class CosmeticDatabaseSO : ScriptableObject
    {
        [Header("Cosmetics Master List")]
        [Tooltip("Add all Cosmetic ScriptableObjects here")]
        public List<CosmeticSO> AllCosmetics = new List<CosmeticSO>();

        public CosmeticSO GetCosmeticById(string cosmeticId)
        {
            if (string.IsNullOrEmpty(cosmeticId)) return null;
            // This is a linear scan that skips null entries; if two items share an id, the first
            // one in list order wins.
            return AllCosmetics.FirstOrDefault(c => c != null && c.CosmeticId == cosmeticId);
        }
        
        public List<CosmeticSO> GetAllCosmetics()
        {
            // A new list is returned, so adding or removing entries in it leaves AllCosmetics
            // unchanged.
            return AllCosmetics.Where(c => c != null).ToList();
        }
    }
}
