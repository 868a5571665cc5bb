using System;
using Forge.Core.Data.HonorMode;
using Forge.Core.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.GameState.LevelSelect
{
    /// <summary>
    /// Card de uma fase no carrossel do Honor Mode: arte, nome e requisito de desbloqueio.
    /// Clique → carrossel (centraliza a fase, ou inicia se já for a central).
    /// </summary>
    public class HonorLevelCardAdapter : MonoBehaviour
    {
        [SerializeField] private Button _button;
        [SerializeField] private Image _artwork;
        [SerializeField] private TextMeshProUGUI _txtName;
        [SerializeField] private TextMeshProUGUI _txtRequirement;
        [SerializeField] private GameObject _lockOverlay;

        public void Setup(HonorLevelConfigSO config, bool unlocked, string requirement, int index,
            Action<HonorLevelConfigSO, int> onSelected, bool isDemoBlocked)
        {
            if (_artwork != null) _artwork.sprite = config.CardArtwork;
            if (_txtName != null)
                _txtName.text = string.IsNullOrEmpty(config.LevelNameLocKey) ? config.LevelName : config.LevelNameLocKey.Loc();
            if (_txtRequirement != null) _txtRequirement.text = unlocked ? "" : requirement;
            if (_lockOverlay != null) _lockOverlay.SetActive(!unlocked || isDemoBlocked);

            if (_button == null) _button = GetComponent<Button>();
            if (_button != null)
            {
                _button.onClick.RemoveAllListeners();
                _button.onClick.AddListener(() => onSelected?.Invoke(config, index));
            }
        }
    }
}
