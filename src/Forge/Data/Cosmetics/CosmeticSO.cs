using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.Cosmetics
{
    /// <summary>
    /// Defines a cosmetic item (hat, aura, effect, etc.) that can be equipped on the base dungeon unit.
    /// </summary>
    [CreateAssetMenu(fileName = "Cosmetic_", menuName = "Forge/Cosmetics/Cosmetic Definition")]
    public class CosmeticSO : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Unique ID used in save data")]
        public string CosmeticId;

        [Tooltip("Localization key for the cosmetic name")]
        public string CosmeticNameLocKey;

        [Header("Visuals")]
        public CosmeticType Type;
        public Sprite CosmeticSprite;
        
        [Header("Cosmetic Settings")]
        [Tooltip("If true, equipping this cosmetic will apply a random unlocked cosmetic of the same type during a run.")]
        public bool IsRandomizer = false;

        [Header("Positioning per Stage")]
        [Tooltip("If an EvolutionStage is missing, the default settings will be used")]
        public Vector2 DefaultOffset = new Vector2(0f, 1.5f);
        public float DefaultScaleMultiplier = 1f;
        
        /// <summary>
        /// Entries are matched by Stage. A stage with no entry uses DefaultOffset and
        /// DefaultScaleMultiplier.
        /// </summary>
        public List<CosmeticStageSettings> StageSettings = new List<CosmeticStageSettings>();

        /// <summary>
        /// Gets the settings for a specific stage, or a default config if not found.
        /// </summary>
        public CosmeticStageSettings GetSettingsForStage(EvolutionStage stage)
        {
            // If a stage has more than one entry, only the first in the list is used.
            int index = StageSettings.FindIndex(s => s.Stage == stage);
            // The fallback is built fresh on each call from the current defaults and is never
            // added to StageSettings.
            if (index >= 0) return StageSettings[index];
            
            // Fallback settings
            return new CosmeticStageSettings
            {
                Stage = stage,
                Offset = DefaultOffset,
                ScaleMultiplier = DefaultScaleMultiplier
            };
        }
    }
}
