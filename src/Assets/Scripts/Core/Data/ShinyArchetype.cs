namespace Forge.Core.Data
{
    /// <summary>
    /// Como a paleta shiny de uma unidade é gerada (UnitStatsSO.ShinyMode, ShinyVisualsUtility).
    /// Random sorteia (pelo SpeciesId) entre ShizukuMode, RayquazaMode e GlobalMode;
    /// CustomColors usa os overrides de cor do UnitStatsSO.
    /// </summary>
    public enum ShinyArchetype
    {
        ProceduralRandom,
        Random,
        ShizukuMode,
        RayquazaMode,
        GlobalMode,
        CustomColors
    }
}
