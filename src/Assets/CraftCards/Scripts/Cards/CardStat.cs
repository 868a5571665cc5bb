using System;
using UnityEngine;

namespace CraftCards
{
    /// <summary>
    /// Um stat exibido na base da carta (ex: HP 120, ATK 35, 火 12).
    /// Criado pelos adaptadores (ShopCardAdapter, AdvisorGlossaryCardAdapter) e desenhado pelo CardRenderer.
    /// </summary>
    [Serializable]
    public class CardStat
    {
        [Tooltip("Rótulo curto do stat (HP, ATK, ELM, kanji do elemento...).")]
        public string statName;

        [Tooltip("Valor inteiro exibido ao lado do rótulo.")]
        public int value;

        [Tooltip("Ícone opcional; sem ícone o rótulo é exibido em texto.")]
        public Sprite icon;
    }
}
