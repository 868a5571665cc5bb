/*
 * Holds the guide entry assets and looks them up, either ordered for tab display or by id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ForgeBattle.Core.Domains.Guide.Data
{
    [CreateAssetMenu(fileName = "GuideDatabase", menuName = "ForgeBattle/Guide/Guide Database")]
    public class GuideDatabaseSO : ScriptableObject
    {
        public List<GuideEntrySO> Entries = new List<GuideEntrySO>();

        public List<GuideEntrySO> GetSortedEntries()
        {
            if (Entries == null)
                return new List<GuideEntrySO>();

            // Builds a new list ordered by TabOrder. OrderBy is stable, so entries with equal
            // orders keep their list positions.
            return Entries.OrderBy(e => e.TabOrder).ToList();
        }

        public GuideEntrySO GetEntryById(string tabId)
        {
            if (Entries == null)
                return null;

            // Returns the first exact id match or null; later duplicates are never reached.
            return Entries.FirstOrDefault(e => e.TabId == tabId);
        }
    }
}
