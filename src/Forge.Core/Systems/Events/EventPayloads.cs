/*
 * Plain structs that carry event data: an evolution from one stage to another with the stats held
 * before it, a damage hit with both sides' elements and a crit flag, and an absorption with its
 * running total and element.
 */
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Events
{
    public struct EvolutionEventData
    {
        public Forge.Core.Logic.UnitEntity Unit;
        public Forge.Core.Data.UnitStatsSO OldStats;
        public EvolutionStage FromStage;
        public EvolutionStage ToStage;
        public ElementType DominantElement;
    }

    public struct DamageEventData
    {
        public GameObject Attacker;
        public GameObject Target;
        public float Damage;
        public bool IsCritical;
        public ElementType AttackerElement;
        public ElementType TargetElement;
    }

    public struct AbsorptionEventData
    {
        public Forge.Core.Logic.UnitEntity Absorber;
        public int TotalAbsorptions;
        public ElementType Element;
    }
}
