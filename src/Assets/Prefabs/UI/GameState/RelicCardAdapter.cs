/*
 * Shows one offered relic as a CraftCards card and reports a click back to whoever set it up.
 * Awake finds the renderer and interaction components and subscribes to the click event; OnDestroy
 * unsubscribes from it. Setup stores the relic and the callback, makes the card click-only, fills
 * a runtime CardData that is kept and reused, and passes it to the renderer. A click while paused,
 * or before a relic has been set, does nothing.
 */
using System;
using UnityEngine;
using CraftCards;
using Forge.Core.Data;
using Forge.Core.Data.Events;

namespace Forge.View.UI.Cards
{
    /// <summary>
    /// Adaptador da carta de uma relíquia oferecida (HonorRelicSelectionUI).
    /// Desenha a relíquia numa carta do CraftCards (moldura pela raridade) e devolve a escolha ao clicar.
    /// </summary>
    [RequireComponent(typeof(CardInteraction))]
    public class RelicCardAdapter : MonoBehaviour
    {
        [Header("═══ Core References ═══")]
        [SerializeField] private CardRenderer _renderer;
        [SerializeField] private CardInteraction _interaction;

        private HonorRelicSO _relic;
        private Action<HonorRelicSO> _onSelected;
        /// <summary>
        /// Created on the first Setup that has a relic and a renderer, then reused on later calls.
        /// OnDestroy destroys it because it comes from CreateInstance and is not a component of
        /// this GameObject.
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

        public void Setup(HonorRelicSO relic, ShopThemeSO theme, Action<HonorRelicSO> onSelected)
        {
            _relic = relic;
            _onSelected = onSelected;

            // The interaction flags and the callback are set before the null checks below. With a
            // null relic the card is still clickable, but OnCardClicked ignores the click.
            if (_interaction != null)
            {
                _interaction.SetDraggable(false); // Escolha por clique, sem drag
                _interaction.SetClickable(true);
            }

            if (_renderer == null || relic == null) return;

            // Reusing the instance means each field assigned below replaces the previous relic's
            // value, and stats is emptied instead of being rebuilt.
            if (_cachedCardData == null) _cachedCardData = ScriptableObject.CreateInstance<CardData>();
            var data = _cachedCardData;
            data.cost = 0;
            data.stats.Clear();
            data.cardName = relic.LocalizedName;
            data.description = relic.LocalizedDescription;
            data.illustration = relic.Icon;
            data.backgroundColor = relic.GetRarityColor();

            // Without a theme, or without a profile for this rarity, both the frame and the rarity
            // profile become null. They do not keep the previous relic's values.
            var relicProfile = theme != null ? theme.GetRelicProfile(relic.Rarity) : null;
            data.baseFrame = relicProfile != null ? relicProfile.FrameSprite : null;
            data.rarity = relicProfile != null ? relicProfile.RarityOverride : null;

            _renderer.Initialize(data);
        }

        private void OnCardClicked(CardInteraction card)
        {
            if (PauseState.IsPaused || _relic == null) return;
            _onSelected?.Invoke(_relic);
        }
    }
}
