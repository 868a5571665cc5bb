/*
 * Outcome of one combat: winner or draw, survivors per side, and damage dealt to the loser.
 */
namespace Forge.Core.Systems.Lobby
{
    public struct CombatResult
    {
        public bool PlayerWon;
        public bool IsDraw;
        public int PlayerSurvivors;
        public int EnemySurvivors;
        public int DamageToLoser;
    }
}
