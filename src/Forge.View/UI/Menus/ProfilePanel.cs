/*
 * Drives the profile selection screen. It rebuilds one slot view for each configured slot number
 * from SaveManager previews. A slot click either creates a new profile, optionally through an icon
 * picker, or loads an existing one. A delete click goes through a confirmation overlay before the
 * profile is deleted and the slots are rebuilt. Opening and closing go through the UIJuicePanel on
 * the same object, and ShowPanel refreshes labels and slots before it opens. StartGame disables
 * the back button and every slot button, and a failed load re-enables them.
 */
using Forge.Core;
using Forge.Core.Data;
using Forge.Core.Localization;
using Forge.Core.Systems;
using Forge.View.UI.Juice;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Gerencia o Painel de Seleção de Perfis (Slots).
    /// USO NO INSPECTOR:
    /// Você pode criar UM ÚNICO UIJuicePanel no Prefab para este painel.
    /// Ele controlará todos os slots via GridLayout, sem precisar de componente UIJuicePanel nos filhos.
    /// </summary>
    [RequireComponent(typeof(UIJuicePanel))]
    public class ProfilePanel : MonoBehaviour
    {
        [Header("Panel References")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private Button _btnBack;
        [SerializeField] private TextMeshProUGUI _txtBack;

        [Header("Dynamic Slots Config")]
        [SerializeField] private int _numberOfSlots = 3;
        [SerializeField] private Transform _slotsContainer;
        [SerializeField] private ProfileSlotUI _slotPrefab;
        /// <summary>
        /// Current slot instances, kept so RefreshSlots can destroy them before rebuilding and
        /// StartGame can disable their buttons.
        /// </summary>
        private List<ProfileSlotUI> _instantiatedSlots = new List<ProfileSlotUI>();

        [Header("Icon System")]
        [SerializeField] private ProfileIconDatabaseSO _iconDatabase;
        [SerializeField] private ProfileIconSelectionPanel _iconSelectionPanel;

        [Header("Confirm Overwrite Dialog")]
        [Tooltip("Agrupe os elementos de confirmacao em um objeto e arraste aqui")]
        [SerializeField] private GameObject _confirmOverlay;
        [SerializeField] private TextMeshProUGUI _confirmTitleText;
        [SerializeField] private TextMeshProUGUI _confirmBodyText;
        [SerializeField] private Button _btnConfirmYes;
        [SerializeField] private Button _btnConfirmNo;
        [SerializeField] private TextMeshProUGUI _txtConfirmYes;
        [SerializeField] private TextMeshProUGUI _txtConfirmNo;

        private UIJuicePanel _juicePanel;
        /// <summary>
        /// Written by ShowOverwriteConfirm and read by ConfirmOverwrite, because the overlay's
        /// yes/no listeners take no slot argument.
        /// </summary>
        private int _pendingOverwriteSlot;

        private void Awake()
        {
            _juicePanel = GetComponent<UIJuicePanel>();
            _juicePanel.SetExternalControl(true);

            if (_btnBack != null)
            {
                _btnBack.onClick.AddListener(OnBackClicked);
            }

            // The overlay starts hidden, and its yes/no listeners are wired only when an overlay
            // is assigned.
            if (_confirmOverlay != null)
            {
                _confirmOverlay.SetActive(false);
                _btnConfirmYes.onClick.AddListener(ConfirmOverwrite);
                _btnConfirmNo.onClick.AddListener(CancelOverwrite);
            }

            // If the manager does not exist yet at Awake, no subscription is made, but ShowPanel
            // still sets the labels each time the panel opens.
            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged += UpdateLocalizations;
            }
        }

        private void OnDestroy()
        {
            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged -= UpdateLocalizations;
            }
        }

        public void ForceHide()
        {
            _juicePanel.CloseImmediate();
        }

        public void ShowPanel()
        {
            SetButtonsInteractable(true);
            UpdateLocalizations();
            RefreshSlots();
            // Hides an icon picker that may have been left open on an earlier visit.
            if (_iconSelectionPanel != null) _iconSelectionPanel.gameObject.SetActive(false);
            _juicePanel.Open();
        }

        public void HidePanel(Action onComplete = null)
        {
            _juicePanel.Close(onComplete);
        }

        private void UpdateLocalizations()
        {
            if (_titleText != null) _titleText.text = "ui_profile_title".Loc();
            if (_txtBack) _txtBack.text = "ui_menu_back".Loc();

            if (_confirmTitleText) _confirmTitleText.text = "ui_confirm_override_title".Loc();
            if (_confirmBodyText) _confirmBodyText.text = "ui_confirm_override_body".Loc();
            if (_txtConfirmYes) _txtConfirmYes.text = "ui_confirm_yes".Loc();
            if (_txtConfirmNo) _txtConfirmNo.text = "ui_confirm_no".Loc();
        }

        private void RefreshSlots()
        {
            // Without a SaveManager the method returns early, so any existing slot views are left
            // as they were.
            if (SaveManager.Instance == null) return;

            // Destroi os visuais dos slots antigos
            foreach (var slotUI in _instantiatedSlots)
            {
                if (slotUI != null)
                {
                    Destroy(slotUI.gameObject);
                }
            }
            _instantiatedSlots.Clear();

            // Cria as instâncias para cada slot configurado
            for (int i = 1; i <= _numberOfSlots; i++)
            {
                // With _numberOfSlots = 3, this asks for previews of slots 1, 2 and 3, in that
                // order.
                var profileData = SaveManager.Instance.GetProfilePreview(i);
                Sprite iconSprite = null;

                // The icon stays null when the slot has no profile or no database is assigned.
                if (profileData != null && _iconDatabase != null)
                {
                    iconSprite = _iconDatabase.GetIcon(profileData.ProfileIconId);
                }

                // Instancia o prefab
                var newSlot = Instantiate(_slotPrefab, _slotsContainer);

                // The slot's select button routes to OnSlotClicked and its delete button routes to
                // ShowOverwriteConfirm, and both receive the slot number i.
                newSlot.Setup(
                    i,
                    profileData,
                    iconSprite,
                    OnSlotClicked,
                    ShowOverwriteConfirm
                );

                _instantiatedSlots.Add(newSlot);
            }
        }

        private void OnSlotClicked(int slot)
        {
            var profile = SaveManager.Instance.GetProfilePreview(slot);

            // A slot counts as new only when it has neither a profile nor a run preview; a slot
            // with a run but no profile goes down the load path.
            if (profile == null && SaveManager.Instance.GetRunPreview(slot) == null)
            {
                if (_iconSelectionPanel != null)
                {
                    // StartGame is deferred until the picker confirms an icon, so closing the
                    // picker without confirming starts nothing.
                    _iconSelectionPanel.Show(
                        onConfirmCallback: (iconId) => StartGame(slot, true, iconId)
                    );
                }
                else
                {
                    // Without a picker, the new profile is created with an empty icon id.
                    StartGame(slot, true, "");
                }
            }
            else
            {
                StartGame(slot, false, "");
            }
        }

        private void ShowOverwriteConfirm(int slot)
        {
            _pendingOverwriteSlot = slot;
            if (_confirmOverlay != null)
            {
                _confirmOverlay.SetActive(true);
                // If the overlay has its own UIJuicePanel, that panel plays its open transition;
                // otherwise activating the object is enough to show it.
                var confirmPanel = _confirmOverlay.GetComponent<UIJuicePanel>();
                if (confirmPanel != null)
                {
                    confirmPanel.Open();
                }
            }
        }

        private void ConfirmOverwrite()
        {
            // The overlay is hidden by deactivating it directly, not by closing its UIJuicePanel.
            if (_confirmOverlay != null) _confirmOverlay.SetActive(false);

            // Deletes the slot remembered by ShowOverwriteConfirm.
            SaveManager.Instance.DeleteProfile(_pendingOverwriteSlot);
            // Recarrega a lista para o slot ficar VAZIO (sem reiniciar o jogo)
            RefreshSlots();
        }

        private void CancelOverwrite()
        {
            if (_confirmOverlay != null) _confirmOverlay.SetActive(false);
        }

        private void StartGame(int slot, bool isNewGame, string iconId)
        {
            // All buttons are disabled before any save work, so a second click cannot start
            // another profile while this one proceeds.
            if (_btnBack != null) _btnBack.interactable = false;

            foreach (var slotUI in _instantiatedSlots)
            {
                var btn = slotUI.GetComponent<Button>();
                if (btn != null) btn.interactable = false;
            }

            if (isNewGame)
            {
                SaveManager.Instance.CreateNewProfile(slot, iconId);
            }
            else if (!SaveManager.Instance.LoadProfile(slot))
            {
                // A failed load re-enables the buttons and stays on this panel. Creating a new
                // profile is not checked and always goes on to the lobby.
                SetButtonsInteractable(true);
                return;
            }

            MainMenuController.Instance.GoToLobby();
        }

        private void OnBackClicked()
        {
            MainMenuController.Instance.BackToMainMenuFromProfiles();
        }

        /// <summary>
        /// Called with true by ShowPanel and after a failed load. It only reaches a Button on each
        /// slot's root object.
        /// </summary>
        private void SetButtonsInteractable(bool state)
        {
            if (_btnBack != null) _btnBack.interactable = state;
            foreach (var slotUI in _instantiatedSlots)
            {
                var btn = slotUI.GetComponent<Button>();
                if (btn != null) btn.interactable = state;
            }
        }
    }
}
