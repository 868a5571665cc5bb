namespace Forge.Core.Traits
{
    public enum TraitRarity
    {
        Common,     // Comum — preto
        Uncommon,   // Incomum — verde
        Rare,       // Raro — azul
        Epic,       // Épico — roxo
        Legendary   // Lendário — dourado
    }
}
