/*
 * Fills one glossary card from a SynergyDefinitionSO and forwards its click to the owner's
 * callback. Setup may be called repeatedly on the same card. Each call replaces the shown data,
 * rewires the click and clears the highlight. The owner then marks the chosen card with
 * SetSelected.
 */
using System;
using Forge.Core.Systems.Synergy;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// A synergy card in the Synergy Glossary list (left side).
    /// Shows kanji, name and icon; a click selects it (unless demo-locked).
    /// </summary>
    public class SynergyGlossaryCard : MonoBehaviour
    {
        /// <summary>
        /// Optional in the Inspector: Setup falls back to a Button on this same GameObject.
        /// </summary>
        [SerializeField] private Button _button;
        [SerializeField] private Image _icon;
        [SerializeField] private TextMeshProUGUI _txtKanji;
        [SerializeField] private TextMeshProUGUI _txtName;
        [SerializeField] private GameObject _selectedHighlight;
        [SerializeField] private GameObject _lockOverlay;

        public SynergyDefinitionSO Synergy { get; private set; }

        public void Setup(SynergyDefinitionSO synergy, Action onClick, bool isDemoLocked)
        {
            // synergy is read without a null check, so it must be non-null whenever any display
            // field is assigned.
            Synergy = synergy;

            if (_icon != null) _icon.sprite = synergy.Icon;
            if (_txtKanji != null)
            {
                _txtKanji.text = synergy.Kanji;
                _txtKanji.color = synergy.ThemeColor;
            }
            if (_txtName != null) _txtName.text = synergy.SynergyName.Value;
            if (_lockOverlay != null) _lockOverlay.SetActive(isDemoLocked);

            if (_button == null) _button = GetComponent<Button>();
            if (_button != null)
            {
                // Clearing first keeps a reused card from stacking one extra handler per Setup
                // call.
                _button.onClick.RemoveAllListeners();
                _button.onClick.AddListener(() => onClick?.Invoke());
            }

            // Every Setup starts unselected, so the owner must call SetSelected(true) afterwards
            // to keep a highlight.
            SetSelected(false);
        }

        public void SetSelected(bool selected)
        {
            if (_selectedHighlight != null) _selectedHighlight.SetActive(selected);
        }
    }
}
