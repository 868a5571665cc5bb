/*
 * A confirmation panel that hands its open and close animation to the required UIJuicePanel. Show
 * stores the callbacks, refreshes the texts and opens the panel. The confirm button closes it with
 * animation, deactivates it and only then runs the stored confirm callback. Texts are refreshed on
 * each Show and again whenever the localization manager raises a language change.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using Forge.View.UI.Juice;
using Forge.Core.Localization;

namespace Forge.View.UI.Online
{
    [RequireComponent(typeof(UIJuicePanel))]
    public class RankedDisclaimerPanel : MonoBehaviour
    {
        [Header("UI Components")]
        [SerializeField] private UIJuiceButton _btnConfirm;
        [SerializeField] private TextMeshProUGUI _txtTitle;
        [SerializeField] private TextMeshProUGUI _txtDescription;
        [SerializeField] private TextMeshProUGUI _txtConfirmBtn;

        [Header("Debug")]
        [Tooltip("Quando ativo, sempre exibe o painel de aviso ao entrar na aba Ranked.")]
        [SerializeField] private bool _forceShowForTesting = false;
        
        /// <summary>
        /// Read-only view of the inspector flag. Nothing in this class branches on it.
        /// </summary>
        public bool ForceShowForTesting => _forceShowForTesting;

        private UIJuicePanel _juicePanel;
        private Action _onConfirm;
        private Action _onCancel;

        private void Awake()
        {
            _juicePanel = GetComponent<UIJuicePanel>();
            // This is set once in Awake, so it is in place before any Show can call Open.
            _juicePanel.SetExternalControl(true); 

            if (_btnConfirm != null)
            {
                // The listener goes on the Button attached to the same object as the juice button.
                // If there is no such Button, confirm has no listener at all.
                Button btn = _btnConfirm.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.AddListener(OnConfirmClicked);
                }
            }
            
            if (LocalizationManager.Instance != null)
            {
                // If no manager exists at Awake, the texts are refreshed only by Show.
                LocalizationManager.Instance.OnLanguageChanged += UpdateLocalizations;
            }
        }

        private void OnDestroy()
        {
             // This mirrors the Awake subscription so the manager stops calling into a destroyed
             // panel.
             if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged -= UpdateLocalizations;
            }
        }

        public void Show(Action onConfirm, Action onCancel = null)
        {
            // Activating first makes Awake run if it never has, so _juicePanel is assigned before
            // Open is called.
            gameObject.SetActive(true);
            // Each Show replaces the callbacks of the previous one.
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            
            UpdateLocalizations();
            _juicePanel.Open();
        }

        public void Hide(Action onClosed = null)
        {
            // Deactivation waits for Close's completion callback so the closing animation can
            // play, and onClosed runs after that.
            _juicePanel.Close(() =>
            {
                gameObject.SetActive(false);
                onClosed?.Invoke();
            });
        }

        public void ForceHide()
        {
            // The null check covers a panel that was never activated, whose Awake has not assigned
            // _juicePanel.
            if (_juicePanel != null)
            {
                _juicePanel.CloseImmediate();
            }
            gameObject.SetActive(false);
        }

        private void OnConfirmClicked()
        {
            // The confirm callback is deferred until the panel has fully closed and been
            // deactivated.
            Hide(() => 
            {
                _onConfirm?.Invoke();
            });
        }

        private void UpdateLocalizations()
        {
            if (_txtTitle != null)
            {
                // Each text falls back to a built-in string when Loc returns the bare key or the
                // key in brackets, which is treated as a missing translation.
                string title = "ui_ranked_disclaimer_title".Loc();
                _txtTitle.text = title == "ui_ranked_disclaimer_title" || title == "[ui_ranked_disclaimer_title]" 
                    ? "Aviso: Modo de Testes" : title;
            }
            if (_txtDescription != null)
            {
                string desc = "ui_ranked_disclaimer_desc".Loc();
                _txtDescription.text = desc == "ui_ranked_disclaimer_desc" || desc == "[ui_ranked_disclaimer_desc]"
                    ? "Neste modo, você enfrenta os exércitos de outros jogadores em partidas Assíncronas.\n\nAtenção: Como nosso servidor está em fase de testes, ele possui um limite diário de uso. Caso o limite seja atingido, você ainda poderá jogar e subir de rank, mas enfrentará exércitos gerados pela IA localmente para manter a estabilidade do jogo." 
                    : desc;
            }
            if (_txtConfirmBtn != null)
            {
                string btn = "ui_understood".Loc();
                _txtConfirmBtn.text = btn == "ui_understood" || btn == "[ui_understood]" ? "Entendido" : btn;
            }
        }
    }
}
