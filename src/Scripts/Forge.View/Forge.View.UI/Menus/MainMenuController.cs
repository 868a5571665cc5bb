/*
 * Switches the menu scene between the title, profile and lobby panels, and is reached by those
 * panels through the static Instance. Start hides the profile and lobby panels first. It then
 * opens the lobby when SaveManager already holds a profile and a lobby panel is set; otherwise it
 * opens the title. Each navigation method hides its source panel and shows its target, so the
 * one-open-panel rule depends on each method being called from the screen it leaves.
 */
using Forge.Core.Systems;
using UnityEngine;

namespace Forge.View.UI.Menus
{
    /// <summary>
    /// Orquestra as telas da cena do menu: MainPanel (título) → ProfilePanel (slots) → LobbyPanelUI (hub).
    /// Cada painel chama de volta pelo Instance; só um fica aberto por vez.
    /// Voltando de uma partida com perfil já carregado, o menu abre direto na Lobby.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; later duplicates destroy their GameObject, and
        /// OnDestroy clears it only for the owner.
        /// </summary>
        public static MainMenuController Instance { get; private set; }

        [Header("═══ PAINÉIS ═══")]
        [SerializeField] private MainPanel _mainPanel;
        [SerializeField] private ProfilePanel _profilePanel;
        [SerializeField] private LobbyPanelUI _lobbyPanel;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Both are hidden before either branch runs, so only the panel chosen below ends up
            // open.
            if (_profilePanel != null) _profilePanel.ForceHide();
            if (_lobbyPanel != null) _lobbyPanel.ForceHide();

            // Perfil ativo (voltando do Gameplay): reabre a Lobby, senão a tela de título
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null && _lobbyPanel != null)
            {
                // The title is hidden only on this branch. The else branch just shows it.
                if (_mainPanel != null) _mainPanel.ForceHide();
                _lobbyPanel.ShowPanel();
            }
            else if (_mainPanel != null)
            {
                _mainPanel.ShowPanel();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ═══════════════════════════════════════════════════════════
        // NAVEGAÇÃO
        // ═══════════════════════════════════════════════════════════

        public void GoToProfileScreen()
        {
            Debug.Log("<color=cyan>[MainMenu]</color> Título → Perfis");
            // Hides only the title. The profile and lobby panels are assumed closed already, which
            // holds when the player arrives from the title.
            if (_mainPanel != null) _mainPanel.ForceHide();
            if (_profilePanel != null) _profilePanel.ShowPanel();
        }

        public void BackToMainMenuFromProfiles()
        {
            Debug.Log("<color=cyan>[MainMenu]</color> Perfis → Título");
            if (_profilePanel != null) _profilePanel.ForceHide();
            if (_mainPanel != null) _mainPanel.ShowPanel();
        }

        public void GoToLobby()
        {
            Debug.Log("<color=cyan>[MainMenu]</color> Perfis → Lobby");
            // Does not touch the title panel, so it expects to be called from the profile screen.
            if (_profilePanel != null) _profilePanel.ForceHide();
            if (_lobbyPanel != null) _lobbyPanel.ShowPanel();
        }

        public void BackToMainMenuFromLobby()
        {
            Debug.Log("<color=cyan>[MainMenu]</color> Lobby → Título");
            if (_lobbyPanel != null) _lobbyPanel.ForceHide();
            if (_mainPanel != null) _mainPanel.ShowPanel();
        }

        public void BackToProfileScreen()
        {
            Debug.Log("<color=cyan>[MainMenu]</color> Lobby → Perfis");
            if (_lobbyPanel != null) _lobbyPanel.ForceHide();
            if (_profilePanel != null) _profilePanel.ShowPanel();
        }
    }
}
