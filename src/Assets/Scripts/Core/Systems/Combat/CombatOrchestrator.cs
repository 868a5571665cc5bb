using System;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Systems.Combat
{
    /// <summary>
    /// Relógio do combate: marca início/fim da batalha, entrega o CombatTimingConfig
    /// compartilhado pelas unidades e controla o ritmo (aproximação lenta no início,
    /// aceleração na fase de Cleanup).
    ///
    /// FLUXO:
    /// - BattleManager.StartCombat() → StartCombat() (IsCombatActive = true)
    /// - BattleManager.EndBattle(playerWon) → EndCombat(playerWon) → OnCombatEnded(playerWon)
    /// - Resultado forçado (GameLoopManager.ReportBattleResult sem EndBattle) também encerra
    ///   via GameLoopManager.OnBattleEnded.
    ///
    /// A velocidade escolhida pelo jogador (1×, 1.5×, 2×, 3×) NÃO entra aqui: o CombatUIManager
    /// já a aplica em Time.timeScale; multiplicar de novo dobraria a aceleração.
    /// </summary>
    public class CombatOrchestrator : MonoBehaviour
    {
        public static CombatOrchestrator Instance { get; private set; }

        [Header("═══ CONFIG ═══")]
        [Tooltip("Tempos de ataque, marcha e ritmo do combate. Vazio = Resources 'Config/CombatTimingConfig' ou valores padrão.")]
        [SerializeField] private CombatTimingConfig _timingConfig;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string TIMING_CONFIG_RESOURCE_PATH = "Config/CombatTimingConfig";

        private bool _isCombatActive;
        private float _combatElapsed;
        private bool _subscribedToLoop;

        // Cache da contagem de unidades vivas (consultada por várias unidades no mesmo frame)
        private int _aliveCountFrame = -1;
        private int _aliveCountCached;

        /// <summary>Disparado quando a batalha termina. Arg: true se o jogador venceu.</summary>
        public event Action<bool> OnCombatEnded;

        /// <summary>True entre StartCombat e EndCombat.</summary>
        public bool IsCombatActive => _isCombatActive;

        /// <summary>Configuração de tempos compartilhada por UnitCombatHandler e UnitCombatBrain.</summary>
        public CombatTimingConfig TimingConfig
        {
            get
            {
                if (_timingConfig == null)
                {
                    _timingConfig = Resources.Load<CombatTimingConfig>(TIMING_CONFIG_RESOURCE_PATH);
                    if (_timingConfig == null)
                    {
                        _timingConfig = ScriptableObject.CreateInstance<CombatTimingConfig>();
                    }
                }
                return _timingConfig;
            }
        }

        #region Lifecycle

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
            SubscribeToGameLoop();
        }

        private void OnDestroy()
        {
            if (_subscribedToLoop && GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnBattleEnded -= HandleBattleEnded;
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
            _subscribedToLoop = false;

            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            if (!_subscribedToLoop) SubscribeToGameLoop();

            if (!_isCombatActive) return;
            if (IsPaused()) return;

            _combatElapsed += Time.deltaTime;
        }

        private void SubscribeToGameLoop()
        {
            if (_subscribedToLoop || GameLoopManager.Instance == null) return;

            GameLoopManager.Instance.OnBattleEnded += HandleBattleEnded;
            GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            _subscribedToLoop = true;
        }

        #endregion

        #region Combat Control

        /// <summary>
        /// Marca o início da batalha (chamado pelo BattleManager.StartCombat).
        /// </summary>
        public void StartCombat()
        {
            _isCombatActive = true;
            _combatElapsed = 0f;
            _aliveCountFrame = -1;

            Log("Combate iniciado.");
        }

        /// <summary>
        /// Encerra a batalha e notifica os ouvintes (unidades, status effects, VFX).
        /// Chamadas repetidas são ignoradas.
        /// </summary>
        public void EndCombat(bool playerWon)
        {
            if (!_isCombatActive) return;

            _isCombatActive = false;
            Log($"Combate encerrado após {_combatElapsed:F1}s. Vitória do jogador: {playerWon}");

            OnCombatEnded?.Invoke(playerWon);
        }

        // Resultado reportado direto ao GameLoopManager (ex: DevForceBattleResult) sem passar pelo BattleManager
        private void HandleBattleEnded(bool playerWon)
        {
            if (_isCombatActive)
            {
                EndCombat(playerWon);
            }
        }

        // Saída anormal da fase de combate (ex: EndCurrentMatch → GameOver)
        private void HandlePhaseChanged(GamePhase phase)
        {
            if (_isCombatActive && phase != GamePhase.Combat)
            {
                EndCombat(false);
            }
        }

        #endregion

        #region Pacing

        /// <summary>
        /// Multiplicador de ritmo aplicado à velocidade de movimento e às animações procedurais:
        /// começa em InitialApproachSpeedMultiplier e sobe até 1 durante SlowApproachDuration;
        /// quando restam CleanupThreshold unidades vivas ou menos, aplica CleanupSpeedMultiplier.
        /// Fora de combate retorna 1.
        /// </summary>
        public float GetCurrentSpeedMultiplier()
        {
            if (!_isCombatActive) return 1f;

            CombatTimingConfig config = TimingConfig;
            float multiplier = 1f;

            if (config.SlowApproachDuration > 0f && _combatElapsed < config.SlowApproachDuration)
            {
                float t = Mathf.Clamp01(_combatElapsed / config.SlowApproachDuration);
                multiplier = Mathf.Lerp(config.InitialApproachSpeedMultiplier, 1f, t);
            }

            if (IsInCleanupPhase(config))
            {
                multiplier *= config.CleanupSpeedMultiplier;
            }

            return multiplier;
        }

        /// <summary>
        /// Ataques só acontecem com o combate ativo e o jogo despausado.
        /// </summary>
        public bool IsAttackingAllowed()
        {
            return _isCombatActive && !IsPaused();
        }

        private bool IsInCleanupPhase(CombatTimingConfig config)
        {
            if (BattleManager.Instance == null) return false;

            if (_aliveCountFrame != Time.frameCount)
            {
                _aliveCountFrame = Time.frameCount;
                _aliveCountCached = BattleManager.Instance.GetAliveUnitCount(Team.Player)
                                  + BattleManager.Instance.GetAliveUnitCount(Team.Enemy);
            }

            return _aliveCountCached > 0 && _aliveCountCached <= config.CleanupThreshold;
        }

        private static bool IsPaused()
        {
            return PauseManager.Instance != null && PauseManager.Instance.IsPaused;
        }

        #endregion

        #region Logging

        private void Log(string msg)
        {
            if (_showDebugLogs) Debug.Log($"<color=#FF7043>[CombatOrchestrator]</color> {msg}");
        }

        #endregion
    }
}
