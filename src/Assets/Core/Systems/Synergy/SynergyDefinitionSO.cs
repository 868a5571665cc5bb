/*
 * Defines one synergy as a Unity asset made from the asset menu. The asset holds its id, localized
 * name and description, icon, whether it starts unlocked, the VFX played on activation and
 * mastery, a display glyph and theme color, and its ordered bonus tiers.
 */
using System.Collections.Generic;
using Forge.Core.Localization;
using UnityEngine;
using Forge.Core.VFX;

namespace Forge.Core.Systems.Synergy
{
    [CreateAssetMenu(menuName = "Forge/Synergy/Synergy Definition", fileName = "New Synergy")]
    public class SynergyDefinitionSO : ScriptableObject
    {
        [Header("Identity")]
        public string SynergyId;
        public LocString SynergyName;
        [TextArea(2, 4)] public LocString SynergyDescription;
        public Sprite Icon;
        [Tooltip("True se o player começa com esta sinergia desbloqueada por padrão")]
        public bool IsDefault;

        [Header("Global VFX")]
        public VFXDefinition ActivationVFX;
        public VFXDefinition MasteryVFX;
        public string Kanji = "○";
        public Color ThemeColor = Color.white;

        [Header("Progression Tiers")]
        [Tooltip("Os tiers de bônus, do menor pro maior (ex: 2 peças, 3 peças, 5 peças)")]
        public List<SynergyTierDefinition> Tiers = new List<SynergyTierDefinition>();
    }
}
