/*
 * Runs an options panel with audio, graphics and gameplay tabs that edit one settings object and
 * then either save it or drop it. Show loads the current settings (or defaults) into the working
 * data, fills each tab and reveals the panel. Apply has every tab write its values back into that
 * data before saving. Back, Escape and the gamepad east button all cancel instead. Both paths
 * close through the juice panel's animation, and the caller's close callback runs only after that
 * finishes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;
using Forge.Core.Settings;
using Forge.Core.Localization;
using Forge.View.UI.Juice;

namespace Forge.View.UI.Menus
{
    [RequireComponent(typeof(CanvasGroup))]
    public class OptionsMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Only the first instance to wake up is stored, and nothing here clears it.
        /// </summary>
        public static OptionsMenuUI Instance { get; private set; }

        [Header("Juice Core")]
        [SerializeField] private UIJuicePanel _juicePanel;

        [Header("Tabs System")]
        [SerializeField] private Button _btnAudio;
        [SerializeField] private Button _btnGraphics;
        [SerializeField] private Button _btnGameplay;
        [SerializeField] private GameObject[] _tabContents;

        [Header("Tab Controllers")]
        [SerializeField] private AudioOptionsTab _audioTab;
        [SerializeField] private GraphicsOptionsTab _graphicsTab;
        [SerializeField] private GameplayOptionsTab _gameplayTab;

        [Header("Footer")]
        [SerializeField] private Button _btnApply;
        [SerializeField] private Button _btnBack;
        [SerializeField] private TextMeshProUGUI _titleText;

        private GameSettingsData _workingData;
        private CanvasGroup _rootCanvasGroup;
        private Action _onCloseCallback;

        /// <summary>
        /// Visibility is read from the canvas group alpha, so Update only listens for cancel keys
        /// while the panel is shown.
        /// </summary>
        public bool IsOpen => _rootCanvasGroup != null && _rootCanvasGroup.alpha > 0f;

        private void Awake()
        {
            if (Instance == null) Instance = this;

            _rootCanvasGroup = GetComponent<CanvasGroup>();
            if (_rootCanvasGroup == null) _rootCanvasGroup = gameObject.AddComponent<CanvasGroup>();

            // A separate sorting order of 150 draws this panel above other canvases with lower
            // orders. The raycaster is added so its buttons can still receive clicks.
            Canvas root = GetComponent<Canvas>();
            if (root == null) root = gameObject.AddComponent<Canvas>();
            root.overrideSorting = true;
            root.sortingOrder = 150; // Sempre na frente do jogo e do próprio MenuUI normal

            if (GetComponent<GraphicRaycaster>() == null) gameObject.AddComponent<GraphicRaycaster>();

            // The tab indices 0, 1 and 2 must match the order of the _tabContents entries.
            _btnAudio.onClick.AddListener(() => OpenTab(0));
            _btnGraphics.onClick.AddListener(() => OpenTab(1));
            _btnGameplay.onClick.AddListener(() => OpenTab(2));

            _btnApply.onClick.AddListener(ApplyChanges);
            _btnBack.onClick.AddListener(CancelChanges);

            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged += UpdateTexts;

            // Starts hidden, so IsOpen is false until Show is called.
            ForceHideImmediate();
        }

        private void OnDestroy()
        {
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged -= UpdateTexts;
        }

        private void Update()
        {
            if (!IsOpen) return;

            if ((Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) || 
                (Gamepad.current?.buttonEast.wasPressedThisFrame ?? false))
            {
                CancelChanges();
            }
        }

        public void ForceHideImmediate()
        {
            if (_rootCanvasGroup != null)
            {
                _rootCanvasGroup.alpha = 0f;
                _rootCanvasGroup.interactable = false;
                _rootCanvasGroup.blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Chamado pela MenuUI principal para exibir o painel
        /// </summary>
        public void Show(Action onCloseCallback = null)
        {
            // A later Show replaces any callback that has not fired yet.
            _onCloseCallback = onCloseCallback;

            // Cria cópia de trabalho temporária para edição
            _workingData = GameSettings.Instance != null ? GameSettings.Instance.Current : GameSettingsData.CreateDefaults();

            // Popula as 3 abas
            _audioTab.Setup(_workingData);
            _graphicsTab.Setup(_workingData);
            _gameplayTab.Setup(_workingData);

            UpdateTexts();
            // Every tab is reset to audio on each open, and the texts are refreshed first so the
            // stagger animation plays on localized labels.
            OpenTab(0); // Padrão: Áudio

            if (_rootCanvasGroup != null)
            {
                _rootCanvasGroup.alpha = 1f;
                _rootCanvasGroup.interactable = true;
                _rootCanvasGroup.blocksRaycasts = true;
            }

            _juicePanel.Open();
        }

        private void OpenTab(int index)
        {
            // Only the matching entry stays active. An index outside the array hides all tab
            // contents.
            for (int i = 0; i < _tabContents.Length; i++)
            {
                bool active = (i == index);
                _tabContents[i].SetActive(active);

                if (active)
                {
                    // Dispara a cascata de animação na aba selecionada!
                    UIJuiceStaggerGroup stagger = _tabContents[i].GetComponentInChildren<UIJuiceStaggerGroup>();
                    // The stagger only plays on the tab that was just activated.
                    if (stagger != null) stagger.PlayStaggerIn();
                }
            }
        }

        private void ApplyChanges()
        {
            // Each tab writes its controls into _workingData by reference before it is saved.
            _audioTab.Populate(ref _workingData);
            _graphicsTab.Populate(ref _workingData);
            _gameplayTab.Populate(ref _workingData);

            // Aplica no motor instantaneamente e salva no JSON
            GameSettings.Instance?.Save(_workingData);
            
            CloseMenu();
        }

        private void CancelChanges()
        {
            // Restaura as configurações originais salvas caso o jogador cancele
            GameSettings.Instance?.ApplyAll();
            CloseMenu();
        }

        private void CloseMenu()
        {
            // Hiding waits for the close animation to finish. The callback is cleared after it
            // runs, so it fires at most once per Show.
            _juicePanel.Close(() =>
            {
                ForceHideImmediate();
                _onCloseCallback?.Invoke();
                _onCloseCallback = null;
            });
        }

        private void UpdateTexts()
        {
            // Also runs whenever the language changes, even while the panel is hidden, because the
            // subscription lasts from Awake to OnDestroy.
            if (_titleText) _titleText.text = "ui_options_title".Loc();
            _audioTab.UpdateLoc();
            _graphicsTab.UpdateLoc();
            _gameplayTab.UpdateLoc();
        }
    }
}
