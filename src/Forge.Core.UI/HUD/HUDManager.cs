/*
 * Drives the match HUD from three directions: cinematic fades of a set of CanvasGroups, the
 * pre-wave event panel, and end-of-round damage feedback. Awake registers a single static instance
 * and picks the groups to fade. Start hooks the game loop's phase changes so the event panel can
 * close itself. The event panel is found lazily and cached, and both the show call and the
 * duration query go through that lookup. Damage feedback updates the health portraits for any
 * player, but adds the screen flash and shake only for the human player.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Lobby;
using Forge.View.UI.Events;
using Forge.View.UI.Lobby;
using Forge.View.VFX;

namespace Forge.View.UI.Core
{
    /// <summary>
    /// Coordenador do HUD da partida:
    /// - ToggleCinematicHUD: esconde/mostra os grupos do HUD (modo cinematográfico, Advisor Versus).
    /// - ShowEventPanel / GetEventPanelAnimationDuration: mostra o evento pré-onda (PreWaveEventUI) e informa
    ///   quanto o BattleSequencer deve esperar pela animação. O painel some quando a fase sai da BattleIntro.
    /// - ShowDamageFeedback: dano de fim de rodada num jogador do lobby (retratos do PlayersHealthHUD;
    ///   flash de tela e tremida do HUD quando é o jogador humano).
    /// </summary>
    public class HUDManager : MonoBehaviour
    {
        public static HUDManager Instance { get; private set; }

        [Header("═══ HUD GROUPS ═══")]
        [Tooltip("Grupos escondidos no modo cinematográfico. Se vazio, usa o CanvasGroup deste objeto.")]
        [SerializeField] private List<CanvasGroup> _hudGroups = new List<CanvasGroup>();
        [SerializeField] private float _cinematicFadeDuration = 0.3f;

        [Header("═══ EVENT PANEL ═══")]
        [Tooltip("Painel do evento pré-onda. Se vazio, procura um PreWaveEventUI na cena.")]
        [SerializeField] private PreWaveEventUI _eventPanel;

        [Header("═══ DAMAGE FEEDBACK ═══")]
        [Tooltip("Alvo da tremida quando o jogador humano perde vida (opcional).")]
        [SerializeField] private RectTransform _damageShakeTarget;
        [SerializeField] private Color _playerDamageFlashColor = new Color(1f, 0.15f, 0.15f);
        [SerializeField] private float _damageShakeDuration = 0.4f;
        [SerializeField] private float _damageShakeStrength = 18f;

        /// <summary>
        /// Remembers whether Start attached the phase handler, so OnDestroy detaches only what was
        /// actually attached.
        /// </summary>
        private bool _subscribedToLoop;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // A second HUDManager destroys its own GameObject and returns before it can replace
            // the registered instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (_hudGroups.Count == 0)
            {
                // Used only when no groups were assigned; if this object has no CanvasGroup
                // either, cinematic toggling does nothing.
                var ownGroup = GetComponent<CanvasGroup>();
                if (ownGroup != null) _hudGroups.Add(ownGroup);
            }
        }

        private void Start()
        {
            // The loop instance is read once here; if it is still null at Start, the panel is
            // never auto-hidden on phase changes.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
                _subscribedToLoop = true;
            }
        }

        private void OnDestroy()
        {
            if (_subscribedToLoop && GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }

            foreach (var group in _hudGroups)
            {
                // ToggleCinematicHUD tags each fade with its group as target, so this kill stops
                // any fade still running on these groups.
                if (group != null) DOTween.Kill(group);
            }

            // Cleared only when this is the live instance, so a destroyed duplicate leaves the
            // real one registered.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            // O painel do evento acompanha só a intro da batalha
            if (phase != GamePhase.BattleIntro && _eventPanel != null && _eventPanel.IsVisible)
            {
                _eventPanel.Hide();
            }
        }

        // ═══════════════════════════════════════════════════════════
        // MODO CINEMATOGRÁFICO
        // ═══════════════════════════════════════════════════════════

        /// <summary>true = HUD visível; false = HUD escondido (cinemática).</summary>
        public void ToggleCinematicHUD(bool visible)
        {
            foreach (var group in _hudGroups)
            {
                if (group == null) continue;

                // Stops a fade that is still running, so a quick hide then show does not leave two
                // tweens fighting over alpha.
                DOTween.Kill(group);
                // Input is switched at once while alpha fades. With visible false and 0.3s, clicks
                // stop right away and alpha goes from 1 to 0 over 0.3s.
                group.blocksRaycasts = visible;
                group.interactable = visible;
                // SetUpdate(true) runs the fade on unscaled time, so it still plays while
                // timeScale is 0.
                group.DOFade(visible ? 1f : 0f, _cinematicFadeDuration).SetUpdate(true).SetTarget(group);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // EVENTO PRÉ-ONDA
        // ═══════════════════════════════════════════════════════════

        public void ShowEventPanel(WuXingEventSO eventData)
        {
            if (eventData == null) return;

            var panel = GetEventPanel();
            if (panel == null)
            {
                Debug.LogWarning("<color=orange>[HUDManager]</color> PreWaveEventUI não encontrado; evento não exibido.");
                return;
            }

            panel.DisplayEvent(eventData);
        }

        /// <summary>Duração da animação de entrada do painel de evento (0 sem painel).</summary>
        public float GetEventPanelAnimationDuration()
        {
            var panel = GetEventPanel();
            // Returns 0 when there is no panel, so the caller waits no time for it.
            return panel != null ? panel.GetShowAnimationDuration() : 0f;
        }

        private PreWaveEventUI GetEventPanel()
        {
            if (_eventPanel == null)
            {
                // Includes inactive objects. If nothing is found, the field stays null and the
                // scene is searched again on the next call.
                _eventPanel = FindFirstObjectByType<PreWaveEventUI>(FindObjectsInactive.Include);
            }
            return _eventPanel;
        }

        // ═══════════════════════════════════════════════════════════
        // DANO DE FIM DE RODADA
        // ═══════════════════════════════════════════════════════════

        public void ShowDamageFeedback(PlayerData player, int damage)
        {
            // Zero or negative damage shows nothing at all.
            if (player == null || damage <= 0) return;

            // Portrait feedback applies to every player, human or not.
            PlayersHealthHUD.Instance?.ShowDamageAnimation(player, damage);

            if (!player.IsHuman) return;

            if (ScreenFX.Instance != null)
            {
                ScreenFX.Instance.Flash(_playerDamageFlashColor);
            }

            if (_damageShakeTarget != null)
            {
                // DOKill(true) completes any shake already running before the new one starts, so
                // its offset does not carry into the next shake.
                _damageShakeTarget.DOKill(true);
                _damageShakeTarget.DOShakeAnchorPos(_damageShakeDuration, _damageShakeStrength).SetUpdate(true);
            }
        }
    }
}
