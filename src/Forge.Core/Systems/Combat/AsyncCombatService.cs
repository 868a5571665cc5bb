/*
 * A three-valued matchup relation; an unset field defaults to Neutral, the first member.
 */
namespace Forge.Core.Systems.Combat
{
    public enum ElementalRelation { Neutral, Strong, Weak }
}
