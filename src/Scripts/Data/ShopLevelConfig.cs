/*
 * Describes one shop tier: when it unlocks, its localized name and description, which evolution
 * stages it may offer, its slot count, reroll cost, interest settings and chance of non-unit
 * cards. Stage draw weights live in SerializableStageWeights. Unity does not serialize
 * dictionaries, so that class copies itself into two parallel lists when saved and rebuilds from
 * them after loading. GetWeight and IsStageUnlocked check separate data, so a stage can carry a
 * weight while missing from UnlockedStages.
 */
using System.Collections.Generic;
using Forge.Core.Enums;
using Forge.Core.Localization;
using UnityEngine;

namespace Forge.Core.Data
{
    [System.Serializable]
    public class ShopLevelConfig
    {
        [Header("Identity")]
        public int Level;
        public int UnlockAtWave;
        public LocString Name;
        [TextArea(1, 2)]
        public LocString Description;

        [Header("Shop Settings")]
        public List<EvolutionStage> UnlockedStages = new List<EvolutionStage>();
        public int ShopSlots = 4;
        public int RerollCost = 2;

        [Header("Economy")]
        public bool InterestEnabled;
        public int MaxInterest;

        [Header("Stage Weights")]
        public SerializableStageWeights StageWeights = new SerializableStageWeights();

        [Header("Non-Unit Cards")]
        [Range(0f, 1f)]
        [Tooltip("Chance por slot de sortear non-unit card em vez de unit (0 no Level 1)")]
        public float NonUnitCardChance = 0f;

        /// <summary>Nome localizado. Resolve LocKey como "[key]" pelo modelo LocString.</summary>
        public string GetLocalizedName()
        {
            // With no name key, the title falls back to 'Nível' plus the level number, for example
            // 'Nível 3'.
            if (string.IsNullOrEmpty(Name.Key)) return $"Nível {Level}";
            // Se o valor já está resolvido (sem brackets), retornar direto
            string val = Name.Value;
            // A value like '[ui_x]' is treated as an unresolved key. The brackets are stripped and
            // the key is looked up again; if it is still missing, the bare key is returned. '[]'
            // fails the length check and comes back unchanged.
            if (val.StartsWith("[") && val.EndsWith("]") && val.Length > 2)
            {
                string key = val.Substring(1, val.Length - 2);
                if (LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(key))
                    return LocalizationManager.Instance.Get(key);
                return key;
            }
            return val;
        }

        public string GetLocalizedDescription()
        {
            if (string.IsNullOrEmpty(Description.Key)) return "";
            string val = Description.Value;
            if (val.StartsWith("[") && val.EndsWith("]") && val.Length > 2)
            {
                string key = val.Substring(1, val.Length - 2);
                if (LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(key))
                    return LocalizationManager.Instance.Get(key);
                return key;
            }
            return val;
        }

        public float GetWeight(EvolutionStage stage)
        {
            // A stage absent from the weights counts as 0. Weights are not normalized here.
            return StageWeights.TryGetValue(stage, out float w) ? w : 0f;
        }

        public bool IsStageUnlocked(EvolutionStage stage)
        {
            return UnlockedStages.Contains(stage);
        }
    }

    [System.Serializable]
    public class SerializableStageWeights : Dictionary<EvolutionStage, float>, ISerializationCallbackReceiver
    {
        [SerializeField] private List<EvolutionStage> _keys = new List<EvolutionStage>();
        [SerializeField] private List<float> _values = new List<float>();

        public void OnBeforeSerialize()
        {
            // The lists are rebuilt from scratch on each save, so removed entries do not linger in
            // the serialized data.
            _keys.Clear();
            _values.Clear();
            foreach (var kvp in this)
            {
                _keys.Add(kvp.Key);
                _values.Add(kvp.Value);
            }
        }

        public void OnAfterDeserialize()
        {
            Clear();
            // Only pairs present in both lists are restored. Assigning through the indexer lets a
            // repeated key keep its last value instead of throwing.
            for (int i = 0; i < Mathf.Min(_keys.Count, _values.Count); i++)
            {
                this[_keys[i]] = _values[i];
            }
        }
    }
}
