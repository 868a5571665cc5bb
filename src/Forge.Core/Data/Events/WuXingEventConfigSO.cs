/*
 * Stores the wave-event settings: a weighted pool of events, one event per element for the
 * repeating elemental-day cycle, and wave-specific special triggers. GetRandomEvent filters the
 * pool by each event's MinWave and picks one by weight. GetElementalDayEvent maps the wave number
 * onto one of the five element slots.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Data.Events
{
    [CreateAssetMenu(fileName = "WuXingEventConfig", menuName = "Forge/Events/Event Config")]
    public class WuXingEventConfigSO : ScriptableObject
    {
        [Header("General Settings")]
        [Tooltip("Wave mínima para eventos começarem")]
        public int MinWaveForEvents = 3;

        [Tooltip("Chance de evento ocorrer (0-100)")]
        [Range(0, 100)]
        public int EventChance = 60;

        [Tooltip("Garante evento em waves de boss")]
        public bool AlwaysEventOnBoss = true;

        [Header("Event Pool")]
        public List<WuXingEventSO> AvailableEvents = new List<WuXingEventSO>();

        [Header("Elemental Day Events (Automáticos)")]
        public bool EnableElementalDays = true;
        
        public WuXingEventSO WoodDayEvent;
        public WuXingEventSO FireDayEvent;
        public WuXingEventSO EarthDayEvent;
        public WuXingEventSO MetalDayEvent;
        public WuXingEventSO WaterDayEvent;

        [Header("Special Events")]
        public List<SpecialEventTrigger> SpecialEvents = new List<SpecialEventTrigger>();

        /// <summary>
        /// Retorna evento aleatório baseado em weights
        /// </summary>
        public WuXingEventSO GetRandomEvent(int currentWave)
        {
            // Only non-null events whose MinWave is at or below the current wave take part, and
            // their Weight sets their relative odds.
            List<(WuXingEventSO evt, int weight)> validEvents = new List<(WuXingEventSO, int)>();

            foreach (var evt in AvailableEvents)
            {
                if (evt == null) continue;
                if (currentWave < evt.MinWave) continue;

                validEvents.Add((evt, evt.Weight));
            }

            if (validEvents.Count == 0) return null;

            // Weighted random selection
            int totalWeight = 0;
            foreach (var (_, weight) in validEvents)
            {
                totalWeight += weight;
            }

            // The roll is an integer from 0 up to but not including the total. With weights 50, 30
            // and 20, a roll of 65 passes the first running sum of 50 and stops at 80, which picks
            // the second event.
            int roll = UnityEngine.Random.Range(0, totalWeight);
            int cumulative = 0;

            foreach (var (evt, weight) in validEvents)
            {
                cumulative += weight;
                if (roll < cumulative) return evt;
            }

            // This line is reached only when no running sum exceeds the roll, for example when
            // every weight is 0 and the roll is 0.
            return validEvents[validEvents.Count - 1].evt;
        }

        /// <summary>
        /// Retorna o evento do dia do elemento baseado na wave (cíclico).
        /// </summary>
        public WuXingEventSO GetElementalDayEvent(int wave)
        {
            if (!EnableElementalDays) return null;

            // Ciclo: 1=Madeira, 2=Fogo, 3=Terra, 4=Metal, 5=Água
            ElementType currentElement = (ElementType)((wave % 5) + 1);

            // Wave 1 gives 2, wave 4 gives 5 and wave 5 wraps back to 1, so the cycle repeats
            // every five waves. A negative wave yields 0 or less, and any value that is not one of
            // the five listed members returns null.
            return currentElement switch
            {
                ElementType.Wood => WoodDayEvent,
                ElementType.Fire => FireDayEvent,
                ElementType.Earth => EarthDayEvent,
                ElementType.Metal => MetalDayEvent,
                ElementType.Water => WaterDayEvent,
                _ => null
            };
        }
    }

    [System.Serializable]
    public class SpecialEventTrigger
    {
        public string TriggerName;
        public int TriggerWave;
        public WuXingEventSO Event;
    }
}
