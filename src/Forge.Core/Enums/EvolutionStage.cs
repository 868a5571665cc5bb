namespace Forge.Core.Enums
{
    /// <summary>
    /// Estágio evolutivo de uma criatura: Baby → Child → Adult → Ultimate → Mega (★ a ★★★★★).
    /// Os valores começam em 1: (int)stage - 1 é o índice dos arrays por estágio
    /// (ShopSlotStageIndicator._stageSprites "Baby, Child, Adult, Ultimate, Mega", escala em UnitVisualController)
    /// e (int)stage é o número de estrelas acesas na HealthBarUI.
    /// Gravado como int no save (SavedPlayer, MegaConstituentSnapshot) e nos snapshots online (TeamSnapshotSystem).
    /// </summary>
    public enum EvolutionStage
    {
        Baby = 1,
        Child = 2,
        Adult = 3,
        Ultimate = 4,
        Mega = 5
    }
}
