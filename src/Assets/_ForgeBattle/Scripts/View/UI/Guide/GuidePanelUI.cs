/*
 * Shows and hides the help guide by driving a CanvasGroup's alpha, interactivity and raycasts
 * rather than deactivating the object, so Update keeps running and can listen for close input.
 * Each show rebuilds the tab bar from the database and renders the first sorted entry, or a
 * requested entry when opened by id. Tab clicks reach HandleTabSelected through the tab bar's
 * event, which highlights the tab and renders its sections. Closing goes through the juice panel's
 * animation when one is assigned, then hides the panel, clears content and tabs, and fires a
 * one-shot close callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Forge.View.UI.Juice;
using ForgeBattle.Core.Domains.Guide.Data;

// Input System

namespace ForgeBattle.View.UI.Guide
{
    /// <summary>
    /// Controlador principal do Guia de Ajuda. Usa o UIJuicePanel de Forge.View.UI.Juice.
    /// Fecha via UI, tecla ESC ou Botão East do Gamepad.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class GuidePanelUI : MonoBehaviour
    {
        /// <summary>
        /// The first instance to run Awake claims this. Later instances leave it unchanged, and
        /// OnDestroy does not reset it.
        /// </summary>
        public static GuidePanelUI Instance { get; private set; }
        [Header("Juice Core")]
        [SerializeField] private UIJuicePanel _juicePanel;

        [Header("Data")]
        [SerializeField] private GuideDatabaseSO _guideDatabase;

        [Header("UI References")]
        [SerializeField] private GuideTabBarController _tabBarController;
        [SerializeField] private GuideContentRenderer _contentRenderer;
        [SerializeField] private Button _btnBack;

        private CanvasGroup _rootCanvasGroup;
        private Action _onCloseCallback;

        /// <summary>
        /// Visibility is defined by alpha alone, so the panel counts as closed while its GameObject
        /// is still active. With a juice panel, it stays open until the close animation's callback
        /// hides it.
        /// </summary>
        public bool IsOpen => _rootCanvasGroup != null && _rootCanvasGroup.alpha > 0f;

        private void Awake()
        {
            if (Instance == null) Instance = this;

            _rootCanvasGroup = GetComponent<CanvasGroup>();
            // A fallback for when no CanvasGroup is found, since RequireComponent normally adds
            // one.
            if (_rootCanvasGroup == null)
                _rootCanvasGroup = gameObject.AddComponent<CanvasGroup>();

            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
            
            // The panel gets its own sorting so it draws over canvases with a lower order,
            // regardless of hierarchy position.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 150; // Above most panels

            if (GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();

            // The back button goes through CloseMenu, so it closes the same way as Esc or the
            // gamepad.
            if (_btnBack != null)
                _btnBack.onClick.AddListener(() => CloseMenu());

            // Subscribed once here and removed in OnDestroy, so tab clicks keep working across
            // repeated show and close cycles.
            if (_tabBarController != null)
                _tabBarController.OnTabSelected += HandleTabSelected;

            // The panel starts invisible but active, so Show and the input checks in Update work
            // without reactivation.
            ForceHideImmediate();
        }

        private void OnDestroy()
        {
            if (_tabBarController != null)
                _tabBarController.OnTabSelected -= HandleTabSelected;
        }

        private void Update()
        {
            if (!IsOpen) return;

            // Input handling via new Input System
            bool escPressed = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            // wasPressedThisFrame is true only on the press frame, so holding the key triggers one
            // close, not one per frame.
            bool gamepadBPressed = Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame;

            if (escPressed || gamepadBPressed)
            {
                CloseMenu();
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

        public void Show(Action onCloseCallback = null)
        {
            // This replaces any callback still pending from an earlier Show that was never closed.
            _onCloseCallback = onCloseCallback;
            gameObject.SetActive(true);
            
            if (_contentRenderer != null)
                _contentRenderer.gameObject.SetActive(true);

            if (_guideDatabase != null)
            {
                var entries = _guideDatabase.GetSortedEntries();
                if (entries.Count > 0)
                {
                    _tabBarController.BuildTabs(entries);
                    // BuildTabs has already destroyed the previous tabs, so the first sorted entry
                    // becomes the highlighted and rendered default. An empty list skips both
                    // steps.
                    HandleTabSelected(entries[0]);
                }
            }
            else
            {
                Debug.LogWarning("[GuidePanelUI] GuideDatabaseSO is missing!");
            }

            if (_rootCanvasGroup != null)
            {
                _rootCanvasGroup.alpha = 1f;
                _rootCanvasGroup.interactable = true;
                _rootCanvasGroup.blocksRaycasts = true;
            }

            // Content and CanvasGroup state are set before the open animation starts, so the
            // animation plays over filled content.
            if (_juicePanel != null)
                _juicePanel.Open();
        }

        // ---- COMPATIBILIDADE COM OS BOTÕES ANTIGOS E LISTENERS ----

        public void Open(Action onCloseCallback = null)
        {
            Show(onCloseCallback);
        }

        public void Close()
        {
            CloseMenu();
        }

        public void OpenAt(string tabId, Action onCloseCallback = null)
        {
            ShowAt(tabId, onCloseCallback);
        }

        public void ShowAt(string tabId, Action onCloseCallback = null)
        {
            // Show first renders the default entry. A found id then re-renders, and Render's Clear
            // stops the first cascade. An unknown id leaves the default entry displayed.
            Show(onCloseCallback); // Chama a lógica já existente de abrir
            
            // Procura o manual específico no database pelo ID solicitado
            if (_guideDatabase != null)
            {
                var entry = _guideDatabase.GetEntryById(tabId);
                if (entry != null)
                {
                    HandleTabSelected(entry); // Renderiza direto o manual encontrado
                }
            }
        }

        public void CloseMenu()
        {
            if (_juicePanel != null)
            {
                // Hiding and clearing wait until the close animation finishes. The callback is
                // cleared after it runs so a later close without a new Show does not repeat it.
                _juicePanel.Close(() => {
                    ForceHideImmediate();
                    _contentRenderer.Clear();
                    _tabBarController.ClearTabs();
                    _onCloseCallback?.Invoke();
                    _onCloseCallback = null;
                });
            }
            else
            {
                ForceHideImmediate();
                _contentRenderer.Clear();
                _tabBarController.ClearTabs();
                _onCloseCallback?.Invoke();
                _onCloseCallback = null;
            }
        }

        /// <summary>
        /// Shared by user tab clicks and programmatic selection from Show and ShowAt, so
        /// highlighting and content always change together.
        /// </summary>
        private void HandleTabSelected(GuideEntrySO entry)
        {
            if (_tabBarController != null)
                _tabBarController.SetActiveTab(entry);

            if (_contentRenderer != null)
                _contentRenderer.Render(entry);
        }
    }
}
