namespace Forge.Core.Enums
{
    /// <summary>
    /// Regras do ciclo Wu Xing, chamadas como membros de ElementType.
    /// Ícone e cor ficam em Forge.View.UI.ElementTypeUIExtensions (dependem da UnityEngine).
    /// </summary>
    public static class ElementTypeExtensions
    {
        /// <summary>
        /// Kanji do elemento: 木 火 土 金 水. Vazio para None, Neutral e Physical.
        /// </summary>
        public static string GetKanji(this ElementType element)
        {
            switch (element)
            {
                case ElementType.Wood: return "木";
                case ElementType.Fire: return "火";
                case ElementType.Earth: return "土";
                case ElementType.Metal: return "金";
                case ElementType.Water: return "水";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Ciclo de geração (生 Sheng): o elemento que este gera.
        /// Madeira → Fogo → Terra → Metal → Água → Madeira.
        /// </summary>
        public static ElementType GetGeneratedElement(this ElementType element)
        {
            switch (element)
            {
                case ElementType.Wood: return ElementType.Fire;
                case ElementType.Fire: return ElementType.Earth;
                case ElementType.Earth: return ElementType.Metal;
                case ElementType.Metal: return ElementType.Water;
                case ElementType.Water: return ElementType.Wood;
                default: return ElementType.None;
            }
        }

        /// <summary>
        /// Ciclo de dominação (克 Ke): o elemento que este destrói.
        /// Madeira → Terra → Água → Fogo → Metal → Madeira
        /// (o inverso de ElementalDamageSystem.GetWeakAgainst).
        /// </summary>
        public static ElementType GetDestroyedElement(this ElementType element)
        {
            switch (element)
            {
                case ElementType.Wood: return ElementType.Earth;
                case ElementType.Earth: return ElementType.Water;
                case ElementType.Water: return ElementType.Fire;
                case ElementType.Fire: return ElementType.Metal;
                case ElementType.Metal: return ElementType.Wood;
                default: return ElementType.None;
            }
        }
    }
}
