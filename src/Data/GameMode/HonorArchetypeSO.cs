/*
 * Data asset for one Honor Mode enemy archetype that ranks candidate units by how well they fit
 * it. ScoreUnit starts from a base built from the unit's health and attack. It then adds flat
 * bonuses when the unit's element, species or role matches the archetype's preferences.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.GameMode
{
    [CreateAssetMenu(fileName = "NewHonorArchetype", menuName = "Forge/Honor Mode/Archetype")]
    public class HonorArchetypeSO : ScriptableObject
    {
        [Header("Archetype Identity")]
        public string ArchetypeName = "Novo Arquétipo";
        [Tooltip("Opcional. Se preenchido, a IA do Honor Mode terá as magias desse Advisor em combate.")]
        public AdvisorSO ThematicAdvisor;
        [Tooltip("Espécie principal focada pelo arquétipo (opcional)")]
        public string PrimarySpecies = "";

        [Header("Preferences")]
        [Tooltip("Elemento principal focado pelo arquétipo")]
        public ElementType PrimaryElement = ElementType.None;
        [Tooltip("Elemento secundário (opcional)")]
        public ElementType SecondaryElement = ElementType.None;
        [Tooltip("Papeis preferidos em combate (ex: Assassino, Frontline)")]
        public System.Collections.Generic.List<CombatRole> PreferredRoles = new System.Collections.Generic.List<CombatRole>();

        /// <summary>
        /// Higher means a better fit, and a null unit returns -1. Example: MaxHealth 200 and
        /// AttackDamage 40 give 20 + 20 = 40; a primary element match adds 50 and a preferred role
        /// adds 20, for 110.
        /// </summary>
        public float ScoreUnit(UnitStatsSO unit)
        {
            if (unit == null) return -1f;

            // Base power score (Health + Attack)
            float score = 0f;
            score += unit.MaxHealth * 0.1f;
            score += unit.AttackDamage * 0.5f;

            // Element bonus
            if (PrimaryElement != ElementType.None && unit.Element == PrimaryElement)
            {
                score += 50f;
            }
            else if (SecondaryElement != ElementType.None && unit.Element == SecondaryElement)
            {
                // This branch runs only when the primary check fails, so the element bonus is
                // either 50 or 25, never both. A slot set to None never matches, even for a unit
                // whose element is None.
                score += 25f;
            }

            // Species bonus
            if (!string.IsNullOrEmpty(PrimarySpecies) && unit.SpeciesId == PrimarySpecies)
            {
                // An empty PrimarySpecies turns this bonus off. The match uses exact,
                // case-sensitive string equality.
                score += 40f;
            }

            // Role bonus
            if (PreferredRoles != null && PreferredRoles.Contains(unit.Role))
            {
                // A role listed more than once still adds 20 only once.
                score += 20f;
            }

            return score;
        }
    }
}
