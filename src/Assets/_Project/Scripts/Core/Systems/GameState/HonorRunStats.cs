/*
 * Tracks statistics for one Honor run: play time, rounds won and lost, enemy kills by player
 * units, and damage dealt by each player unit. Play time advances in Update unless PauseManager
 * reports a pause. Kills and damage arrive through BattleEventBus events, which Update subscribes
 * to once a bus exists, so this object and the bus can be created in either order. Round counts
 * come from callers through the Record methods, and wave outcomes are written into the current
 * save's wave history. The per-unit damage dictionary feeds GetMVP and GetUnitTotalDamage.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Events;

namespace Forge.Core.Systems.GameState
{
    /// <summary>
    /// Singleton MonoBehaviour that tracks Honor session statistics (play time, wins/losses).
    /// </summary>
    public class HonorRunStats : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only by the instance that owns it.
        /// </summary>
        public static HonorRunStats Instance { get; private set; }

        // -----------------------------------------------------------
        // Estado interno
        // -----------------------------------------------------------

        private float _playTime = 0f;
        /// <summary>
        /// Set true in Start and false only by StopTimer; it gates the timer alone, not kill or
        /// damage tracking.
        /// </summary>
        private bool  _isRunning = false;
        private bool  _hasAchievedVictory = false;

        // Stats de rodada acumulados durante a run
        private int _totalRoundsWon  = 0;
        private int _totalRoundsLost = 0;
        private int _totalKills = 0;
        private float _totalDamageDealt = 0f;
        /// <summary>
        /// Keyed by unit instance. Entries are only added or increased here, so totals build up
        /// over the whole lifetime of this component.
        /// </summary>
        private Dictionary<UnitEntity, float> _mvpDamageTracker = new Dictionary<UnitEntity, float>();
        /// <summary>
        /// Records whether the handlers are attached to the bus instance that currently exists.
        /// </summary>
        private bool _isSubscribed = false;

        // -----------------------------------------------------------
        // Properties
        // -----------------------------------------------------------

        public bool HasAchievedVictory => _hasAchievedVictory;

        /// <summary>Tempo de jogo acumulado em segundos.</summary>
        public float PlayTime
        {
            get => _playTime;
            set => _playTime = value;
        }

        /// <summary>Rodadas vencidas na run Honor atual.</summary>
        public int TotalRoundsWon
        {
            get => _totalRoundsWon;
            set => _totalRoundsWon = value;
        }

        /// <summary>Rodadas perdidas na run Honor atual.</summary>
        public int TotalRoundsLost
        {
            get => _totalRoundsLost;
            set => _totalRoundsLost = value;
        }
        
        public int TotalKills
        {
            get => _totalKills;
            set => _totalKills = value;
        }
        
        public float TotalDamageDealt
        {
            get => _totalDamageDealt;
            set => _totalDamageDealt = value;
        }

        // -----------------------------------------------------------
        // Unity lifecycle
        // -----------------------------------------------------------

        private void Awake()
        {
            // A duplicate destroys its whole GameObject and returns before touching Instance; its
            // OnDestroy leaves Instance alone because Instance is not that duplicate.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Runs after Awake, so any PlayTime assigned before Start is overwritten with zero.
            _playTime = 0f;
            _isRunning = true;
        }

        private void Update()
        {
            if (_isRunning)
            {
                // Respeita o PauseManager — só conta tempo quando não está pausado
                bool isPaused = PauseManager.Instance != null && PauseManager.Instance.IsPaused;
                if (!isPaused)
                {
                    // Unscaled time keeps counting when Time.timeScale changes; only the
                    // PauseManager flag stops it.
                    _playTime += Time.unscaledDeltaTime;
                }
            }

            // Subscreve ao evento do BattleEventBus (resiliente a spawn order ou fim do jogo)
            if (!_isSubscribed && BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnEntityKilled += HandleEntityKilled;
                BattleEventBus.Instance.OnDamageDealt += HandleDamageDealt;
                // The flag stops the handlers from being added again every frame. When the bus
                // instance becomes null the flag is cleared, so the next bus that appears is
                // subscribed on a later frame.
                _isSubscribed = true;
            }
            else if (_isSubscribed && BattleEventBus.Instance == null)
            {
                // O BattleManager/EventBus pode ser destruído ao voltar para MainMenu
                _isSubscribed = false;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;

            // Handlers are detached only if a bus still exists when this object is destroyed.
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnEntityKilled -= HandleEntityKilled;
                BattleEventBus.Instance.OnDamageDealt -= HandleDamageDealt;
            }
        }

        /// <summary>Para o timer (chamado ao salvar/encerrar a run).</summary>
        public void StopTimer()
        {
            // Stops only the play-time counter; kill and damage events are still counted
            // afterwards.
            _isRunning = false;
        }
        
        /// <summary>Marca que o jogador alcançou a vitória no BO7.</summary>
        public void SetVictoryAchieved()
        {
            _hasAchievedVictory = true;
        }

        /// <summary>Retorna o tempo de jogo formatado como "Xh Ym Zs" ou "Ym Zs".</summary>
        public string GetFormattedPlayTime()
        {
            float t = _playTime;
            int minutes = Mathf.FloorToInt(t / 60f);
            // For example, 3725.4 s gives minutes = 62 and seconds = floor(5.4) = 5. Because
            // minutes ≥ 60, this becomes hours = 1 and minutes = 2, giving "1h 2m 5s". 125.9 s
            // gives "2m 5s".
            int seconds = Mathf.FloorToInt(t - minutes * 60);
            if (minutes >= 60)
            {
                int hours = minutes / 60;
                minutes %= 60;
                return $"{hours}h {minutes}m {seconds}s";
            }
            return $"{minutes}m {seconds}s";
        }

        // -----------------------------------------------------------
        // Registro de resultados de rodada (chamado pelo BattleManager/HonorSystem)
        // -----------------------------------------------------------

        /// <summary>Registra uma rodada vencida pelo jogador.</summary>
        public void RecordRoundWon()
        {
            _totalRoundsWon++;
        }

        /// <summary>Registra uma rodada perdida pelo jogador.</summary>
        public void RecordRoundLost()
        {
            _totalRoundsLost++;
        }
        
        /// <summary>Registra de forma genérica e recriável o placar da onda atual no arquivo de histórico da Honra</summary>
        public void RecordWaveResult(int wave, bool playerWon, int damageTaken)
        {
            SaveManager saveMgr = SaveManager.Instance;
            // If there is no save manager, no current run or no HonorStats, the result is not
            // stored anywhere.
            if (saveMgr != null && saveMgr.CurrentRun != null && saveMgr.CurrentRun.HonorStats != null)
            {
                var history = saveMgr.CurrentRun.HonorStats.WaveHistory;
                // The history list is created on first use and attached to the save data, so later
                // calls append to the same list.
                if (history == null)
                {
                    history = new List<WaveRecord>();
                    saveMgr.CurrentRun.HonorStats.WaveHistory = history;
                }

                // Remove se já houver registro e atualiza
                history.RemoveAll(x => x.WaveNumber == wave);

                // The earlier RemoveAll keeps at most one record per wave number. A re-recorded
                // wave moves to the end, so list order follows recording order, not wave number.
                history.Add(new WaveRecord
                {
                    WaveNumber   = wave,
                    PlayerWon    = playerWon,
                    DamageTaken  = damageTaken
                });
            }
        }

        private void HandleEntityKilled(GameObject killer, GameObject victim)
        {
            if (killer == null || victim == null) return;

            UnitEntity victimUnit = victim.GetComponent<UnitEntity>();
            UnitEntity killerUnit = killer.GetComponent<UnitEntity>();

            // Counts only kills where a Player-team unit kills an Enemy-team unit. Components are
            // looked up on the objects themselves, not on their parents.
            if (victimUnit != null && killerUnit != null && killerUnit.Team == Team.Player && victimUnit.Team == Team.Enemy)
            {
                _totalKills++;
            }
        }
        
        private void HandleDamageDealt(Forge.Core.Systems.Events.DamageEventData data)
        {
            if (data.Attacker == null) return;
            // The parent lookup also attributes damage whose attacker object is a child of the
            // unit.
            UnitEntity attackerUnit = data.Attacker.GetComponentInParent<UnitEntity>();
            
            if (attackerUnit != null && attackerUnit.Team == Team.Player)
            {
                // Seeds a zero entry so the += below has a value to add to.
                if(!_mvpDamageTracker.ContainsKey(attackerUnit)) _mvpDamageTracker[attackerUnit] = 0;
                _mvpDamageTracker[attackerUnit] += data.Damage;
                // The run total includes only damage from Player-team units, matching the per-unit
                // tracker.
                _totalDamageDealt += data.Damage;
            }
        }
        
        public (UnitEntity, float) GetMVP()
        {
            UnitEntity mvp = null;
            // Starting at 0 with a strict comparison means ties keep the first entry enumerated.
            // If no unit has positive damage, the result is (null, 0).
            float highest = 0;
            foreach(var kvp in _mvpDamageTracker)
            {
                if(kvp.Value > highest)
                {
                    highest = kvp.Value;
                    mvp = kvp.Key;
                }
            }
            return (mvp, highest);
        }

        public float GetUnitTotalDamage(UnitEntity unit)
        {
            // Returns 0 for a null unit or a unit with no recorded damage.
            if (unit != null && _mvpDamageTracker.TryGetValue(unit, out float dmg))
                return dmg;
            return 0f;
        }
    }
}
