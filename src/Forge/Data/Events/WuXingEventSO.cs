/*
 * Describes one elemental event: its display text and icon, its duration in rounds, optional mana
 * and shield grants, its visuals, and the per-element and global modifiers it carries. Weight and
 * MinWave drive how WuXingEventConfigSO.GetRandomEvent picks events from its pool.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Localization;

namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Definição de um evento elemental (Wu Xing cycle).
    /// Cada evento tem temática elemental (Madeira/Fogo/Terra/Metal/Água).
    /// </summary>
    [CreateAssetMenu(fileName = "WuXingEvent_", menuName = "Forge/Events/Wu Xing Event")]
    public class WuXingEventSO : ScriptableObject
    {
        [Header("Identity")]
        public LocString EventName;
        [TextArea(2, 4)]
        public LocString Description;
        public Sprite EventIcon;

        [Header("Duration")]
        public int DurationRounds;

        [Header("Special Effects")]
        public bool GrantsExtraMana;
        /// <summary>
        /// This amount is paired with the GrantsExtraMana flag above, and ShieldAmount is paired
        /// with GrantsShield in the same way.
        /// </summary>
        public float ExtraManaAmount;
        public bool GrantsShield;
        public float ShieldAmount;

        [Header("Visual Effects")]
        public EventVisualEffectSO VisualEffect;

        [Header("Visual")]
        public Color EventColor = Color.white;
        /// <summary>Kanji do elemento dominante — para o banner de anúncio do evento.</summary>
        public string ElementKanji = "氣"; // qi — "sem forma definida" até ser configurado por evento

        /// <summary>
        /// Weight is the relative chance in the random pick: at 50 against another event's 25, this
        /// event is twice as likely.
        /// </summary>
        [Header("Rarity")]
        [Range(1, 100)]
        public int Weight = 50;
        /// <summary>
        /// The event joins the pool only from this wave on; any wave below it excludes the event.
        /// </summary>
        public int MinWave = 1;

        [Header("Modifiers")]
        public List<ElementModifier> ElementModifiers = new List<ElementModifier>();
        public List<GlobalModifier> GlobalModifiers = new List<GlobalModifier>();
    }

    [System.Serializable]
    public class ElementModifier
    {
        public ElementType Element;
        
        [Header("Stat Modifiers")]
        [Range(-0.5f, 1f)]
        public float AttackModifier;
        [Range(-0.5f, 1f)]
        public float DefenseModifier;
        [Range(-0.5f, 1f)]
        public float SpeedModifier;
        [Range(-0.5f, 1f)]
        public float CritModifier;

        [Header("Special")]
        public bool GrantsRegeneration;
        public float RegenerationPercent;

        /// <summary>
        /// The fields are compared with zero exactly. RegenerationPercent on its own does not
        /// count; only the GrantsRegeneration flag does.
        /// </summary>
        public bool HasAnyModifier => 
            AttackModifier != 0 || DefenseModifier != 0 || 
            SpeedModifier != 0 || CritModifier != 0 || GrantsRegeneration;
    }

    [System.Serializable]
    public class GlobalModifier
    {
        public GlobalModifierType Type;
        public float Value;
    }
}
