using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.View.UI.Combat;

namespace Forge.View.UI
{
    /// <summary>
    /// Canvas da partida: liga a UI de combate às fases do GameLoopManager.
    /// - BattleIntro: ativa o CombatUIManager e chama PrepareForPreCombat() (velocidade do pré-combate, timer escondido).
    /// - Combat: StartCombat() (timer e velocidade salva) e Activate() do kill feed, do momentum e da vignette.
    /// - Fora da batalha: Deactivate() e desativa o CombatUIManager (o OnDisable volta a velocidade normal).
    /// </summary>
    public class CanvasManager : MonoBehaviour
    {
        [Header("═══ COMBAT UI ═══")]
        [SerializeField] private CombatUIManager _combatUI;
        [SerializeField] private CombatKillFeed _killFeed;
        [SerializeField] private CombatMomentumIndicator _momentumIndicator;
        [SerializeField] private CombatVignette _vignette;

        private void Start()
        {
            // Subscribes once in Start. If the GameLoopManager instance does not exist yet, phase
            // changes are never received.
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
        }

        private void OnDestroy()
        {
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
        }

        private void HandlePhaseChanged(GamePhase phase)
        {
            // Activated before the calls below, so PrepareForPreCombat and StartCombat run on an
            // active object. In every other phase it is turned off.
            _combatUI.gameObject.SetActive(phase == GamePhase.BattleIntro || phase == GamePhase.Combat);

            // BattleIntro leaves the kill feed, momentum indicator and vignette in whatever state
            // they already have.
            if (phase == GamePhase.BattleIntro)
            {
                _combatUI.PrepareForPreCombat();
            }
            else if (phase == GamePhase.Combat)
            {
                _combatUI.StartCombat();
                _killFeed.Activate();
                _momentumIndicator.Activate();
                _vignette.Activate();
            }
            else
            {
                // Runs for every non-battle phase change, so these Deactivate calls must tolerate
                // being made while already inactive.
                _killFeed.Deactivate();
                _momentumIndicator.Deactivate();
                _vignette.Deactivate();
            }
        }
    }
}
