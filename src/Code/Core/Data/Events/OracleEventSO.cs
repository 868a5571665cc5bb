/*
 * Describes Oracle events as assets. Each HonorOracleEventSO carries identity and art, a
 * classification, an OracleRequirement gate, a selection weight and a list of OracleChoice
 * entries. Each choice has its own optional requirement and a list of OracleAction effects, and
 * each action holds a number, a blessing to apply or a relic id. Localized choice text comes from
 * keys built from an event id plus the choice's index, so reordering Choices changes which keys
 * each choice reads.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Data.Events
{
    [System.Serializable]
    public class OracleRequirement
    {
        [Header("Wave Range")]
        public int MinWave;
        public int MaxWave = 999;
        
        [Header("State")]
        public int MinSeals;
        public int MaxSeals = 10;
        public int MinGold;
        public int MinRelicCount;
        
        [Header("Context")]
        public ElementType RequiredElement; // None = no requirement
        public AdvisorType RequiredAdvisor; // None = no requirement
        public bool RequireWinStreak;
        public bool RequireLossStreak; // Comeback scenario
    }

    [System.Serializable]
    public class OracleAction
    {
        public OracleActionType Type;
        public float Value;
        [Tooltip("Aplica uma Blessing (Relíquia Temporária ou Permanente)")]
        public OracleBlessingSO BlessingToApply;
        [Tooltip("ID da relíquia específica (para AddSpecificRelic)")]
        public string RelicId;
        [TextArea]
        public string Description; // Debug/Journal log
    }
    
    [System.Serializable]
    public class OracleChoice
    {
        public string Title;
        [TextArea]
        public string FlavorText;
        public Sprite ChoiceIcon;

        /// <summary>
        /// The key uses the index passed in, not this entry's own position, so callers must pass
        /// its index in Choices. eventId must be non-null because it is lowercased. For example,
        /// "Ox" with index 1 gives "oracle_choice_ox_1_title".
        /// </summary>
        public string GetLocalizedTitle(string eventId, int index)
        {
            string key = $"oracle_choice_{eventId.ToLower()}_{index}_title";
            return key.Loc(Title);
        }

        public string GetLocalizedFlavorText(string eventId, int index)
        {
            string key = $"oracle_choice_{eventId.ToLower()}_{index}_flavor";
            return key.Loc(FlavorText);
        }

        [Tooltip("Requisito opcional para esta choice específica estar disponível")]
        public OracleRequirement ChoiceRequirement;
        
        [Tooltip("Todos os efeitos desta escolha (positivos e negativos)")]
        public List<OracleAction> Effects = new List<OracleAction>();
    }

    [CreateAssetMenu(fileName = "NewOracleEvent", menuName = "Forge/Honor Mode/Oracle Event")]
    public class HonorOracleEventSO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        public string EventId;
        public string HexagramName;  // "Bovino", "Dragão", etc
        public ElementType ThemeElement;
        [TextArea]
        public string HexagramDescription;

        /// <summary>
        /// Event-level keys lowercase EventId, so "Ox" gives "oracle_event_ox_title".
        /// </summary>
        public string LocalizedTitle => $"oracle_event_{EventId.ToLower()}_title".Loc(HexagramName);
        public string LocalizedDescription => $"oracle_event_{EventId.ToLower()}_desc".Loc(HexagramDescription);

        /// <summary>
        /// Checks choiceIndex against Choices before delegating. A null list or an out-of-range
        /// index falls back to a 1-based label, so index 2 with two choices returns "Choice 3". The
        /// key is built from the eventId argument rather than from EventId.
        /// </summary>
        public string GetLocalizedTitle(string eventId, int choiceIndex)
        {
            if (Choices != null && choiceIndex >= 0 && choiceIndex < Choices.Count)
                return Choices[choiceIndex].GetLocalizedTitle(eventId, choiceIndex);
            return $"Choice {choiceIndex + 1}";
        }

        /// <summary>
        /// Uses the same bounds check as GetLocalizedTitle, but an invalid index yields an empty
        /// string instead of a label.
        /// </summary>
        public string GetLocalizedFlavorText(string eventId, int choiceIndex)
        {
            if (Choices != null && choiceIndex >= 0 && choiceIndex < Choices.Count)
                return Choices[choiceIndex].GetLocalizedFlavorText(eventId, choiceIndex);
            return "";
        }
        
        [Header("═══ CINEMATICS (UI) ═══")]
        [Tooltip("A arte do cenário ou fundo da cena")]
        public Sprite BackgroundIllustration;
        
        [Tooltip("O personagem ou elemento principal que ficará por cima")]
        public Sprite ForegroundCharacter;

        [Tooltip("Legado: Arte do evento original (usado como fallback)")]
        public Sprite EventIllustration; 
        
        [Header("═══ CLASSIFICATION ═══")]
        public OracleEventCategory Category = OracleEventCategory.Dilemma;
        public OracleRarity Rarity;
        
        [Header("═══ REQUIREMENTS ═══")]
        public OracleRequirement Requirements;
        
        [Header("═══ CHOICES ═══")]
        [Tooltip("Lista dinâmica de escolhas (2-4 choices)")]
        public List<OracleChoice> Choices = new List<OracleChoice>();

        /// <summary>
        /// The Inspector Range keeps authored weights between 1 and 200, and the default of 100
        /// sits midway.
        /// </summary>
        [Tooltip("Peso no pool de seleção (maior = mais frequente)")]
        [Range(1, 200)]
        public int Weight = 100;

        [Tooltip("Se true, este oráculo só aparece 1x por run")]
        public bool UniquePerRun = false;
    }
}
