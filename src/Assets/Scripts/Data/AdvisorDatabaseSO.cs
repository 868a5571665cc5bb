/*
 * Holds the editor-assigned list of advisor assets and looks one up by its asset name, skipping
 * null entries and returning null for an empty id or when nothing matches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Data
{
    [CreateAssetMenu(fileName = "AdvisorDatabase", menuName = "Forge/Economy/Advisor Database")]
    public class AdvisorDatabaseSO : ScriptableObject
    {
        [Tooltip("Lista de todos os Advisors disponíveis no jogo.")]
        public List<AdvisorSO> Advisors = new List<AdvisorSO>();

        public AdvisorSO GetAdvisorById(string advisorId)
        {
            if (string.IsNullOrEmpty(advisorId)) return null;
            return Advisors.Find(a => a != null && a.name == advisorId);
        }
    }
}
