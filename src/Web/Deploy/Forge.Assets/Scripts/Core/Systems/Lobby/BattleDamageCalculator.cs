/*
 * Works out, for each lobby round, who won the battle, how many units survived on each side and
 * how much damage the loser takes. One instance is kept through the static Instance and listens to
 * GameLoopManager's battle-ended event. At that moment it counts the live units in BattleManager
 * and caches the result under the wave number. GetCombatResult returns that snapshot when the wave
 * matches and otherwise counts units on demand. Damage figures come from a DamageConfigSO, taken
 * from the inspector, from one of two Resources paths, or from a fresh default instance.
 */
using UnityEngine;
using Forge.Core.Data.Lobby;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Resultado e dano das batalhas do lobby.
    /// - GetCombatResult: quem venceu e quantas unidades sobreviveram de cada lado
    ///   (capturado no fim da batalha, via GameLoopManager.OnBattleEnded).
    /// - CalculateDamage: dano ao perdedor pelo DamageConfigSO (base + por unidade viva + escala por round).
    /// </summary>
    public class BattleDamageCalculator : MonoBehaviour
    {
        /// <summary>
        /// EnsureConfig loads this path first and tries the fallback name only when this load
        /// returns null.
        /// </summary>
        private const string CONFIG_RESOURCE_PATH = "Config/DamageConfig";
        private const string CONFIG_RESOURCE_FALLBACK = "DamageConfig";

        [Header("═══ CONFIG ═══")]
        [SerializeField] private DamageConfigSO _damageConfig;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        public static BattleDamageCalculator Instance { get; private set; }

        public DamageConfigSO Config => _damageConfig;

        private CombatResult _lastResult;
        /// <summary>
        /// Wave of the cached snapshot; it stays -1 until the first battle ends, so GetCombatResult
        /// counts units live until then.
        /// </summary>
        private int _lastResultWave = -1;
        /// <summary>
        /// Needed because both OnEnable and Start call Subscribe; without it the handler would be
        /// added twice and each battle would be handled twice.
        /// </summary>
        private bool _subscribed;

        private void Awake()
        {
            // A duplicate destroys its whole GameObject and keeps the first instance; the return
            // also skips EnsureConfig for the duplicate.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            EnsureConfig();
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void Start()
        {
            // GameLoopManager pode ter sido criado depois deste objeto
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void OnDestroy()
        {
            Unsubscribe();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Subscribe()
        {
            // Leaves the flag false when GameLoopManager doesn't exist yet, so the later call from
            // Start can attach the handler.
            if (_subscribed || GameLoopManager.Instance == null) return;
            GameLoopManager.Instance.OnBattleEnded += HandleBattleEnded;
            _subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!_subscribed) return;
            // If GameLoopManager is already gone the handler can't be removed, but the flag is
            // still cleared so a later Subscribe attaches again.
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnBattleEnded -= HandleBattleEnded;
            _subscribed = false;
        }

        private void EnsureConfig()
        {
            if (_damageConfig != null) return;

            _damageConfig = Resources.Load<DamageConfigSO>(CONFIG_RESOURCE_PATH);
            if (_damageConfig == null)
                _damageConfig = Resources.Load<DamageConfigSO>(CONFIG_RESOURCE_FALLBACK);

            if (_damageConfig == null)
            {
                Debug.LogWarning($"<color=orange>[BattleDamage]</color> DamageConfigSO não encontrado em Resources/{CONFIG_RESOURCE_PATH}. Usando valores padrão.");
                // The in-memory instance carries only the field defaults DamageConfigSO declares.
                _damageConfig = ScriptableObject.CreateInstance<DamageConfigSO>();
            }
        }

        // ==================== DAMAGE ====================

        /// <summary>
        /// Dano ao perdedor: base + unidades vivas do vencedor × dano por unidade + escala por round,
        /// limitado por MinDamage/MaxDamage (DamageConfigSO).
        /// </summary>
        public int CalculateDamage(int survivingUnits, int currentRound)
        {
            EnsureConfig();
            // Negative inputs are clamped to 0 before they reach the config, e.g. (-3, 5) becomes
            // (0, 5).
            return _damageConfig.CalculateDamage(Mathf.Max(0, survivingUnits), Mathf.Max(0, currentRound));
        }

        // ==================== RESULT ====================

        /// <summary>
        /// Resultado da batalha do humano neste round. Usa o retrato tirado no fim da batalha;
        /// sem ele, conta as unidades vivas no BattleManager.
        /// </summary>
        public CombatResult GetCombatResult(int currentWave)
        {
            // Uses the counts taken when the battle ended rather than the unit state at the time
            // of this call.
            if (_lastResultWave == currentWave)
            {
                return _lastResult;
            }

            CountSurvivors(out int playerSurvivors, out int enemySurvivors);
            // The player wins only when no enemy and at least one player unit remain. For example,
            // 2 player units against 1 enemy gives a loss with damage for 1 enemy survivor, and 0
            // against 0 gives a draw in BuildResult.
            bool playerWon = enemySurvivors == 0 && playerSurvivors > 0;
            return BuildResult(playerWon, playerSurvivors, enemySurvivors, currentWave);
        }

        private void HandleBattleEnded(bool playerWon)
        {
            // Falls back to wave 0 if GameLoopManager has gone before this runs.
            int wave = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 0;
            CountSurvivors(out int playerSurvivors, out int enemySurvivors);

            _lastResult = BuildResult(playerWon, playerSurvivors, enemySurvivors, wave);
            _lastResultWave = wave;

            Log($"Batalha do round {wave}: {(_lastResult.IsDraw ? "EMPATE" : playerWon ? "VITÓRIA" : "DERROTA")} " +
                $"| vivos jogador {playerSurvivors} x inimigo {enemySurvivors} | dano {_lastResult.DamageToLoser}");
        }

        private CombatResult BuildResult(bool playerWon, int playerSurvivors, int enemySurvivors, int wave)
        {
            // A draw needs both sides empty and a reported loss; if the event reports a win with 0
            // against 0, the result is a win with damage for 0 survivors.
            bool isDraw = !playerWon && playerSurvivors == 0 && enemySurvivors == 0;
            int damage = 0;
            if (!isDraw)
            {
                // Damage scales with the winner's survivors: a player win with 3 alive gives
                // CalculateDamage(3, wave), and a loss to 2 enemies gives CalculateDamage(2,
                // wave).
                damage = CalculateDamage(playerWon ? playerSurvivors : enemySurvivors, wave);
            }

            return new CombatResult
            {
                PlayerWon = playerWon,
                IsDraw = isDraw,
                PlayerSurvivors = playerSurvivors,
                EnemySurvivors = enemySurvivors,
                DamageToLoser = damage
            };
        }

        private static void CountSurvivors(out int playerSurvivors, out int enemySurvivors)
        {
            playerSurvivors = 0;
            enemySurvivors = 0;
            if (BattleManager.Instance == null) return;

            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                // Null, dead and inactive units are skipped, and units on any team other than
                // Player or Enemy are not counted.
                if (unit == null || unit.IsDead || !unit.gameObject.activeSelf) continue;
                if (unit.Team == Team.Player) playerSurvivors++;
                else if (unit.Team == Team.Enemy) enemySurvivors++;
            }
        }

        private void Log(string msg)
        {
            // This flag gates only this method; the missing-config warning in EnsureConfig always
            // prints.
            if (_showDebugLogs)
            {
                Debug.Log($"<color=#FF4500>[BattleDamage]</color> {msg}");
            }
        }
    }
}
