/*
 * Defines serializable guide data. Each section pairs a localized title and multi-line body with
 * an optional sprite. Each guide entry asset bundles a tab's id, label, icon, sort order, sections
 * and accent color.
 */
using Forge.Core.Localization;
using UnityEngine;

namespace ForgeBattle.Core.Domains.Guide.Data
{
    [System.Serializable]
    public class GuideSection
    {
        public LocString Title;
        [TextArea(3, 10)]
        public LocString Body;
        public Sprite Image;
    }

    [CreateAssetMenu(fileName = "GuideEntry", menuName = "ForgeBattle/Guide/Guide Entry")]
    public class GuideEntrySO : ScriptableObject
    {
        [Tooltip("Unique ID for this tab, e.g., 'core_loop'")]
        public string TabId;
        public LocString TabLabel;
        public Sprite TabIcon;
        public int TabOrder;
        public GuideSection[] Sections;
        public Color AccentColor = Color.white;
    }
}
