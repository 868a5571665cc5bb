/*
 * Holds at most one active Wu Xing event, its remaining wave count and the last wave handled.
 * Subscription to GameLoopManager is lazy: Start and every Update retry it until the loop exists.
 * Wave, match-start and phase notifications then drive the event's life cycle and the shield
 * grant. Other systems read the active event only through the GetTotal* sums, which return 0 when
 * no event is active. Update also runs the regeneration tick, which acts only during unpaused
 * combat.
 */
using System;
using UnityEngine;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.StatusEffects;
using Forge.Core.Systems.Combat;
using Forge.View.UI.Events;

namespace Forge.Core.Systems.Events
{
    /// <summary>
    /// Eventos Wu Xing antes de cada wave (clima, hazards, modificadores por elemento).
    ///
    /// A cada nova wave (GameLoopManager.OnWaveChanged):
    ///   1. o evento ativo gasta uma wave; acabou a duração → OnModifiersCleared;
    ///   2. sem evento ativo, sorteia um a partir do WuXingEventConfigSO:
    ///      evento especial da wave (SpecialEvents.TriggerWave) → senão, a partir de MinWaveForEvents,
    ///      evento do pool com EventChance% (garantido em wave de Boss se AlwaysEventOnBoss) →
    ///      senão, o evento do Dia Elemental (EnableElementalDays) → OnEventTriggered.
    /// Duração: DurationRounds waves (0 = só esta wave).
    ///
    /// Os modificadores de elemento (ataque, velocidade, crítico) são lidos por DamageCalculator e
    /// StatModifierCalculator; o visual (EventVisualManager, indicador, EventBuffAnimator) escuta os eventos.
    /// Efeitos aplicados aqui, nas unidades do jogador durante o combate: escudo do evento
    /// (GrantsShield: ShieldAmount no início do combate) e regeneração por elemento
    /// (GrantsRegeneration: RegenerationPercent% da vida máxima por segundo).
    /// Sem config, ou fora de Honra/Ranqueada quando _enableInLobbyMode está desligado, nada fica ativo.
    /// </summary>
    public class PreWaveEventSystem : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake, and cleared in OnDestroy only by that same instance.
        /// </summary>
        public static PreWaveEventSystem Instance { get; private set; }

        [Header("═══ CONFIG ═══")]
        [Tooltip("Pool de eventos. Se vazio, carrega Resources/" + CONFIG_RESOURCES_PATH)]
        [SerializeField] private WuXingEventConfigSO _config;

        [Header("═══ MODOS ═══")]
        [Tooltip("Sorteia eventos também no modo Lobby (por padrão só em Honra/Ranqueada)")]
        [SerializeField] private bool _enableInLobbyMode = false;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        [Header("═══ EFEITOS EM COMBATE ═══")]
        [Tooltip("Intervalo (s) entre os ticks de regeneração do evento")]
        [SerializeField] private float _regenTickInterval = 1f;

        private const string CONFIG_RESOURCES_PATH = "Events/WuXingEventConfig";
        private const string SHIELD_EFFECT_ID = "wuxing_event_shield";
        private const string LOG_PREFIX = "<color=#7FD4FF>[PreWaveEventSystem]</color>";

        private WuXingEventSO _currentEvent;
        private int _remainingWaves;
        /// <summary>
        /// int.MinValue makes the first wave of a match count as new, whatever its number.
        /// </summary>
        private int _lastProcessedWave = int.MinValue;
        /// <summary>
        /// The loop we are hooked to. It is kept so that OnDestroy can unsubscribe and TrySubscribe
        /// never hooks the same loop twice.
        /// </summary>
        private GameLoopManager _subscribedLoop;
        /// <summary>
        /// Accumulates combat time between regeneration ticks. It is reset at the start of each
        /// combat.
        /// </summary>
        private float _regenTimer;

        // ═══════════════════════════════════════════════════════════
        // EVENTOS
        // ═══════════════════════════════════════════════════════════

        /// <summary>Novo evento ativo para a wave.</summary>
        public event Action<WuXingEventSO> OnEventTriggered;

        /// <summary>O evento ativo terminou e seus modificadores saíram.</summary>
        public event Action OnModifiersCleared;

        // ═══════════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════════

        public WuXingEventSO CurrentEvent => _currentEvent;
        public bool HasActiveEvent => _currentEvent != null;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, not just this component.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (_config == null)
            {
                _config = Resources.Load<WuXingEventConfigSO>(CONFIG_RESOURCES_PATH);
            }
        }

        private void Start()
        {
            TrySubscribe();
        }

        private void Update()
        {
            // Retries every frame until GameLoopManager.Instance exists.
            if (_subscribedLoop == null) TrySubscribe();
            TickRegeneration();
        }

        private void OnDestroy()
        {
            if (_subscribedLoop != null)
            {
                _subscribedLoop.OnWaveChanged -= HandleWaveChanged;
                _subscribedLoop.OnMatchStarted -= HandleMatchStarted;
                _subscribedLoop.OnPhaseChanged -= HandlePhaseChanged;
                _subscribedLoop = null;
            }
            if (Instance == this) Instance = null;
        }

        private void TrySubscribe()
        {
            var loop = GameLoopManager.Instance;
            if (loop == null || loop == _subscribedLoop) return;

            _subscribedLoop = loop;
            loop.OnWaveChanged += HandleWaveChanged;
            loop.OnMatchStarted += HandleMatchStarted;
            loop.OnPhaseChanged += HandlePhaseChanged;
        }

        // ═══════════════════════════════════════════════════════════
        // MODIFICADORES
        // ═══════════════════════════════════════════════════════════

        /// <summary>Soma dos AttackModifier do evento ativo para o elemento (0 sem evento).</summary>
        public float GetTotalAttackModifier(ElementType element)
        {
            // Sums every entry for the element, so two Fire entries of 0.1 and 0.05 return 0.15.
            // The speed and crit getters below follow the same rule.
            if (_currentEvent == null || _currentEvent.ElementModifiers == null) return 0f;
            float total = 0f;
            foreach (var mod in _currentEvent.ElementModifiers)
            {
                if (mod != null && mod.Element == element) total += mod.AttackModifier;
            }
            return total;
        }

        /// <summary>Soma dos SpeedModifier do evento ativo para o elemento (0 sem evento).</summary>
        public float GetTotalSpeedModifier(ElementType element)
        {
            if (_currentEvent == null || _currentEvent.ElementModifiers == null) return 0f;
            float total = 0f;
            foreach (var mod in _currentEvent.ElementModifiers)
            {
                if (mod != null && mod.Element == element) total += mod.SpeedModifier;
            }
            return total;
        }

        /// <summary>Soma dos CritModifier do evento ativo para o elemento (0 sem evento).</summary>
        public float GetTotalCritModifier(ElementType element)
        {
            if (_currentEvent == null || _currentEvent.ElementModifiers == null) return 0f;
            float total = 0f;
            foreach (var mod in _currentEvent.ElementModifiers)
            {
                if (mod != null && mod.Element == element) total += mod.CritModifier;
            }
            return total;
        }

        // ═══════════════════════════════════════════════════════════
        // CICLO DAS WAVES
        // ═══════════════════════════════════════════════════════════

        private bool IsEnabledForCurrentMode()
        {
            var loop = GameLoopManager.Instance;
            // With no game loop the mode check passes.
            if (loop == null) return true;
            // Honor and Ranked always qualify; Lobby qualifies only when _enableInLobbyMode is on.
            return loop.IsHonorOrRanked || (_enableInLobbyMode && loop.IsLobbyMode);
        }

        private void HandleMatchStarted()
        {
            // Resets the duplicate guard so a new match can reuse wave numbers. ClearEvent raises
            // OnModifiersCleared only if an event was active.
            _lastProcessedWave = int.MinValue;
            ClearEvent();
        }

        private void HandleWaveChanged(int wave)
        {
            // A mesma wave pode ser anunciada mais de uma vez (restauração, lobby)
            if (wave == _lastProcessedWave) return;
            // A wave number lower than the last one drops the active event without counting it
            // down.
            if (wave < _lastProcessedWave) ClearEvent();
            _lastProcessedWave = wave;

            if (_currentEvent != null)
            {
                // Example: DurationRounds 2 triggered at wave 5 sets 2. Wave 6 brings it to 1, and
                // wave 7 to 0, which clears the event. It was active on waves 5 and 6.
                _remainingWaves--;
                if (_remainingWaves <= 0) ClearEvent();
            }

            // Checked again after the countdown, so a new event can start on the same wave the old
            // one ends.
            if (_currentEvent == null)
            {
                TryTriggerEvent(wave);
            }
        }

        private void TryTriggerEvent(int wave)
        {
            if (_config == null || !IsEnabledForCurrentMode()) return;

            WuXingEventSO picked = GetSpecialEvent(wave);

            // A special event for this exact wave skips MinWaveForEvents and the chance roll.
            if (picked == null && wave >= _config.MinWaveForEvents)
            {
                // Without HonorEventSystem, no wave counts as a boss wave.
                bool isBossWave = HonorEventSystem.Instance != null && HonorEventSystem.Instance.IsBossWave(wave);
                bool guaranteed = _config.AlwaysEventOnBoss && isBossWave;

                // Random.Range(0, 100) yields 0–99, so EventChance 30 passes on 30 of 100 values.
                // 100 or more always passes, and 0 or less passes only when the event is
                // guaranteed.
                if (guaranteed || UnityEngine.Random.Range(0, 100) < _config.EventChance)
                {
                    picked = _config.GetRandomEvent(wave);
                }

                // The Elemental Day event is also the fallback when the roll fails or the pool
                // returns nothing, but only from MinWaveForEvents on.
                if (picked == null)
                {
                    picked = _config.GetElementalDayEvent(wave);
                }
            }

            if (picked != null) TriggerEvent(picked, wave);
        }

        private WuXingEventSO GetSpecialEvent(int wave)
        {
            if (_config.SpecialEvents == null) return null;
            foreach (var special in _config.SpecialEvents)
            {
                // The first matching entry in list order wins.
                if (special != null && special.Event != null && special.TriggerWave == wave) return special.Event;
            }
            return null;
        }

        private void TriggerEvent(WuXingEventSO eventData, int wave)
        {
            _currentEvent = eventData;
            // At least 1, so DurationRounds 0 keeps the event for this wave only; the next new
            // wave clears it.
            _remainingWaves = Mathf.Max(1, eventData.DurationRounds);

            if (_showDebugLogs)
                Debug.Log($"{LOG_PREFIX} Evento da wave {wave}: <b>{(string)eventData.EventName}</b> ({_remainingWaves} wave(s)).");

            OnEventTriggered?.Invoke(eventData);
            ActiveEventIndicator.Instance?.Refresh();
        }

        // ═══════════════════════════════════════════════════════════
        // EFEITOS EM COMBATE
        // ═══════════════════════════════════════════════════════════

        private void HandlePhaseChanged(GamePhase phase)
        {
            // Only the switch into combat matters here. Resetting the timer keeps leftover time
            // from an earlier combat out of the first tick.
            if (phase != GamePhase.Combat) return;
            _regenTimer = 0f;

            if (_currentEvent == null || !_currentEvent.GrantsShield || _currentEvent.ShieldAmount <= 0f) return;
            if (StatusEffectSystem.Instance == null || BattleManager.Instance == null) return;

            int shielded = 0;
            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                // Only live units of the player team receive the shield.
                if (unit == null || unit.IsDead || unit.Team != Team.Player) continue;
                var shield = new ShieldStatusEffect(SHIELD_EFFECT_ID, (string)_currentEvent.EventName, -1f, _currentEvent.ShieldAmount);
                StatusEffectSystem.Instance.ApplyEffect(unit, shield);
                shielded++;
            }

            if (_showDebugLogs && shielded > 0)
                Debug.Log($"{LOG_PREFIX} Escudo do evento (+{_currentEvent.ShieldAmount:0.#}) em {shielded} unidade(s).");
        }

        private void TickRegeneration()
        {
            // Runs every frame, but heals only during unpaused combat with an active event.
            if (_currentEvent == null || _currentEvent.ElementModifiers == null) return;

            var loop = GameLoopManager.Instance;
            if (loop == null || loop.CurrentPhase != GamePhase.Combat || BattleManager.Instance == null) return;
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;

            _regenTimer += Time.deltaTime;
            // The clamp keeps each tick's heal amount above zero.
            float interval = Mathf.Max(0.1f, _regenTickInterval);
            if (_regenTimer < interval) return;
            // Subtracting rather than zeroing keeps the surplus. At most one tick fires per frame,
            // so a long frame spreads its extra ticks over the next frames.
            _regenTimer -= interval;

            foreach (var mod in _currentEvent.ElementModifiers)
            {
                if (mod == null || !mod.GrantsRegeneration || mod.RegenerationPercent <= 0f) continue;

                foreach (var unit in BattleManager.Instance.GetAllUnits())
                {
                    // Units matching several regenerating entries for their element heal once per
                    // entry.
                    if (unit == null || unit.IsDead || unit.Team != Team.Player || unit.Element != mod.Element) continue;
                    if (unit.CurrentHealth >= unit.MaxHealth) continue;
                    // Scaling by interval keeps the rate per second. Example: MaxHealth 200 with
                    // RegenerationPercent 5 at a 1 s interval heals 10 per tick.
                    unit.Heal(unit.MaxHealth * mod.RegenerationPercent * 0.01f * interval);
                }
            }
        }

        private void ClearEvent()
        {
            // No-op without an event, so OnModifiersCleared fires only once per event.
            if (_currentEvent == null) return;

            if (_showDebugLogs)
                Debug.Log($"{LOG_PREFIX} Evento encerrado: {(string)_currentEvent.EventName}");

            _currentEvent = null;
            _remainingWaves = 0;

            OnModifiersCleared?.Invoke();
            ActiveEventIndicator.Instance?.Refresh();
        }
    }
}
