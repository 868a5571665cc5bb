namespace Forge.Core.Enums
{
    /// <summary>
    /// Estado de movimento da IA de combate (UnitCombatBrain).
    /// Idle → Approaching → LockedIn (em alcance, atacando); Disengaging/Retreating ao perder o alvo
    /// ou recuar; Casting enquanto executa uma habilidade.
    /// </summary>
    public enum UnitMovementState
    {
        Idle,
        Approaching,
        LockedIn,
        Casting,
        Disengaging,
        Retreating
    }
}
