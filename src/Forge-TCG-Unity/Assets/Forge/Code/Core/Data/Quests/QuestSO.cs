/*
 * Defines one quest as a Unity asset: its save id, scope, localization keys, objectives and
 * rewards. FormatDescription builds the display text in three steps: it localizes the description
 * key, fills the per-objective placeholders by list index, and then expands any remaining {key}
 * tokens through the localization manager.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Localization;

namespace Forge.Core.Data.Quests
{
    [CreateAssetMenu(fileName = "Quest_", menuName = "Forge/Quests/Quest Definition")]
    public class QuestSO : ScriptableObject
    {
        /// <summary>
        /// QuestDatabaseSO.GetQuestById matches QuestId with case-sensitive equality and returns
        /// the first hit, so ids should be unique.
        /// </summary>
        [Header("Identity")]
        [Tooltip("Unique Identifier for save/load tracking")]
        public string QuestId;
        public QuestScope Scope;

        [Header("Localization")]
        [Tooltip("Localization Key for the Quest Title")]
        public string TitleLocKey;

        [Tooltip("Localization Key for the Quest Description")]
        [TextArea]
        public string DescriptionLocKey;

        public string FormatDescription(Forge.Core.Data.GameMode.HonorDifficultyDatabaseSO diffDb = null)
        {
            string desc = DescriptionLocKey.Loc();
            // A null or empty localized string is returned as it is, and no substitution runs.
            if (string.IsNullOrEmpty(desc)) return desc;

            if (Objectives != null && Objectives.Count > 0)
            {
                for (int i = 0; i < Objectives.Count; i++)
                {
                    var obj = Objectives[i];
                    // Double braces in the interpolated string produce literal braces, so for i =
                    // 0 and TargetAmount 5, the token {Objective0.TargetAmount} becomes "5".
                    desc = desc.Replace($"{{Objective{i}.TargetAmount}}", obj.TargetAmount.ToString());
                    
                    if (obj.ActionType == QuestActionType.WinRunAtHonorLevel && diffDb != null)
                    {
                        // When diffDb is given and has a named entry, honor-level objectives show
                        // a localized difficulty name; otherwise they show the raw TargetValue
                        // number.
                        var diffCfg = diffDb.GetDifficulty(obj.TargetValue);
                        if (diffCfg != null && !string.IsNullOrEmpty(diffCfg.DifficultyName))
                        {
                            desc = desc.Replace($"{{Objective{i}.TargetValue}}", diffCfg.DifficultyName.Loc());
                        }
                        else
                        {
                            desc = desc.Replace($"{{Objective{i}.TargetValue}}", obj.TargetValue.ToString());
                        }
                    }
                    else
                    {
                        desc = desc.Replace($"{{Objective{i}.TargetValue}}", obj.TargetValue.ToString());
                    }
                    
                    // A null TargetId becomes an empty string, so the token disappears.
                    desc = desc.Replace($"{{Objective{i}.TargetId}}", obj.TargetId ?? "");
                }
            }

            // Suporte para u sar nomes de chaves de localização diretamente no texto da quest
            // Exemplo: "{quest_desc_win_honor}" será substituído pelo texto traduzido correspondente
            desc = System.Text.RegularExpressions.Regex.Replace(desc, @"\{([a-zA-Z0-9_]+)\}", (System.Text.RegularExpressions.Match match) =>
            {
                // Objective tokens contain a dot and never match this pattern. Keys the manager
                // lacks, or any key when there is no manager, stay as the original {key} text.
                string localKey = match.Groups[1].Value;
                if (Forge.Core.Localization.LocalizationManager.Instance != null &&
                    Forge.Core.Localization.LocalizationManager.Instance.HasKey(localKey))
                {
                    return Forge.Core.Localization.LocalizationManager.Instance.Get(localKey);
                }
                return match.Value;
            });

            return desc;
        }

        [Header("Requirements")]
        public List<QuestObjective> Objectives = new List<QuestObjective>();

        [Header("Rewards")]
        public List<QuestReward> Rewards = new List<QuestReward>();
    }
}
