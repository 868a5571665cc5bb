using System;
using Forge.Core.Localization;
using Forge.Core.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Menu de pausa da partida: abre e fecha com o PauseManager (Esc / B do gamepad).
    /// Continuar retoma; Opções abre o OptionsMenuUI; Sair dispara OnQuitRequested, e o QuitConfirmUI
    /// pergunta se salva e sai ou abandona a run, voltando aqui por ExecuteQuitToMenu / ExecuteAbandonRun.
    /// </summary>
    public class PauseMenuUI : MonoBehaviour
    {
        public static PauseMenuUI Instance { get; private set; }

        [Header("═══ PAINEL ═══")]
        [SerializeField] private GameObject _panelRoot;
        [Tooltip("Título e botões principais (escondidos enquanto Opções ou a confirmação de saída estão abertas)")]
        [SerializeField] private GameObject _mainMenuContent;
        [SerializeField] private TextMeshProUGUI _titleText;

        [Header("═══ BOTÕES ═══")]
        [SerializeField] private Button _resumeButton;
        [SerializeField] private TextMeshProUGUI _resumeLabel;
        [SerializeField] private Button _optionsButton;
        [SerializeField] private TextMeshProUGUI _optionsLabel;
        [SerializeField] private Button _quitButton;
        [SerializeField] private TextMeshProUGUI _quitLabel;

        [Header("═══ SAIR ═══")]
        [SerializeField] private QuitConfirmUI _quitConfirmUI;
        [Tooltip("Nome exato da cena do Menu Principal no Build Settings")]
        [SerializeField] private string _mainMenuSceneName = "MainMenu";

        /// <summary>Jogador pediu para sair da partida (o QuitConfirmUI mostra as opções).</summary>
        public event Action OnQuitRequested;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (_panelRoot != null) _panelRoot.SetActive(false);
        }

        private void Start()
        {
            if (_titleText != null) _titleText.text = "ui_pause_title".Loc();
            if (_resumeLabel != null) _resumeLabel.text = "ui_pause_resume".Loc();
            if (_optionsLabel != null) _optionsLabel.text = "ui_pause_options".Loc();
            if (_quitLabel != null) _quitLabel.text = "ui_pause_quit".Loc();

            _resumeButton?.onClick.AddListener(OnResumeClicked);
            _optionsButton?.onClick.AddListener(OnOptionsClicked);
            _quitButton?.onClick.AddListener(OnQuitClicked);

            if (PauseManager.Instance != null)
                PauseManager.Instance.OnPauseStateChanged += HandlePauseStateChanged;
        }

        private void OnDestroy()
        {
            if (PauseManager.Instance != null)
                PauseManager.Instance.OnPauseStateChanged -= HandlePauseStateChanged;
            if (Instance == this) Instance = null;
        }

        private void HandlePauseStateChanged(bool paused)
        {
            if (!paused && _quitConfirmUI != null) _quitConfirmUI.HideAllImmediate();
            SetMainMenuContentActive(true);
            if (_panelRoot != null) _panelRoot.SetActive(paused);
        }

        /// <summary>Mostra/esconde título e botões principais (o painel de pausa continua aberto).</summary>
        public void SetMainMenuContentActive(bool active)
        {
            if (_mainMenuContent != null) _mainMenuContent.SetActive(active);
        }

        // ─── BOTÕES ───────────────────────────────────────────────
        private void OnResumeClicked()
        {
            PauseManager.Instance?.Resume();
        }

        private void OnOptionsClicked()
        {
            if (OptionsMenuUI.Instance == null) return;
            SetMainMenuContentActive(false);
            OptionsMenuUI.Instance.Show(() => SetMainMenuContentActive(true));
        }

        private void OnQuitClicked()
        {
            OnQuitRequested?.Invoke();
        }

        // ─── SAÍDA (chamadas pelo QuitConfirmUI) ──────────────────
        /// <summary>Volta ao menu principal (a run já foi salva por quem chamou).</summary>
        public void ExecuteQuitToMenu()
        {
            PauseManager.Instance?.ForceResume();
            Time.timeScale = 1f;

            if (LoadingManager.Instance != null)
                LoadingManager.Instance.LoadScene(_mainMenuSceneName);
            else
                SceneManager.LoadScene(_mainMenuSceneName);
        }

        /// <summary>Abandona a run (apaga o save) e volta ao menu principal.</summary>
        public void ExecuteAbandonRun()
        {
            SaveManager.Instance?.DeleteCurrentRun();
            ExecuteQuitToMenu();
        }
    }
}
