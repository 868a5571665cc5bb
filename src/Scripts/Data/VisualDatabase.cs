/*
 * Defines the serializable visual profiles that style a card by its element, card kind or
 * evolution stage, or as an advisor, oracle or relic card. Each profile is plain inspector data
 * that pairs sprites or colors with a key field. None of them holds lookup logic. The frame
 * profiles share an optional RarityProfile override and a vertical art offset.
 */
using System;
using Forge.Core.Enums;
using CraftCards;
using UnityEngine;

namespace Forge.Core.Data
{
    [Serializable]
    public class ElementVisualProfile
    {
        public ElementType Element;

        [Header("Sprites")]
        public Sprite BackgroundSprite;   // Card tema de cada esfera
        public Sprite GemIcon;            // Mini ícone elemental do gem

        [Header("Colors")]
        public Color CardBackground = new Color(0.2f, 0.2f, 0.2f); // Ex: Dark red for fire
        public Color FrameTint      = Color.white;     // Color of the border/tag
        public Color GemColor       = Color.cyan;      // Color of the energy gem icon
    }

    [Serializable]
    public class CardKindVisualProfile
    {
        public CardKind Kind;

        [Header("Sprites")]
        [Tooltip("Sprite de background da card (equivale ao BackgroundSprite do ElementVisualProfile).")]
        public Sprite BackgroundSprite;
        [Tooltip("Frame/moldura específica do tipo.")]
        public Sprite FrameSprite;
        [Tooltip("Ícone de tipo exibido no gem (equivale ao GemIcon — ex: ícone de armadilha, construção, consumível).")]
        public Sprite TypeIcon;

        [Header("Layout Adjustments")]
        [Tooltip("Ajuste fino da posição vertical da arte para este tipo de carta.")]
        public float ArtPositionYOffset = 0f;

        [Header("Colors")]
        public Color CardBackground = new Color(0.2f, 0.2f, 0.2f);
        public Color FrameTint      = Color.white;
        public Color GemColor       = Color.cyan;
    }

    [Serializable]
    public class StageFrameProfile
    {
        /// <summary>
        /// Stage is the key for this frame. A null RarityOverride means no rarity tints or holo are
        /// applied, per the tooltip.
        /// </summary>
        public EvolutionStage Stage;
        public Sprite FrameSprite;
        [Tooltip("Opcional. Se atribuído, aplica tints/holo do RarityProfile ao card.")]
        public RarityProfile RarityOverride;

        [Header("Layout Adjustments")]
        [Tooltip("Ajuste fino da posição vertical da arte para este estágio evolutivo.")]
        public float ArtPositionYOffset = 0f;
    }

    [Serializable]
    public class AdvisorVisualProfile
    {
        [Tooltip("Frame/moldura para as cartas de Conselheiro.")]
        public Sprite FrameSprite;
        [Tooltip("Opcional. Se atribuído, aplica tints/holo do RarityProfile ao card.")]
        public RarityProfile RarityOverride;

        [Header("Layout Adjustments")]
        [Tooltip("Ajuste fino da posição vertical da arte para os conselheiros.")]
        public float ArtPositionYOffset = 0f;
    }

    [Serializable]
    public class OracleVisualProfile
    {
        public Sprite FrameSprite;
        public RarityProfile RarityOverride;
        public float ArtPositionYOffset = 0f;
    }


    [Serializable]
    public class RelicVisualProfile
    {
        /// <summary>
        /// Keyed by relic rarity from the events namespace rather than by EvolutionStage.
        /// </summary>
        public Forge.Core.Data.Events.RelicRarity Rarity;
        public Sprite FrameSprite;
        public RarityProfile RarityOverride;
        public float ArtPositionYOffset = 0f;
    }
}
