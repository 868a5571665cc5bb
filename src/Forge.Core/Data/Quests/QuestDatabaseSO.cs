/*
 * Editor-filled master list of quest assets with lookup helpers. Every query skips null slots, and
 * the list-returning ones build a new list on each call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Forge.Core.Data.Quests
{
    [CreateAssetMenu(fileName = "QuestDatabase", menuName = "Forge/Quests/Quest Database")]
    public class QuestDatabaseSO : ScriptableObject
    {
        [Header("Quests Master List")]
        [Tooltip("Add all Quest ScriptableObjects here")]
        public List<QuestSO> AllQuests = new List<QuestSO>();

        public QuestSO GetQuestById(string questId)
        {
            // A null or empty id returns null without scanning the list.
            if (string.IsNullOrEmpty(questId)) return null;
            // Returns the first quest whose QuestId matches, or null when none does.
            return AllQuests.FirstOrDefault(q => q != null && q.QuestId == questId);
        }

        public List<QuestSO> GetQuestsByScope(QuestScope scope)
        {
            return AllQuests.Where(q => q != null && q.Scope == scope).ToList();
        }

        public List<QuestSO> GetAvailableQuests()
        {
            // Keeps only quests that DemoRestrictionService.IsQuestAllowed accepts.
            return AllQuests.Where(q => q != null && Forge.Core.Infrastructure.Demo.DemoRestrictionService.IsQuestAllowed(q)).ToList();
        }
    }
}
