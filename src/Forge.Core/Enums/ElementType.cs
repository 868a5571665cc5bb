namespace Forge.Core.Enums
{
    /// <summary>
    /// Elementos do ciclo Wu Xing (五行) e os tipos fora do ciclo.
    /// Os cinco elementos valem 1 a 5 na ordem do ciclo de geração
    /// (WuXingEventConfigSO: "1=Madeira, 2=Fogo, 3=Terra, 4=Metal, 5=Água", (ElementType)((wave % 5) + 1)).
    /// Gravado como int no save e nos snapshots online.
    /// </summary>
    public enum ElementType
    {
        None = 0,
        Wood = 1,       // 木 Madeira
        Fire = 2,       // 火 Fogo
        Earth = 3,      // 土 Terra
        Metal = 4,      // 金 Metal
        Water = 5,      // 水 Água
        Neutral = 6,    // Sem afinidade elemental
        Physical = 7    // Dano físico (habilidades sem elemento)
    }
}
