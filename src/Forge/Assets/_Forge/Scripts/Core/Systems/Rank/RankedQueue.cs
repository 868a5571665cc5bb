/*
 * Ranked queue kinds with explicit values, Solo 0 and Duo 1.
 */
namespace Forge.Core.Systems.Online
{
    public enum RankedQueue
    {
        Solo = 0,
        Duo = 1
    }
}
