/*
 * Holds the serializable data for one synergy effect: its effect type, three numeric values, and
 * the trigger that fires it. The trigger chance defaults to 1. Display fields set the effect's
 * text, icon string and color.
 */
using UnityEngine;

namespace Forge.Core.Systems.Synergy
{
    [System.Serializable]
    public class SynergyEffectDefinition
    {
        [Header("Identity")]
        public string EffectName;

        [Header("Effect Type")]
        public SynergyEffectType EffectType;

        [Header("Values")]
        public float PrimaryValue;
        public float SecondaryValue;
        public float TertiaryValue;

        [Header("Conditions")]
        public SynergyEffectTrigger Trigger;
        public float TriggerChance = 1.0f;

        [Header("Display")]
        [TextArea(1, 2)] public string Description;
        public string EffectIcon = "*";
        public Color EffectColor = Color.white;
    }
}
