/*
 * Shows one Honor level on the carousel and reports its config and index through a callback when
 * the card is clicked. Awake hooks the Button once and OnDestroy unhooks it. Setup can therefore
 * be repeated on a reused card, replacing the art, texts, lock overlay and demo overlay each time.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Data.HonorMode;
using Forge.Core.Localization;
using Forge.View.UI.Demo;

namespace Forge.View.UI.GameState.LevelSelect
{
    /// <summary>
    /// Carta de uma fase no carrossel de Honra (HonorLevelCarouselUI): arte, nome e motivo do bloqueio.
    /// Clique → carrossel (centraliza a fase, ou inicia a run se ela já é a central).
    /// Fase bloqueada pela Demo recebe o DemoLockOverlay.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class HonorLevelCardAdapter : MonoBehaviour
    {
        [Header("═══ UI ELEMENTS ═══")]
        [SerializeField] private Image _artworkImage;
        [SerializeField] private TextMeshProUGUI _levelNameText;
        [SerializeField] private TextMeshProUGUI _requirementText;
        [SerializeField] private GameObject _lockedOverlay;

        private Button _button;
        private HonorLevelConfigSO _config;
        private int _index;
        private Action<HonorLevelConfigSO, int> _onSelected;

        private void Awake()
        {
            // RequireComponent guarantees the Button, so it is fetched without a null check.
            _button = GetComponent<Button>();
            _button.onClick.AddListener(OnClicked);
        }

        private void OnDestroy()
        {
            if (_button != null) _button.onClick.RemoveListener(OnClicked);
        }

        public void Setup(HonorLevelConfigSO config, bool isUnlocked, string requirementText, int index,
            Action<HonorLevelConfigSO, int> onSelected, bool isDemoBlocked)
        {
            // config is dereferenced below whenever the art or name fields are set, so it must be
            // non-null.
            _config = config;
            _index = index;
            _onSelected = onSelected;

            if (_artworkImage != null)
            {
                _artworkImage.sprite = config.CardArtwork;
                // The art is grayed when the level is locked or demo-blocked; only a level that is
                // unlocked and not blocked shows white.
                _artworkImage.color = isUnlocked && !isDemoBlocked ? Color.white : Color.gray;
            }

            if (_levelNameText != null)
                _levelNameText.text = string.IsNullOrEmpty(config.LevelNameLocKey) ? config.LevelName : config.LevelNameLocKey.Loc();

            if (_requirementText != null) _requirementText.text = isUnlocked ? string.Empty : requirementText;
            // This overlay follows isUnlocked only; the demo block gets its own overlay below.
            if (_lockedOverlay != null) _lockedOverlay.SetActive(!isUnlocked);

            var rect = GetComponent<RectTransform>();
            // Removing before applying keeps a reused card from keeping a stale demo overlay or
            // stacking two.
            DemoLockOverlay.RemoveFrom(rect);
            if (isDemoBlocked) DemoLockOverlay.ApplyTo(rect);
        }

        private void OnClicked()
        {
            // Fires for locked and demo-blocked cards alike; this adapter does no filtering.
            _onSelected?.Invoke(_config, _index);
        }
    }
}
