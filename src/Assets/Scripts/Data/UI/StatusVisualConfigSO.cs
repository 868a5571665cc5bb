/*
 * Maps status types to a badge icon and color, and provides fallback colors and a badge sprite for
 * statuses without an entry. GetVisualData builds a dictionary from the serialized list on demand.
 * It rebuilds that dictionary whenever the dictionary and list sizes differ, and returns null for
 * unknown types.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Enums;

namespace Forge.Core.Data.UI
{
    [System.Serializable]
    public class StatusVisualData
    {
        public StatusType StatusType;
        public Sprite Icon;
        public Color BadgeColor = Color.white;
    }

    [CreateAssetMenu(fileName = "StatusVisualConfig", menuName = "Forge/UI/Status Visual Config")]
    public class StatusVisualConfigSO : ScriptableObject
    {
        [Header("Status Visuals")]
        [SerializeField] private List<StatusVisualData> _statusVisuals = new List<StatusVisualData>();
        
        [Header("Fallbacks")]
        [Tooltip("The sprite used for the badge background shape.")]
        [SerializeField] private Sprite _defaultBadgeSprite;
        [SerializeField] private Color _defaultBuffColor = new Color(0.2f, 0.8f, 0.2f, 1f);
        [SerializeField] private Color _defaultDebuffColor = new Color(0.8f, 0.2f, 0.2f, 1f);
        [SerializeField] private Color _defaultNeutralColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        private Dictionary<StatusType, StatusVisualData> _visualDict;

        public void Initialize()
        {
            _visualDict = new Dictionary<StatusType, StatusVisualData>();
            foreach (var visual in _statusVisuals)
            {
                // The first entry for each status type wins, and later duplicates are skipped.
                if (!_visualDict.ContainsKey(visual.StatusType))
                {
                    _visualDict.Add(visual.StatusType, visual);
                }
            }
        }

        public StatusVisualData GetVisualData(StatusType type)
        {
            // The count comparison catches entries added to or removed from the list after the
            // first build.
            if (_visualDict == null || _visualDict.Count != _statusVisuals.Count)
            {
                Initialize();
            }

            if (_visualDict.TryGetValue(type, out var data))
            {
                return data;
            }
            return null;
        }

        public Color GetFallbackColor(bool isBuff)
        {
            // Passing false returns the debuff color.
            return isBuff ? _defaultBuffColor : _defaultDebuffColor;
        }

        public Sprite GetDefaultBadgeSprite()
        {
            return _defaultBadgeSprite;
        }
    }
}
