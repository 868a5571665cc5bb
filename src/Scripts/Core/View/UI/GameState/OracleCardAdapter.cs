/*
 * Draws one Oracle choice on a CraftCards card and reports the choice's index back through a
 * callback when the card is clicked. Awake finds the renderer and the interaction and hooks the
 * click. Setup stores the index and callback, then fills a private CardData asset that is reused
 * across Setup calls. OnDestroy unhooks the click and destroys that asset.
 */
using System;
using UnityEngine;
using CraftCards;
using Forge.Core.Data;
using Forge.Core.Data.Events;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Adaptador da carta de uma escolha do Oráculo (HonorOracleUI).
    /// Desenha a escolha numa carta do CraftCards e devolve o índice dela ao clicar.
    /// </summary>
    [RequireComponent(typeof(CardInteraction))]
    public class OracleCardAdapter : MonoBehaviour
    {
        [Header("═══ Core References ═══")]
        [SerializeField] private CardRenderer _renderer;
        [SerializeField] private CardInteraction _interaction;

        /// <summary>
        /// -1 means Setup has not run yet, and OnCardClicked ignores clicks while it holds.
        /// </summary>
        private int _choiceIndex = -1;
        private Action<int> _onSelected;
        /// <summary>
        /// Created with ScriptableObject.CreateInstance on the first Setup that renders, and
        /// destroyed in OnDestroy because such instances are not freed with the card.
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

        public void Setup(HonorOracleEventSO oracle, OracleChoice choice, int choiceIndex, ShopThemeSO theme, Action<int> onSelected)
        {
            // Stored before the early return below, so a click still reports the index even when
            // nothing could be rendered.
            _choiceIndex = choiceIndex;
            _onSelected = onSelected;

            if (_interaction != null)
            {
                _interaction.SetDraggable(false); // Escolha por clique, sem drag
                _interaction.SetClickable(true);
            }

            if (_renderer == null || oracle == null || choice == null) return;

            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            var data = _cachedCardData;
            data.cost = 0;
            // The CardData is reused, so stats left by an earlier Setup are cleared here.
            data.stats.Clear();
            data.cardName = choice.GetLocalizedTitle(oracle.EventId, choiceIndex);
            data.description = choice.GetLocalizedFlavorText(oracle.EventId, choiceIndex);
            data.illustration = choice.ChoiceIcon;

            // Without a theme or an oracle profile, the frame and rarity are set to null.
            var oracleProfile = theme != null ? theme.GetOracleProfile() : null;
            data.baseFrame = oracleProfile != null ? oracleProfile.FrameSprite : null;
            data.rarity = oracleProfile != null ? oracleProfile.RarityOverride : null;

            _renderer.Initialize(data);
        }

        private void OnCardClicked(CardInteraction card)
        {
            // Clicks during pause are dropped, not queued.
            if (PauseState.IsPaused || _choiceIndex < 0) return;
            _onSelected?.Invoke(_choiceIndex);
        }
    }
}
