/*
 * Represents one tab of the guide tab bar. Setup stores the entry, fills the label, icon and
 * indicator colour, and leaves the tab visually inactive. A click on the Unity Button is forwarded
 * as OnTabClicked carrying the stored entry, and SetActive switches the indicator and tints the
 * label and icon. The click listener is added in Awake and removed in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ForgeBattle.Core.Domains.Guide.Data;

namespace ForgeBattle.View.UI.Guide
{
    /// <summary>
    /// Botão individual de aba do Guia de Ajuda (Tab).
    /// Exibe ícone, label e repassa eventos de clique.
    /// </summary>
    public class GuideTabButton : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Button _button;
        [SerializeField] private Image _iconImage;
        [SerializeField] private TextMeshProUGUI _labelText;
        [SerializeField] private Image _activeIndicator;
        [SerializeField] private Image _background;

        [Header("Colors")]
        [SerializeField] private Color _normalColor = new Color(1f, 1f, 1f, 0.5f);
        [SerializeField] private Color _activeColor = Color.white;

        private GuideEntrySO _entry;
        /// <summary>
        /// The tab bar compares this by reference to pick which tab to highlight.
        /// </summary>
        public GuideEntrySO Entry => _entry;

        /// <summary>
        /// Evento disparado quando o botão é clicado.
        /// </summary>
        public event Action<GuideEntrySO> OnTabClicked;

        private void Awake()
        {
            if (_button != null)
            {
                // Registered before Setup runs, so a click before Setup would send a null entry.
                _button.onClick.AddListener(HandleClick);
            }
        }

        /// <summary>
        /// Inicializa a aba com os dados do manual.
        /// </summary>
        public void Setup(GuideEntrySO entry)
        {
            _entry = entry;

            if (_labelText != null)
            {
                // Setup dereferences entry without a null check, so callers must pass a non-null
                // entry.
                _labelText.text = (string)entry.TabLabel;
            }

            if (_iconImage != null)
            {
                _iconImage.sprite = entry.TabIcon;
                // The icon object is hidden when the entry has no sprite, so no empty image is
                // shown.
                _iconImage.gameObject.SetActive(entry.TabIcon != null);
            }

            if (_activeIndicator != null)
            {
                _activeIndicator.color = entry.AccentColor;
            }

            // Every tab starts inactive. The tab bar's SetActiveTab later highlights the selected
            // one.
            SetActive(false);
        }

        private void HandleClick()
        {
            OnTabClicked?.Invoke(_entry);
        }

        /// <summary>
        /// Atualiza o estado visual da aba para ativo ou inativo.
        /// </summary>
        public void SetActive(bool isActive)
        {
            if (_activeIndicator != null)
            {
                // The indicator's colour was set from the entry's accent in Setup, so here only
                // its visibility changes.
                _activeIndicator.gameObject.SetActive(isActive);
            }

            if (_labelText != null)
            {
                _labelText.color = isActive ? _activeColor : _normalColor;
            }

            if (_iconImage != null)
            {
                _iconImage.color = isActive ? _activeColor : _normalColor;
            }
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(HandleClick);
            }
        }
    }
}
