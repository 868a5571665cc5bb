/*
 * Names the phases of combat; an unset value defaults to Idle, the first member.
 */
namespace Forge.Core.Systems.Combat
{
    public enum CombatPhase
    {
        Idle,
        Engagement,
        Combat,
        Cleanup,
        Ended
    }
}
