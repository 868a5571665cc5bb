using System.Collections.Generic;
using UnityEngine;

namespace CraftCards
{
    /// <summary>
    /// Dados de exibição de uma carta (nome, custo, arte, frame, gema, stats e raridade).
    /// Os adaptadores do jogo criam uma instância por carta (ScriptableObject.CreateInstance), reaproveitam-na
    /// a cada Setup e entregam-na ao CardRenderer.Initialize.
    /// </summary>
    [CreateAssetMenu(fileName = "CardData", menuName = "CraftCards/Card Data")]
    public class CardData : ScriptableObject
    {
        [Header("═══ IDENTIDADE ═══")]
        public string cardName = string.Empty;
        [TextArea(2, 6)]
        public string description = string.Empty;
        [Tooltip("Custo exibido na gema de custo; 0 esconde o custo.")]
        public int cost;

        [Header("═══ VISUAL ═══")]
        public Sprite illustration;
        public Sprite baseFrame;
        public Color backgroundColor = Color.white;
        public Color gemColor = Color.white;
        public Sprite gemIcon;

        [Header("═══ RARIDADE ═══")]
        public RarityProfile rarity;
        [Tooltip("Se true, frame e fundo usam os tints do RarityProfile em vez de backgroundColor.")]
        public bool useRarityTintColor;

        [Header("═══ STATS ═══")]
        public List<CardStat> stats = new List<CardStat>();
    }
}
