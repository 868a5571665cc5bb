using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.View.UI.Online;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// HUD da run de Honra/Ranqueada. Na ranqueada Duo mostra o que é do parceiro: o painel inline do parceiro,
    /// quando a HUD tem um, ou o botão de espiar o time dele (DuoPartnerPeekButton) nas fases de preparação,
    /// e a HUD do Duo (harmonia, quick chat).
    /// </summary>
    public class HonorUI : MonoBehaviour
    {
        public static HonorUI Instance { get; private set; }

        [Header("═══ DUO ═══")]
        [Tooltip("Painel inline do parceiro; sem ele, o Duo usa o DuoPartnerPeekButton")]
        [SerializeField] private GameObject _duoPartnerPanel;

        public bool HasDuoPartnerPanel => _duoPartnerPanel != null;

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
            if (GameLoopManager.Instance != null) GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            CheckDuoMode();
        }

        private void OnDestroy()
        {
            if (GameLoopManager.Instance != null) GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            if (Instance == this) Instance = null;
        }

        private void HandlePhaseChanged(GamePhase phase) => CheckDuoMode();

        /// <summary>Mostra os elementos do Duo numa partida Duo (e os esconde fora dela).</summary>
        public void CheckDuoMode()
        {
            var loop = GameLoopManager.Instance;
            bool isDuo = loop != null && loop.IsDuoMode;
            if (_duoPartnerPanel != null) _duoPartnerPanel.SetActive(isDuo);
            if (!isDuo) return;

            DuoGameplayHUDUI.EnsureInstance();
            var peekButton = DuoPartnerPeekButton.EnsureInstance();
            if (peekButton != null)
                peekButton.SetVisible(loop.CurrentPhase == GamePhase.Shopping || loop.CurrentPhase == GamePhase.Setup);
        }
    }
}
