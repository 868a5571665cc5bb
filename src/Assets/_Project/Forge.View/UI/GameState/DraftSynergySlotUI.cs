/*
 * Draws one entry of the draft synergy catalogue and forwards pointer clicks, enters and exits to
 * callbacks supplied by its owner. Setup must run first. It stores the synergy, the lock and
 * selection flags and the callbacks, fills the texts, icon and lock marker, and disables the
 * Selectable when the slot is locked. After that, ToggleSelection changes only the selection
 * highlight. Locked slots ignore ToggleSelection and never report clicks, but hover and exit
 * callbacks still fire for them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Forge.Core.Systems.Synergy;
using Forge.View.UI.Juice;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// Element du catalogue de synergies (Colonne de gauche du DraftUI).
    /// Affiche le nom, le Kanji, l'icône, et gère son état de sélection.
    /// </summary>
    [RequireComponent(typeof(UIJuiceButton))]
    public class DraftSynergySlotUI : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("References")]
        [SerializeField] private TextMeshProUGUI _txtKanji;
        [SerializeField] private TextMeshProUGUI _txtName;
        [SerializeField] private Image _imgIcon;
        [SerializeField] private Image _bgGlow; // Fond qui s'allume quand la synergie est sélectionnée
        [SerializeField] private GameObject _lockIcon; // Rendu grisé/Cadenas si le joueur n'a pas le niveau (Level Gating)

        [Header("Colors")]
        [SerializeField] private Color _lockedColor = new Color(0.3f, 0.3f, 0.3f, 1f);
        [SerializeField] private Color _unselectedColor = new Color(0.8f, 0.8f, 0.8f, 1f);

        /// <summary>
        /// Set only by Setup, so it stays null until Setup has run.
        /// </summary>
        public SynergyDefinitionSO Synergy { get; private set; }
        public bool IsLocked { get; private set; }
        /// <summary>
        /// Can stay true on a locked slot when Setup receives both flags, but the glow never shows
        /// then, because UpdateSelectionVisuals bails out for locked slots.
        /// </summary>
        public bool IsSelected { get; private set; }

        private UIJuiceButton _juiceButton;
        /// <summary>
        /// Each callback receives this slot itself, so one owner handler can serve every slot.
        /// Hover and exit callbacks may be null and are then skipped.
        /// </summary>
        private Action<DraftSynergySlotUI> _onClicked;
        private Action<DraftSynergySlotUI> _onHovered;
        private Action<DraftSynergySlotUI> _onExited;

        private void Awake()
        {
            _juiceButton = GetComponent<UIJuiceButton>();
        }

        /// <summary>
        /// Configure l'UI de l'élément.
        /// </summary>
        public void Setup(SynergyDefinitionSO synergy, bool isLocked, bool isSelected, Action<DraftSynergySlotUI> onClicked, Action<DraftSynergySlotUI> onHovered = null, Action<DraftSynergySlotUI> onExited = null)
        {
            // Flags are stored before any visual is touched because UpdateSelectionVisuals, at the
            // end of Setup, reads IsLocked and IsSelected. The synergy is dereferenced whenever
            // the kanji or name text references are assigned.
            Synergy = synergy;
            IsLocked = isLocked;
            IsSelected = isSelected;
            _onClicked = onClicked;
            _onHovered = onHovered;
            _onExited = onExited;

            // Remplissage Textes
            if (_txtKanji != null)
            {
                _txtKanji.text = synergy.Kanji;
                // Locked slots grey out the kanji; unlocked ones use the synergy's theme colour.
                _txtKanji.color = IsLocked ? _lockedColor : synergy.ThemeColor;
            }

            if (_txtName != null)
            {
                _txtName.text = synergy.SynergyName.Value;
                // This base colour may be replaced right after by UpdateSelectionVisuals, which
                // turns the name of a selected, unlocked slot white.
                _txtName.color = IsLocked ? _lockedColor : _unselectedColor;
            }

            // Remplissage Icone et Cadenas
            if (_lockIcon != null) _lockIcon.SetActive(IsLocked);
            
            // A missing sprite hides the icon object rather than showing an empty image.
            if (_imgIcon != null && synergy.Icon != null)
            {
                _imgIcon.sprite = synergy.Icon;
                _imgIcon.gameObject.SetActive(true);
            }
            else if (_imgIcon != null)
            {
                _imgIcon.gameObject.SetActive(false); // Pas d'icône assignée
            }

            // Empêcher l'interaction si verrouillé
            Selectable selectable = GetComponent<Selectable>();
            // Without a Selectable on this object, locking relies only on the IsLocked checks in
            // ToggleSelection and OnSlotClicked.
            if (selectable != null)
            {
                selectable.interactable = !IsLocked;
            }

            UpdateSelectionVisuals();
        }

        public void ToggleSelection(bool selected)
        {
            // Locked slots keep whatever selection state Setup gave them.
            if (IsLocked) return;
            
            IsSelected = selected;
            UpdateSelectionVisuals();
        }

        private void UpdateSelectionVisuals()
        {
            // For a locked slot the glow stays off and the name keeps the locked colour set in
            // Setup.
            if (IsLocked)
            {
                if (_bgGlow != null) _bgGlow.gameObject.SetActive(false);
                return;
            }

            if (_bgGlow != null)
            {
                _bgGlow.gameObject.SetActive(IsSelected);
            }

            if (_txtName != null)
            {
                _txtName.color = IsSelected ? Color.white : _unselectedColor;
            }
        }

        private void OnSlotClicked()
        {
            if (IsLocked) return;
            _onClicked?.Invoke(this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Selectable selectable = GetComponent<Selectable>();
            // Reads the interactable flag set in Setup, so a locked slot is rejected here as well
            // as in OnSlotClicked.
            if (selectable != null && !selectable.interactable) return;
            
            OnSlotClicked();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Unlike clicks, hover and exit are not filtered by the lock, so they also fire for
            // locked slots.
            _onHovered?.Invoke(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _onExited?.Invoke(this);
        }
    }
}
