/*
 * Shows a one-time end-of-demo thank-you panel and reports back when the player dismisses it. The
 * static ShowIfNeeded checks the demo config loaded from Resources and the current save profile,
 * marks the ending as seen and saves, then instantiates the panel prefab above the match-end UI
 * and hands it a close callback. The new component's Awake wires both buttons and fills the texts.
 * Continue runs the callback and destroys the panel, while Wishlist only opens the store page and
 * leaves the panel open.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Forge.Core.Localization;
using Forge.Core.Data;
using Forge.Core.Systems;
using Forge.Core.Data.Demo;
using Forge.View.UI.GameState;

namespace Forge.View.UI.Demo
{
    public class DemoThanksPanelUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _messageText;
        
        [Space, SerializeField] private Button _wishlistButton;
        [SerializeField] private Button _continueButton;

        /// <summary>
        /// The wishlist button opens this unchanged, and a value set on the prefab in the Inspector
        /// replaces this default.
        /// </summary>
        [SerializeField] private string _steamStoreUrl = "https://store.steampowered.com/app/YOUR_APP_ID/Forge_Battle/"; // Configure via Inspector

        [SerializeField] private TextMeshProUGUI _wishlistBtnText;
        [SerializeField] private TextMeshProUGUI _continueBtnText;
        /// <summary>
        /// Only ShowIfNeeded sets this, after instantiation, and it is read only when Continue is
        /// clicked, so it stays null on a panel placed by other means.
        /// </summary>
        private Action _onClosedCallback;

        /// <summary>
        /// Runs during Instantiate inside ShowIfNeeded, before the close callback is assigned,
        /// which is fine because the callback is read only on click. Missing button references are
        /// skipped so the panel still displays.
        /// </summary>
        private void Awake()
        {
            if (_wishlistButton != null) _wishlistButton.onClick.AddListener(OnWishlistClicked);
            if (_continueButton != null) _continueButton.onClick.AddListener(OnContinueClicked);

            ApplyLocalization();
        }

        /// <summary>
        /// Each text is looked up by key with an English fallback passed to Get. If no
        /// LocalizationManager exists, all four texts keep whatever the prefab holds.
        /// </summary>
        private void ApplyLocalization()
        {
            var locManager = LocalizationManager.Instance;
            if (locManager == null) return;

            if (_titleText != null) _titleText.text = locManager.Get("demo_thanks_title", "THANK YOU SO MUCH FOR PLAYING!");
            if (_messageText != null) _messageText.text = locManager.Get("demo_thanks_message", "Wow, you beat the demo! Thank you from the bottom of my heart for giving Mokomon a try.\n\nI'm a solo developer pouring my soul into this project, and seeing players enjoy it means the world to me. This demo is just a tiny taste of what's to come—the full game will have tons of new creatures, crazy synergies, and epic bosses.\n\nFor now, you can keep playing Ranked Matches online, or challenge yourself to beat this map on harder difficulties!\n\nIf you had fun, adding Mokomon to your Steam Wishlist is the absolute best way to support me. It helps more than you know!");
            if (_wishlistBtnText != null) _wishlistBtnText.text = locManager.Get("demo_btn_wishlist", "WISHLIST MOKOMON");
            if (_continueBtnText != null) _continueBtnText.text = locManager.Get("demo_btn_continue", "KEEP PLAYING");
        }

        private void OnWishlistClicked()
        {
            Application.OpenURL(_steamStoreUrl);
        }

        /// <summary>
        /// The callback runs before Destroy, so the caller resumes its flow while the panel object
        /// still exists until the end of the frame.
        /// </summary>
        private void OnContinueClicked()
        {
            _onClosedCallback?.Invoke();
            Destroy(gameObject);
        }

        /// <summary>
        /// Returns true only when a panel was created. Every false return happens before the save
        /// is touched and without calling onClosed, so the caller must continue on its own. After a
        /// true return, onClosed runs later, only when Continue is clicked.
        /// </summary>
        public static bool ShowIfNeeded(Action onClosed)
        {
            Debug.Log("[DemoThanksPanelUI] Tentando exibir a tela de agradecimento da Demo...");

            // 1. Verifica se está rodando no modo Demo
            DemoConfigSO demoConfig = Resources.Load<DemoConfigSO>("Demo/DemoConfig");
            if (demoConfig == null)
            {
                Debug.LogWarning("[DemoThanksPanelUI] DemoConfig não encontrado em Resources/Demo/DemoConfig.");
                return false;
            }

            if (!demoConfig.IsActive)
            {
                Debug.Log("[DemoThanksPanelUI] DemoConfig está no modo Normal. Ignorando tela de Demo.");
                return false;
            }

            // 2. Verifica se já foi vista
            var profile = SaveManager.Instance?.CurrentProfile;
            if (profile == null)
            {
                Debug.LogWarning("[DemoThanksPanelUI] Perfil não encontrado no SaveManager.");
                return false;
            }

            // With the testing flag on, the seen flag is ignored and the panel shows on every
            // call.
            if (profile.HasSeenDemoEnding && !demoConfig.AlwaysShowThanksPanelForTesting)
            {
                Debug.Log("[DemoThanksPanelUI] O jogador já viu a tela de encerramento da Demo anteriormente (HasSeenDemoEnding = true). Ignorando.");
                return false;
            }

            if (demoConfig.AlwaysShowThanksPanelForTesting)
            {
                Debug.Log("[DemoThanksPanelUI] Ignorando flag de save devido a 'AlwaysShowThanksPanelForTesting' estar habilitado.");
            }

            // 3. Carrega o Prefab da tela de agradecimento
            GameObject prefab = Resources.Load<GameObject>("Demo/DemoThanksPanel");
            if (prefab == null)
            {
                Debug.LogWarning("[DemoThanksPanelUI] Prefab 'Resources/Demo/DemoThanksPanel' não encontrado. Você criou o prefab com esse nome exato?");
                return false;
            }

            // 4. Atualiza o save e instancia a UI
            profile.HasSeenDemoEnding = true;
            SaveManager.Instance.SaveProfile(false);

            // Using the match-end UI's parent puts the panel in the same hierarchy. Without that
            // UI, the panel is created at scene root and relies on its own Canvas.
            Transform parentTransform = null;
            if (HonorMatchEndUI.Instance != null)
            {
                parentTransform = HonorMatchEndUI.Instance.transform.parent;
            }

            GameObject uiObj = (parentTransform != null)
                ? UnityEngine.Object.Instantiate(prefab, parentTransform)
                : UnityEngine.Object.Instantiate(prefab);

            if (parentTransform != null)
            {
                // As the last sibling, the panel draws after the other children under the same
                // parent.
                uiObj.transform.SetAsLastSibling();
            }

            // Garante renderização por cima dos outros popups
            Canvas panelCanvas = uiObj.GetComponent<Canvas>();
            if (panelCanvas == null) panelCanvas = uiObj.GetComponentInChildren<Canvas>();
            // Override sorting with order 999 lifts this canvas above canvases with lower sorting
            // orders, wherever it sits in the hierarchy.
            if (panelCanvas != null)
            {
                panelCanvas.overrideSorting = true;
                panelCanvas.sortingOrder = 999;
            }

            // Se o script não estiver anexado na raiz, adiciona
            DemoThanksPanelUI panel = uiObj.GetComponent<DemoThanksPanelUI>();
            if (panel == null)
            {
                panel = uiObj.AddComponent<DemoThanksPanelUI>(); // Porém, a UI não estará linkada no Inspector!
                Debug.LogWarning("[DemoThanksPanelUI] O script não estava anexado à raiz do Prefab. Ele foi adicionado, mas os botões não estão linkados.");
            }

            panel._onClosedCallback = onClosed;
            return true;
        }
    }
}
