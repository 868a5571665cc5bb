/*
 * Lists the shop tiers in one editor-created asset and finds the tier for a level number or a
 * wave. The field initializer seeds five default tiers for a new asset; once the asset is saved,
 * its serialized data replaces them. GetLevelForWave and MaxLevel rely on list order and do not
 * sort. Entries must therefore stay in ascending UnlockAtWave and Level order.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Data
{
    [CreateAssetMenu(menuName = "Forge/Shop/Progression Config")]
    public class ShopProgressionConfigSO : ScriptableObject
    {
        [Header("Level Progression")]
        public List<ShopLevelConfig> Levels = new List<ShopLevelConfig>
        {
            new ShopLevelConfig
            {
                // The default tiers assign plain strings to LocString fields through an implicit
                // conversion. In each tier the stage weights add up to 100, and tiers 1 and 2
                // leave interest off with MaxInterest 0.
                Level = 1,
                UnlockAtWave = 1,
                Name = "ui_shop_level_1_name",
                Description = "ui_shop_level_1_desc",
                UnlockedStages = new List<EvolutionStage> { EvolutionStage.Baby },
                ShopSlots = 4,
                RerollCost = 2,
                StageWeights = new SerializableStageWeights
                {
                    { EvolutionStage.Baby, 100f }
                }
            },
            new ShopLevelConfig
            {
                Level = 2,
                UnlockAtWave = 4,
                Name = "ui_shop_level_2_name",
                Description = "ui_shop_level_2_desc",
                UnlockedStages = new List<EvolutionStage> { EvolutionStage.Baby, EvolutionStage.Child },
                ShopSlots = 5,
                RerollCost = 2,
                StageWeights = new SerializableStageWeights
                {
                    { EvolutionStage.Baby, 80f },
                    { EvolutionStage.Child, 20f }
                }
            },
            new ShopLevelConfig
            {
                Level = 3,
                UnlockAtWave = 8,
                Name = "ui_shop_level_3_name",
                Description = "ui_shop_level_3_desc",
                UnlockedStages = new List<EvolutionStage> { EvolutionStage.Baby, EvolutionStage.Child, EvolutionStage.Adult },
                ShopSlots = 5,
                RerollCost = 1,
                InterestEnabled = true,
                MaxInterest = 3,
                StageWeights = new SerializableStageWeights
                {
                    { EvolutionStage.Baby, 60f },
                    { EvolutionStage.Child, 30f },
                    { EvolutionStage.Adult, 10f }
                }
            },
            new ShopLevelConfig
            {
                Level = 4,
                UnlockAtWave = 12,
                Name = "ui_shop_level_4_name",
                Description = "ui_shop_level_4_desc",
                UnlockedStages = new List<EvolutionStage> { EvolutionStage.Baby, EvolutionStage.Child, EvolutionStage.Adult, EvolutionStage.Ultimate },
                ShopSlots = 6,
                RerollCost = 1,
                InterestEnabled = true,
                MaxInterest = 5,
                StageWeights = new SerializableStageWeights
                {
                    { EvolutionStage.Baby, 45f },
                    { EvolutionStage.Child, 30f },
                    { EvolutionStage.Adult, 18f },
                    { EvolutionStage.Ultimate, 7f }
                }
            },
            new ShopLevelConfig
            {
                Level = 5,
                UnlockAtWave = 18,
                Name = "ui_shop_level_5_name",
                Description = "ui_shop_level_5_desc",
                UnlockedStages = new List<EvolutionStage> { EvolutionStage.Baby, EvolutionStage.Child, EvolutionStage.Adult, EvolutionStage.Ultimate, EvolutionStage.Mega },
                ShopSlots = 6,
                RerollCost = 1,
                InterestEnabled = true,
                MaxInterest = 5,
                StageWeights = new SerializableStageWeights
                {
                    { EvolutionStage.Baby, 35f },
                    { EvolutionStage.Child, 28f },
                    { EvolutionStage.Adult, 22f },
                    { EvolutionStage.Ultimate, 12f },
                    { EvolutionStage.Mega, 3f }
                }
            }
        };

        public ShopLevelConfig GetLevel(int level)
        {
            // Returns null when no tier has that exact Level number. If two tiers share a number,
            // the first in the list wins.
            return Levels.Find(l => l.Level == level);
        }

        public ShopLevelConfig GetLevelForWave(int wave)
        {
            // Starting from the first entry means an empty list throws. A wave below every
            // threshold still gets the first tier.
            ShopLevelConfig result = Levels[0];
            foreach (var lvl in Levels)
            {
                // The last entry whose threshold is met wins. Example with the defaults: wave 10
                // meets the thresholds 1, 4 and 8, so tier 3 is returned; wave 18 or later returns
                // tier 5.
                if (wave >= lvl.UnlockAtWave)
                {
                    result = lvl;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the last entry's Level rather than the highest value in the list, and reports 1
        /// when the list is empty.
        /// </summary>
        public int MaxLevel => Levels.Count > 0 ? Levels[Levels.Count - 1].Level : 1;
    }
}
