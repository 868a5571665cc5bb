namespace Forge.Core.Data.Events
{
    /// <summary>
    /// Como as instâncias de um hazard de chão são distribuídas na arena
    /// (EventVisualManager.CalculateHazardPositions).
    /// </summary>
    public enum HazardPlacementType
    {
        Random,
        ArenaCenter,    // Círculo de raio SpawnRadius em volta do centro
        ArenaEdges,     // Círculo junto às bordas da arena
        PlayerSide,
        EnemySide,
        GridPattern
    }
}
