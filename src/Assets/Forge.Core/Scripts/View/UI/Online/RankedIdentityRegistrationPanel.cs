/*
 * Runs a two-step ranked identity registration. The player types a name, checked against
 * LocalProfanityFilter while typing and again on confirm, then picks a profile icon in
 * ProfileIconSelectionPanel. The name and icon then go to
 * RankedIdentityController.TryRegisterIdentity. Show stores the completion and cancel callbacks
 * and resets the name step; it is called again when the name is missing, the icon step is
 * cancelled or registration fails. The trimmed name is held in _validatedName between the steps,
 * and untranslated localization keys fall back to Portuguese defaults.
 */
using System;
using Forge.Core.Localization;
using Forge.Core.Systems.MatchLobby;
using Forge.Core.Systems.Player;
using Forge.View.UI.Juice;
using Forge.View.UI.Menus;
using Forge.View.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Painel de identidade do jogador para o ranked (Step 1 + Step 2).
    /// Técnica UI Juice: integrado com UIJuicePanel e botões UIJuiceButton.
    /// Step 2 —  Seleção de Ícone de Perfil.
    /// </summary>
    [RequireComponent(typeof(UIJuicePanel))]
    public class RankedIdentityRegistrationPanel : MonoBehaviour
    {
        [Header("UI Juice Components")]
        [SerializeField] private TMP_InputField _inputFieldName;
        [SerializeField] private UIJuiceButton _btnConfirm;
        [SerializeField] private TextMeshProUGUI _txtConfirmBtn;

        [Header("Text & Feedback")]
        [SerializeField] private TextMeshProUGUI _txtTitle;
        [SerializeField] private TextMeshProUGUI _txtDescription;
        [SerializeField] private TextMeshProUGUI _txtError;

        [Header("Debug")]
        [Tooltip("Quando ativo, sempre exibe o painel de registro ao entrar na aba Ranked.")]
        [SerializeField] private bool _forceShowForTesting = false;

        [Header("Step 2: Icon Selector")]
        [SerializeField] private Forge.View.UI.Menus.ProfileIconSelectionPanel _iconSelectionPanel;

        /// <summary>
        /// Captured in Awake from the description text, so ClearError can restore it after
        /// ShowError turns the text red.
        /// </summary>
        private Color _originalDescColor = Color.white;

        private UIJuicePanel _juicePanel;
        private Action _onRegistrationComplete;
        private Action _onCancel;
        private string _validatedName;
        private Button _confirmButtonComp;

        public bool ForceShowForTesting => _forceShowForTesting;

        /// <summary>
        /// True only when the object is active, the juice panel was found and it reports itself
        /// open.
        /// </summary>
        public bool IsOpen => gameObject.activeSelf && _juicePanel != null && _juicePanel.IsOpen;

        private void Awake()
        {
            _juicePanel = GetComponent<UIJuicePanel>();
            _juicePanel.SetExternalControl(true);

            // Configurar botão de confirmar
            if (_btnConfirm != null)
            {
                _confirmButtonComp = _btnConfirm.GetComponent<Button>();
                if (_confirmButtonComp != null)
                    _confirmButtonComp.onClick.AddListener(OnConfirmNameClicked);
            }

            // Capturar cor original da descrição
            if (_txtDescription != null) _originalDescColor = _txtDescription.color;

            // Configurar input de texto
            if (_inputFieldName != null)
            {
                // Submitting from the input field goes through the same full check as the confirm
                // button.
                _inputFieldName.onSubmit.AddListener(_ => OnConfirmNameClicked());
                _inputFieldName.onValueChanged.AddListener(OnInputChanged);
            }

            // Assinar notificação de troca de idioma
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged += UpdateLocalizations;
        }

        /// <summary>
        /// The language subscription lasts from Awake to OnDestroy, so labels keep updating while
        /// the panel is inactive.
        /// </summary>
        private void OnDestroy()
        {
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged -= UpdateLocalizations;
        }

        // ======================================================================
        // PUBLIC API (CHAMADA PELO ONLINE TAB MANAGER)
        // ======================================================================

        /// <summary>
        /// Exibe o painel de registro de identidade.
        /// onRegistrationComplete: chamado quando o jogador confirma nome + ícone com sucesso.
        /// </summary>
        public void Show(Action onRegistrationComplete, Action onCancel = null)
        {
            gameObject.SetActive(true);
            _onRegistrationComplete = onRegistrationComplete;
            _onCancel = onCancel;
            // Clearing the stored name means a name from an earlier attempt cannot reach
            // registration after the panel is reopened.
            _validatedName = null;

            // Reset campos de texto
            if (_inputFieldName != null) _inputFieldName.text = string.Empty;
            // ClearError makes the confirm button interactable, so the button is disabled after
            // it; reversing these steps would let an empty field be confirmed.
            ClearError();
            UpdateLocalizations();

            // Desabilitar botão até nome válido
            if (_confirmButtonComp != null) _confirmButtonComp.interactable = false;

            // Abrir painel com animação e focar no input field
            _juicePanel.Open(() =>
            {
                // The input field is focused only after the open animation finishes.
                if (_inputFieldName != null) _inputFieldName.ActivateInputField();
            });
        }

        public void Hide(Action onClosed = null)
        {
            // Deactivation and onClosed happen only after the close animation completes, so
            // anything in onClosed runs with the panel already inactive.
            _juicePanel.Close(() =>
            {
                gameObject.SetActive(false);
                onClosed?.Invoke();
            });
        }

        // ======================================================================
        // VALIDAÇÃO EM TEMPO REAL (Step 1)
        // ======================================================================

        private void OnInputChanged(string newValue)
        {
            // Empty or whitespace input hides any error but still disables confirm, undoing the
            // enable done by ClearError.
            if (string.IsNullOrWhiteSpace(newValue))
            {
                ClearError();
                if (_confirmButtonComp != null) _confirmButtonComp.interactable = false;
                return;
            }

            // For an invalid name, the filter's message key is shown and confirm is disabled; a
            // valid name clears the error and enables confirm.
            if (!LocalProfanityFilter.IsValidName(newValue, out string errorMsgKey))
            {
                ShowError(errorMsgKey);
            }
            else
            {
                ClearError();
            }
        }

        private void ClearError()
        {
            if (_txtDescription != null)
            {
                _txtDescription.color = _originalDescColor;
                string desc = "ui_ranked_register_desc".Loc();
                // A Loc result equal to the key itself, or the key in brackets, counts as
                // untranslated, and the Portuguese text is used instead; UpdateLocalizations
                // applies the same check.
                _txtDescription.text = (desc == "ui_ranked_register_desc" || desc == "[ui_ranked_register_desc]")
                    ? "Escolha o seu nome para disputar o ranking global. Uma tag única será gerada para você."
                    : desc;
            }
            if (_txtError != null)
            {
                _txtError.text = string.Empty;
                _txtError.gameObject.SetActive(false);
            }
            // Re-enables confirm unconditionally; callers that need it disabled must set that
            // afterwards.
            if (_confirmButtonComp != null) _confirmButtonComp.interactable = true;
        }

        private void ShowError(string errorMessageKey)
        {
            if (_txtDescription != null)
            {
                // Errors appear in the description line in red; the separate error label is hidden
                // in both ClearError and ShowError.
                _txtDescription.color = Color.red;
                _txtDescription.text = errorMessageKey.Loc();
            }
            if (_txtError != null)
            {
                _txtError.text = string.Empty;
                _txtError.gameObject.SetActive(false);
            }
            if (_confirmButtonComp != null) _confirmButtonComp.interactable = false;
        }

        private void OnConfirmNameClicked()
        {
            // The text is trimmed before checking, so "  Abc  " is validated and stored as "Abc".
            string name = _inputFieldName != null ? _inputFieldName.text.Trim() : string.Empty;

            // Live validation saw the untrimmed text; this check on the trimmed name decides what
            // gets stored.
            if (!LocalProfanityFilter.IsValidName(name, out string errorMsgKey))
            {
                ShowError(errorMsgKey);
                return;
            }

            // The name is stored before Hide because the icon step starts from the close callback,
            // after this method has returned.
            _validatedName = name;
            ClearError();

            // Avançar para Step 2: Seleção de Ícone de Perfil
            Hide(() =>
            {
                // Without an icon panel the player skips step 2 and is registered with
                // "icon_default".
                if (_iconSelectionPanel != null)
                {
                    _iconSelectionPanel.Show(
                        onConfirmCallback: OnIconSelected,
                        onCancelCallback: OnIconSelectionCancelled,
                        preselectedIconId: null,
                        customTitleLocKey: "ui_ranked_icon_title"
                    );
                }
                else
                {
                    // Se icon selection panel não está disponível: registra com o ícone padrão
                    OnIconSelected("icon_default");
                }
            });
        }

        // ======================================================================
        // ICON SELECTION CALLBACK (Step 2)
        // ======================================================================

        private void OnIconSelected(string iconId)
        {
            // Reaching step 2 without a validated name sends the player back to the name step
            // instead of registering.
            if (string.IsNullOrEmpty(_validatedName))
            {
                Show(_onRegistrationComplete, _onCancel);
                return;
            }

            // With no controller the error is only logged; the panel is already hidden and nothing
            // reopens it.
            if (RankedIdentityController.Instance == null)
            {
                Debug.LogError("<color=red>[RankedIdentityRegistrationPanel]</color> RankedIdentityController não encontrado!");
                return;
            }

            // On success only the completion callback runs, and the panel stays hidden.
            if (RankedIdentityController.Instance.TryRegisterIdentity(
                _validatedName, iconId, out string errorMsgKey))
            {
                _onRegistrationComplete?.Invoke();
            }
            else
            {
                // Registro falhou (nome duplicado, erro de rede, etc.) — exibe erro e mantém painel aberto
                Show(_onRegistrationComplete, _onCancel);
                // Show clears both the error and the typed name, so ShowError must run after it
                // for the failure message to stay visible; the player then types the name again.
                ShowError(errorMsgKey);
            }
        }

        /// <summary>
        /// Cancelling the icon step restarts the name step with an empty field and the same
        /// callbacks.
        /// </summary>
        private void OnIconSelectionCancelled()
        {
            // Cancelar seleção de ícone — volta à etapa de nome para o jogador digitar de novo
            Show(_onRegistrationComplete, _onCancel);
        }

        /// <summary>
        /// Called from Show and on every language change; each label falls back to its Portuguese
        /// default when its key is untranslated. The description text replaces any error message,
        /// but not its colour.
        /// </summary>
        private void UpdateLocalizations()
        {
            if (_txtTitle != null)
            {
                string title = "ui_ranked_register_title".Loc();
                _txtTitle.text = (title == "ui_ranked_register_title" || title == "[ui_ranked_register_title]") ? "Identidade Ranqueada" : title;
            }
            if (_txtDescription != null)
            {
                string desc = "ui_ranked_register_desc".Loc();
                _txtDescription.text = (desc == "ui_ranked_register_desc" || desc == "[ui_ranked_register_desc]")
                    ? "Escolha o seu nome para disputar o ranking global. Uma tag única será gerada para você."
                    : desc;
            }
            if (_txtConfirmBtn != null)
            {
                string btn = "ui_confirm".Loc();
                _txtConfirmBtn.text = (btn == "ui_confirm" || btn == "[ui_confirm]") ? "Continuar" : btn;
            }
        }
    }
}
