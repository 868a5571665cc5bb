/*
 * Declares crowd-control and override-state enums, a serializable stat-and-value pair, and the
 * contract every status effect implements. An effect reports its stack count, duration and status
 * type, which have setters so code outside the effect can change them. It gets lifecycle callbacks
 * against a UnitEntity and reports per-stat modifiers.
 */
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Abilities;

namespace Forge.Core.StatusEffects
{
    public enum CCType { Stun, Sleep, Root, Taunt }

    public enum OverrideState
    {
        Flying,
        Intangible,
        Invisible,
        Lifesteal,
        NextAttackBoost,
        Stun
    }

    /// <summary>
    /// System.Serializable lets Unity save this pair and edit it in the inspector.
    /// </summary>
    [System.Serializable]
    public struct StatModData
    {
        public StatType Stat;
        public float Value;
    }

    /// <summary>
    /// Status Effect abstraction supporting high dynamism and extension points.
    /// </summary>
    public interface IStatusEffect
    {
        string EffectId { get; }
        StatusType StatusType { get; set; }
        string DisplayName { get; }
        bool CanStack { get; }
        int MaxStacks { get; }
        int CurrentStacks { get; set; }
        /// <summary>
        /// This has a setter, so a duration can be refreshed or shortened from outside the effect.
        /// </summary>
        float RemainingDuration { get; set; }
        bool IsBuff { get; }
        bool IsPermanent { get; }

        void OnApply(UnitEntity target);
        void OnTick(UnitEntity target, float deltaTime);
        void OnRemove(UnitEntity target);
        void OnStackAdded(UnitEntity target, int newStacks);

        /// <summary>
        /// Returns stat modifier contributed by this effect.
        /// </summary>
        float GetStatModifier(StatType statType);
    }
}
