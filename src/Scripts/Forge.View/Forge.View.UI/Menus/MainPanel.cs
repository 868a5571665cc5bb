/*
 * Runs the main menu's top-level panel. It wires the play, settings and quit buttons, keeps their
 * labels in the current language, and opens or closes only through the required UIJuicePanel.
 * Awake caches that juice panel, so it must run before any Show or Hide call. Settings swaps this
 * panel for the options menu and passes ShowPanel along as the way back.
 */
using Forge.Core.Localization;
using Forge.View.UI.Juice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Ensures that Awake's GetComponent call finds a juice panel.
    /// </summary>
    [RequireComponent(typeof(UIJuicePanel))]
    public class MainPanel : MonoBehaviour
    {
        [Header("Buttons")]
        [SerializeField] private Button _btnPlay;
        [SerializeField] private Button _btnSettings;
        [SerializeField] private Button _btnQuit;

        [Header("Texts (For Localization)")]
        [SerializeField] private TextMeshProUGUI _txtPlay;
        [SerializeField] private TextMeshProUGUI _txtSettings;
        [SerializeField] private TextMeshProUGUI _txtQuit;

        private UIJuicePanel _juicePanel;

        private void Awake()
        {
            _juicePanel = GetComponent<UIJuicePanel>();
            _juicePanel.SetExternalControl(true);

            if (_btnPlay) _btnPlay.onClick.AddListener(OnPlayPressed);
            if (_btnSettings) _btnSettings.onClick.AddListener(OnSettingsPressed);
            if (_btnQuit) _btnQuit.onClick.AddListener(OnQuitPressed);

            // Subscribes only if the manager exists at Awake; ShowPanel relabels on every open
            // regardless.
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged += UpdateLocalizations;
        }

        private void OnDestroy()
        {
            // Stops the manager's event from calling into this destroyed panel.
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged -= UpdateLocalizations;
        }

        public void ShowPanel()
        {
            // Text is set before Open so the panel appears with current labels.
            UpdateLocalizations();
            RefreshMenuState();
            _juicePanel.Open();
        }

        public void HidePanel()
        {
            _juicePanel.Close();
        }

        public void ForceHide()
        {
            _juicePanel.CloseImmediate();
        }

        private void RefreshMenuState()
        {
        }

        private void UpdateLocalizations()
        {
            if (_txtPlay) _txtPlay.text = "ui_menu_play".Loc();
            if (_txtSettings) _txtSettings.text = "ui_menu_settings".Loc();
            if (_txtQuit) _txtQuit.text = "ui_menu_quit".Loc();
        }

        private void OnPlayPressed()
        {
            MainMenuController.Instance.GoToProfileScreen();
        }

        private void OnSettingsPressed()
        {
            // With no options menu the button does nothing.
            if (OptionsMenuUI.Instance != null)
            {
                HidePanel();
                OptionsMenuUI.Instance.Show(() => ShowPanel());
            }
        }

        private void OnQuitPressed()
        {
            // Ignored when running inside the Unity editor.
            Application.Quit();
        }
    }
}
