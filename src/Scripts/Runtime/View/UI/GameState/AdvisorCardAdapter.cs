/*
 * Shows one advisor as a clickable CraftCards card in the start-of-run advisor choice and reports
 * the pick through a callback. Awake finds the renderer and interaction and subscribes to clicks.
 * Setup fills a reused CardData from the advisor and the shop theme, then hands it to the
 * renderer. A click afterwards passes the stored advisor to the stored callback. The CardData is
 * created at runtime, owned by this component and destroyed in OnDestroy.
 */
using System;
using UnityEngine;
using CraftCards;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.View.UI;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Adaptador da carta de Advisor na seleção do início da run (AdvisorSelectionUI).
    /// Desenha o Advisor numa carta do CraftCards e devolve a escolha ao clicar.
    /// </summary>
    [RequireComponent(typeof(CardInteraction))]
    public class AdvisorCardAdapter : MonoBehaviour
    {
        [Header("═══ Core References ═══")]
        [SerializeField] private CardRenderer _renderer;
        [SerializeField] private CardInteraction _interaction;

        /// <summary>
        /// Set only by Setup; until then OnCardClicked returns early, so clicks do nothing.
        /// </summary>
        private AdvisorSO _advisor;
        private Action<AdvisorSO> _onSelected;
        /// <summary>
        /// Created on the first Setup and reused by later calls, so a second Setup overwrites the
        /// same asset and clears its stats rather than creating another.
        /// </summary>
        private CardData _cachedCardData;

        private void Awake()
        {
            if (_renderer == null) _renderer = GetComponentInChildren<CardRenderer>();
            if (_interaction == null) _interaction = GetComponent<CardInteraction>();
            if (_interaction != null) _interaction.OnCardClicked.AddListener(OnCardClicked);
        }

        private void OnDestroy()
        {
            if (_interaction != null) _interaction.OnCardClicked.RemoveListener(OnCardClicked);
            if (_cachedCardData != null) Destroy(_cachedCardData);
        }

        public void Setup(AdvisorSO advisor, ShopThemeSO theme, Action<AdvisorSO> onSelected)
        {
            _advisor = advisor;
            _onSelected = onSelected;

            if (_interaction != null)
            {
                _interaction.SetDraggable(false); // Escolha por clique, sem drag
                _interaction.SetClickable(true);
            }

            // The callback and click flags are already stored at this point, so with no renderer
            // or a null advisor the card stays clickable but nothing is drawn and clicks are
            // ignored.
            if (_renderer == null || advisor == null) return;

            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            var data = _cachedCardData;
            data.cost = 0;
            data.stats.Clear();
            data.cardName = advisor.LocalizedName;
            data.description = advisor.LocalizedPassiveDescription; // A passiva é o que decide a escolha
            data.illustration = advisor.Portrait;

            var elementProfile = theme != null ? theme.GetElementProfile(advisor.Element) : null;
            var advisorProfile = theme != null ? theme.GetAdvisorProfile() : null;
            // The tint comes from the theme's element profile background, or falls back to the
            // element's own colour when there is no theme or profile; the gem colour follows the
            // same profile or reuses the tint.
            Color tint = elementProfile != null ? elementProfile.CardBackground : advisor.Element.GetColor();
            data.backgroundColor = tint;
            data.gemColor = elementProfile != null ? elementProfile.GemColor : tint;
            // The frame comes from the advisor profile, else the theme's Mega-stage frame, and is
            // null when no theme is given.
            data.baseFrame = advisorProfile != null ? advisorProfile.FrameSprite : theme != null ? theme.GetFrameByStage(EvolutionStage.Mega) : null;

            _renderer.Initialize(data);
            if (_interaction != null) _interaction.ApplyElementColors(tint, elementProfile != null ? elementProfile.FrameTint : Color.white);
        }

        private void OnCardClicked(CardInteraction card)
        {
            // Clicks while the game is paused are dropped.
            if (PauseState.IsPaused || _advisor == null) return;
            _onSelected?.Invoke(_advisor);
        }
    }
}
