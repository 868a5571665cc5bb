/*
 * Toggles a singleton "peek" mode that shows the partner's board. Entering reads the latest
 * partner snapshot from DuoCoopSystem, shows it on the DuoPartnerBoardOverlay (in a loading state
 * when there is none yet) and raises OnPeekModeChanged(true). Exiting hides that overlay and
 * raises OnPeekModeChanged(false). IsPeeking is the only state the two paths share.
 */
using System;
using UnityEngine;
using Forge.Core.Systems.Online;

namespace Forge.View.UI.Online
{
    /// <summary>
    /// Modo "espiar" do Duo: mostra o tabuleiro do parceiro (o último espelho do DuoCoopSystem) no
    /// DuoPartnerBoardOverlay e avisa o botão (DuoPartnerPeekButton) da troca de modo.
    /// </summary>
    public class DuoPartnerPeekController : MonoBehaviour
    {
        public static DuoPartnerPeekController Instance { get; private set; }

        public static event Action<bool> OnPeekModeChanged;

        public bool IsPeeking { get; private set; }

        /// <summary>
        /// Returns the live instance or creates a host object for one. Unity runs Awake inside
        /// AddComponent, so Instance is already set when this returns.
        /// </summary>
        public static DuoPartnerPeekController EnsureInstance()
        {
            if (Instance != null) return Instance;
            var host = new GameObject("[DuoPartnerPeekController]");
            return host.AddComponent<DuoPartnerPeekController>();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void TogglePeekMode()
        {
            if (IsPeeking) ExitPeekMode();
            else EnterPeekMode();
        }

        public void EnterPeekMode()
        {
            // With no coop system or no mirror received yet, snapshot is null and the overlay is
            // still shown, flagged as loading, instead of being skipped.
            var snapshot = DuoCoopSystem.Instance != null ? DuoCoopSystem.Instance.PartnerSnapshot : null;
            var overlay = DuoPartnerBoardOverlay.EnsureInstance();
            overlay.Show(snapshot, isLoading: snapshot == null);
            overlay.BringToFront();

            IsPeeking = true;
            Debug.Log($"<color=cyan>[DuoPartnerPeekController]</color> Espiando o time do parceiro ({(snapshot != null ? snapshot.Army.Count : 0)} unidade(s)).");
            OnPeekModeChanged?.Invoke(true);
        }

        public void ExitPeekMode()
        {
            // The guard stops a redundant OnPeekModeChanged(false) when not peeking. EnterPeekMode
            // has no matching guard, so calling it twice re-shows the overlay and raises true
            // again.
            if (!IsPeeking) return;
            if (DuoPartnerBoardOverlay.Instance != null) DuoPartnerBoardOverlay.Instance.Hide();

            IsPeeking = false;
            OnPeekModeChanged?.Invoke(false);
        }
    }
}
