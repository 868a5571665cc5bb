/*
 * Applies advisor passive effects in response to battle, phase and economy events. Start
 * subscribes handlers to the battle event bus, the game loop, the currency manager and the status
 * effect system, and OnDestroy removes those subscriptions. Each handler checks the player's
 * current advisor type and dispatches to one Apply method. Two effects are deferred: the battle
 * result for the stack counter and the list of surviving units are stored at battle end and
 * applied when the next Setup phase begins. Combat-start passives also run for the opponent's
 * advisor in honor or ranked mode, and each activation goes through ShowAdvisorFeedback and, on
 * the player's side, raises OnPassiveActivated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Localization;
using Forge.Core.Logic;
using Forge.Core.StatusEffects;
using Forge.Core.Systems.Combat;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.Lobby;
using Forge.View.Animation;
using Forge.View.CameraSystems;
using Forge.View.UI;
using Forge.View.VFX;

namespace Forge.Core.Systems.Economy
{
    /// <summary>
    /// Controlador global de passivas de advisors.
    /// Gerencia efeitos que acontecem em momentos específicos (combate, evolução, rodada, fim de batalha).
    /// Separado do CurrencyManager para evitar arquivo mega.
    /// </summary>
    public class AdvisorPassivesController : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference. Awake sets it and OnDestroy clears it, and other code reaches the
        /// controller through it.
        /// </summary>
        public static AdvisorPassivesController Instance { get; private set; }

        // ─── Eventos ──────────────────────────────────────────────
        public event Action<AdvisorType, string> OnPassiveActivated;

        // ─── Estado interno ───────────────────
        // Estrategista: stacks de inteligência acumulados (0-5)
        private int _estrategistaStacks = 0;
        // Estrategista: resultado pendente para processar no Setup da próxima wave
        private bool? _estrategistaPendingResult = null;

        // Sabio: sobreviventes pendentes para aplicar bônus no Setup
        private List<UnitEntity> _sabioPendingSurvivors = new List<UnitEntity>();

        // Guerreira: usada uma vez por batalha
        private bool _playerGuerreiraUsedThisBattle = false;
        /// <summary>
        /// Each side has its own flag, so the player's Guerreira and the opponent's Guerreira can
        /// each intercept one death per battle. TryInterceptDeath sets these flags and
        /// OnCombatStarted clears them.
        /// </summary>
        private bool _enemyGuerreiraUsedThisBattle = false;

        // Guardiã: resistência cumulativa baseada em selos perdidos
        private const int MAX_SEALS = 10;

        // ─── VFX ──────────────────────────────────────────────────
        [Header("Guardiã Settings")]
        [SerializeField] private GameObject _guardiaShieldVFXPrefab;
        [SerializeField] private Vector3 _guardiaShieldVFXOffset = new Vector3(0f, 1f, 0f);
        /// <summary>
        /// Duration in seconds given to each shield effect that ApplyGuardiaPassive creates.
        /// </summary>
        [SerializeField] private float _guardiaShieldDuration = 5f;
        /// <summary>
        /// Maps a unit to its shield object. When that unit's shield effect ends, OnEffectRemoved
        /// destroys the stored object and removes the key.
        /// </summary>
        private Dictionary<UnitEntity, GameObject> _activeGuardiaShields = new Dictionary<UnitEntity, GameObject>();

        // ─── Lifecycle ────────────────────────────────────────────

        private void Awake()
        {
            // A second instance destroys its whole GameObject and returns before touching
            // Instance, so the first instance to register keeps the role.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Subscribing here rather than in Awake lets managers loaded with the scene assign their
        /// Instance in their own Awake first. A manager that is still null at this point is skipped
        /// and is not subscribed later.
        /// </summary>
        private void Start()
        {
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnCombatStarted    += OnCombatStarted;
                BattleEventBus.Instance.OnEntityKilled     += OnEntityKilled;
                BattleEventBus.Instance.OnEvolutionComplete += OnEvolutionComplete;
            }
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnBattleEnded   += OnBattleEnded;
                GameLoopManager.Instance.OnPhaseChanged  += OnPhaseChanged;
            }
            if (CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.OnRoundIncomeProcessed += OnRoundIncomeProcessed;
            }
            if (StatusEffectSystem.Instance != null)
            {
                StatusEffectSystem.Instance.OnEffectRemoved += OnEffectRemoved;
            }
        }

        private void OnDestroy()
        {
            // The static reference is cleared only when it points to this object, so destroying a
            // rejected duplicate does not unregister the live controller.
            if (Instance == this) Instance = null;

            // Unsubscribing stops longer-lived managers from invoking handlers on a destroyed
            // controller.
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnCombatStarted    -= OnCombatStarted;
                BattleEventBus.Instance.OnEntityKilled     -= OnEntityKilled;
                BattleEventBus.Instance.OnEvolutionComplete -= OnEvolutionComplete;
            }
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnBattleEnded  -= OnBattleEnded;
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }
            if (CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.OnRoundIncomeProcessed -= OnRoundIncomeProcessed;
            }
            if (StatusEffectSystem.Instance != null)
            {
                StatusEffectSystem.Instance.OnEffectRemoved -= OnEffectRemoved;
            }
        }

        // ─── Event Handlers ───────────────────────────────────────

        private void OnEntityKilled(GameObject killer, GameObject victim)
        {
            // Only the player's advisor reacts to kills, so an opponent's Ronin has no effect
            // through this handler.
            if (PlayerAdvisor == null) return;

            if (PlayerAdvisor.Type == AdvisorType.Ronin && victim != null)
            {
                UnitEntity victimUnit = victim.GetComponent<UnitEntity>();
                // The passive triggers when a player unit dies, not when the player scores a kill.
                if (victimUnit != null && victimUnit.Team == Team.Player)
                {
                    ApplyRoninPassive(victimUnit);
                }
            }
        }

        private void OnEvolutionComplete(EvolutionEventData data)
        {
            // Only forward evolutions count. An event whose ToStage is equal to or lower than
            // FromStage grants nothing.
            if (data.ToStage <= data.FromStage) return;
            if (PlayerAdvisor == null) return;

            if (PlayerAdvisor.Type == AdvisorType.Pesquisadora && data.Unit != null && data.Unit.Team == Team.Player)
            {
                ApplyPesquisadoraPassive(data.Unit);
            }
        }

        private void OnEffectRemoved(UnitEntity unit, IStatusEffect effect)
        {
            // Only the end of the Guardiã shield is handled here; every other removed effect is
            // ignored.
            if (effect != null && effect.EffectId == "guardia_shield")
            {
                if (_activeGuardiaShields.TryGetValue(unit, out var shieldVFX))
                {
                    if (shieldVFX != null)
                    {
                        Destroy(shieldVFX);
                    }
                    _activeGuardiaShields.Remove(unit);
                }
                
                // Remove visual tint
                var visualController = unit.GetComponentInChildren<Forge.View.Animation.UnitVisualController>();
                // The tint cleared here is the one ApplyGuardiaPassive sets on each ally together
                // with the shield.
                if (visualController != null)
                {
                    visualController.ClearStatusTint();
                }
            }
        }

        // ─── Helpers ──────────────────────────────────────────────

        private AdvisorSO PlayerAdvisor => AdvisorManager.Instance?.CurrentAdvisor;

        /// <summary>
        /// Stored stack count. It leaves out a battle result still waiting for the next Setup
        /// phase, which GetEffectiveStacks includes.
        /// </summary>
        public int EstrategistaStacks => _estrategistaStacks;

        /// <summary>Retorna true se a Guerreira ainda pode ser usada nesta batalha.</summary>
        public bool GuerreiraAvailable => !_playerGuerreiraUsedThisBattle;

        /// <summary>Restaura stacks diretamente.</summary>
        public void RestoreStacks(int stacks)
        {
            // Negative input is raised to zero. No upper cap is applied here, while the Setup
            // update in OnPhaseChanged does apply one.
            _estrategistaStacks = Mathf.Max(0, stacks);
        }

        /// <summary>Retorna stacks efetivos considerando o resultado da batalha ainda não processado.</summary>
        public int GetEffectiveStacks()
        {
            // With no pending result, the stored count is already current.
            if (!_estrategistaPendingResult.HasValue) return _estrategistaStacks;

            // PassiveValues[0] is the stack cap, with a default of 5 when the advisor or its
            // values are missing. This is the same cap that OnPhaseChanged uses.
            int maxStacks = PlayerAdvisor?.PassiveValues?.Length > 0
                ? (int)PlayerAdvisor.PassiveValues[0] : 5;

            // Previews the Setup update without changing any state. For example, 5 stacks with a
            // cap of 5 and a pending win still returns 5, and a pending loss at 0 stacks returns
            // 0.
            if (_estrategistaPendingResult.Value)
                return Mathf.Min(_estrategistaStacks + 1, maxStacks);
            else
                return Mathf.Max(_estrategistaStacks - 1, 0);
        }

        // ─── Combat Started ───────────────────────────────────────

        // Reset de flags: Guerreira atua 1x por batalha para ambos os lados
        private void OnCombatStarted()
        {
            // The flags are reset before any passive runs, so every battle starts with one
            // interception available per side.
            _playerGuerreiraUsedThisBattle = false;
            _enemyGuerreiraUsedThisBattle = false;

            if (PlayerAdvisor != null)
            {
                ApplyCombatPassive(PlayerAdvisor, Team.Player);
            }

            // Opponent passives only apply in honor or ranked modes, where the opponent run
            // carries its own advisor. In other modes, enemies get no advisor effect when combat
            // starts.
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked)
            {
                var opponentRun = GhostArmyManager.Instance?.CurrentOpponent;
                var opponentAdvisor = opponentRun?.ActiveAdvisor;
                if (opponentAdvisor != null)
                {
                    ApplyCombatPassive(opponentAdvisor, Team.Enemy);
                }
            }
        }

        /// <summary>
        /// Only four advisor types have a combat-start effect. Any other type falls through the
        /// switch and does nothing here.
        /// </summary>
        private void ApplyCombatPassive(AdvisorSO advisor, Team ownerTeam)
        {
            if (advisor == null) return;

            switch (advisor.Type)
            {
                case AdvisorType.Estrategista:
                    ApplyEstrategistaPassive(advisor, ownerTeam);
                    break;
                case AdvisorType.Guardia:
                    ApplyGuardiaPassive(advisor, ownerTeam);
                    break;
                case AdvisorType.Soberana:
                    ApplySoberanaPassive(advisor, ownerTeam);
                    break;
                case AdvisorType.Prodigio:
                    ApplyProdigioPassive(advisor, ownerTeam);
                    break;
            }
        }

        // ─── Battle Ended ─────────────────────────────────────────

        private void OnBattleEnded(bool playerWon)
        {
            if (PlayerAdvisor == null) return;

            // Estrategista: guardar resultado pendente — processado no Setup da próxima wave
            if (PlayerAdvisor.Type == AdvisorType.Estrategista)
            {
                // Storing the result instead of changing stacks now makes the count change during
                // Setup, when the player can see it. A second battle end before Setup overwrites
                // the earlier result.
                _estrategistaPendingResult = playerWon;
            }

            // Sabio: coletar sobreviventes para aplicar bônus no Setup da próxima wave (visível ao player)
            if (PlayerAdvisor.Type == AdvisorType.Sabio && playerWon && BattleManager.Instance != null)
            {
                // Only a win collects survivors. The list is replaced rather than appended, so it
                // holds the living player units from the latest win only.
                _sabioPendingSurvivors = BattleManager.Instance.GetAllUnits()
                    .Where(u => u != null && !u.IsDead && u.Team == Team.Player)
                    .ToList();
            }
        }

        // ─── Phase Changed ────────────────────────────────────────

        private void OnPhaseChanged(GamePhase phase)
        {
            // Reseta o override de juros, exceto com o Comerciante ativo (ApplyComerciatePassive define o valor correto)
            if (phase == GamePhase.Shopping && CurrencyManager.Instance != null)
            {
                // For any advisor other than Comerciante, entering Shopping writes -1 into
                // MaxInterestOverride, which replaces the value ApplyComerciatePassive sets.
                if (PlayerAdvisor == null || PlayerAdvisor.Type != AdvisorType.Comerciante)
                    CurrencyManager.Instance.MaxInterestOverride = -1;
            }

            // ─── Deferimento: aplicar bônus do resultado anterior de batalha no Setup ───────
            if (phase == GamePhase.Setup)
            {
                // Estrategista: processar resultado anterior e notificar o player
                if (_estrategistaPendingResult.HasValue)
                {
                    bool won = _estrategistaPendingResult.Value;
                    // The pending result is cleared before it is applied, so each battle result
                    // changes the stacks at most once.
                    _estrategistaPendingResult = null;

                    int oldStacks = _estrategistaStacks;
                    // Example: 2 stacks with cap 5 and a pending loss become 1. A pending win at 5
                    // stacks leaves the count at 5, so no feedback is shown.
                    int maxStacks = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 0
                        ? (int)PlayerAdvisor.PassiveValues[0] : 5;

                    if (won)
                        _estrategistaStacks = Mathf.Min(_estrategistaStacks + 1, maxStacks);
                    else
                        _estrategistaStacks = Mathf.Max(_estrategistaStacks - 1, 0);

                    // Feedback só quando houve mudança real de stacks
                    if (_estrategistaStacks != oldStacks)
                    {
                        // Feedback appears at the bench focus point when one exists, otherwise at
                        // the world origin.
                        Vector3 estrategistaPos = GameLoopManager.Instance?.BenchFocusPoint != null
                            ? GameLoopManager.Instance.BenchFocusPoint.position : Vector3.zero;
                        ShowAdvisorFeedback(estrategistaPos, PlayerAdvisor);
                        string sign = won ? "+1" : "-1";
                        // The localized message takes the passive description and the signed
                        // change as its arguments.
                        string feedbackMsg = LocalizationExtensions.Loc("ui_advisor_feedback_estrategista_stack",
                            new object[] { PlayerAdvisor.LocalizedPassiveDescription, sign });
                        NotifyPassive(feedbackMsg, PlayerAdvisor);
                    }
                }

                // Sabio: aplicar bônus de ATK nos sobreviventes (já visíveis ao player no Setup)
                if (_sabioPendingSurvivors.Count > 0)
                {
                    // Survivors are processed and then cleared, so the bonus from a win is granted
                    // only once.
                    ApplySabioPassive(_sabioPendingSurvivors);
                    _sabioPendingSurvivors.Clear();
                }
            }
        }

        // ─── Round Income ──────────────────────────────────────────


        private void OnRoundIncomeProcessed()
        {
            if (PlayerAdvisor == null) return;

            if (PlayerAdvisor.Type == AdvisorType.Comerciante)
            {
                // This runs every time round income is processed, so the free reroll counter grows
                // by one each round while Comerciante is active.
                ApplyComerciatePassive();
            }
        }

        // ─── Passive: ESTRATEGISTA ────────────────────────────────

        private void ApplyEstrategistaPassive(AdvisorSO advisor, Team ownerTeam)
        {
            int stacks = _estrategistaStacks;
            // PassiveValues[0] caps the stacks (default 5). PassiveValues[1] is a percentage of
            // current HP (default 10, which becomes 0.1).
            int maxStacks = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 0
                ? (int)advisor.PassiveValues[0] : 5;
            float hpPercent = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 1
                ? advisor.PassiveValues[1] / 100f : 0.1f;

            // Inimigo: stacks proporcionais à wave
            if (ownerTeam == Team.Enemy && GameLoopManager.Instance != null)
            {
                // For an opponent, the player's stack count is not used; stacks follow the wave
                // instead. Wave 7 gives 7/3 = 2, while waves 1 and 2 give 0, which is raised to 1.
                // The result is then capped by the maximum.
                stacks = Mathf.Max(1, GameLoopManager.Instance.CurrentWave / 3);
                stacks = Mathf.Min(stacks, maxStacks);
            }

            // A player with zero stacks gets no effect.
            if (stacks <= 0) return;

            // Aplicar nas unidades adversárias com mais HP
            if (BattleManager.Instance == null) return;

            Team targetTeam = ownerTeam == Team.Player ? Team.Enemy : Team.Player;
            // The number of stacks sets how many opposing units are hit, starting with those that
            // have the most current HP. If there are fewer units than stacks, all of them are hit.
            List<UnitEntity> targets = BattleManager.Instance.GetAllUnits()
                .Where(u => u != null && !u.IsDead && u.Team == targetTeam)
                .OrderByDescending(u => u.CurrentHealth)
                .Take(stacks)
                .ToList();

            if (targets.Count == 0) return;

            // The targets' centroid places the feedback 2 units above the group.
            Vector3 centroid = Vector3.zero;
            foreach (var target in targets)
                centroid += target.transform.position;
            centroid /= targets.Count;

            ShowAdvisorFeedback(centroid + Vector3.up * 2f, advisor);

            foreach (var target in targets)
            {
                float hpSteal = target.CurrentHealth * hpPercent;
                // The loss is a share of current HP, not max HP, and a unit is never taken below 1
                // HP, so this passive cannot kill. For example, 800 HP at 10% becomes 720.
                float newHealth = Mathf.Max(1f, target.CurrentHealth - hpSteal);
                target.SetCurrentHealthDirect(newHealth);

                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnPermanentBuffText(
                        $"-{(hpPercent * 100):0}% HP",
                        target.transform.position + Vector3.up * 1.5f,
                        advisor != null ? advisor.ThemeColor : Color.red
                    );
                }
            }

            // Only the player's side raises OnPassiveActivated. Opponent activations show the
            // visual feedback only.
            if (ownerTeam == Team.Player)
            {
                string msg = LocalizationExtensions.Loc("ui_advisor_feedback_estrategista_hp",
                    new object[] { advisor.LocalizedPassiveDescription, (hpPercent * 100).ToString("0") });
                NotifyPassive(msg, advisor);
            }
        }

        // ─── Passive: GUERREIRA (Intercepta morte) ────────────────

        /// <summary>
        /// Chamado pelo BattleManager antes de processar a morte de uma unidade.
        /// Se a Guerreira da equipe dona da vítima estiver ativa e não tiver sido usada,
        /// restaura parte do HP da unidade e aplica o debuff Spectre.
        /// </summary>
        public bool TryInterceptDeath(UnitEntity victimUnit)
        {
            // Returning true means the unit was revived and the caller should not process the
            // death. Returning false means the death proceeds normally.
            if (victimUnit == null) return false;

            bool isEnemy = victimUnit.Team == Team.Enemy;
            AdvisorSO ownerAdvisor = null;

            // An enemy unit only has an owning advisor in honor or ranked modes. Otherwise
            // ownerAdvisor stays null and the method returns false.
            if (isEnemy)
            {
                if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked)
                {
                    ownerAdvisor = GhostArmyManager.Instance?.CurrentOpponent?.ActiveAdvisor;
                }
            }
            else
            {
                ownerAdvisor = PlayerAdvisor;
            }

            if (ownerAdvisor == null || ownerAdvisor.Type != AdvisorType.Guerreira) return false;

            // Verificar se já foi usada nesta batalha
            if (isEnemy)
            {
                // The flag is set before any healing happens. A second lethal hit on the same side
                // in the same battle then returns false, even when it hits a different unit.
                if (_enemyGuerreiraUsedThisBattle) return false;
                _enemyGuerreiraUsedThisBattle = true;
            }
            else
            {
                if (_playerGuerreiraUsedThisBattle) return false;
                _playerGuerreiraUsedThisBattle = true;
            }

            int sealsLost = 0;
            if (isEnemy)
            {
                int currentWave = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 1;
                // For the opponent, seals lost are estimated from the wave, capped at MAX_SEALS.
                // For example, wave 9 gives 9/2 = 4.
                sealsLost = Mathf.Min(MAX_SEALS, currentWave / 2);
            }
            else
            {
                // Without a HonorSystem, the player is treated as holding all seals, so sealsLost
                // is 0.
                int playerSeals = Forge.Core.Systems.GameState.HonorSystem.Instance != null ? Forge.Core.Systems.GameState.HonorSystem.Instance.CurrentSeals : MAX_SEALS;
                sealsLost = MAX_SEALS - playerSeals;
            }

            // PassiveValues holds percentages. Index [0] is the attack reduction of the debuff
            // (default 50), [1] is the base heal share (default 30), and [2] is the extra share
            // for each lost seal (default 3).
            float baseDebuffChance = ownerAdvisor.PassiveValues != null && ownerAdvisor.PassiveValues.Length > 0
                ? ownerAdvisor.PassiveValues[0] / 100f : 0.5f;
            float baseHealthChance = ownerAdvisor.PassiveValues != null && ownerAdvisor.PassiveValues.Length > 1
                ? ownerAdvisor.PassiveValues[1] / 100f : 0.3f;
            float healthChancePerSeal = ownerAdvisor.PassiveValues != null && ownerAdvisor.PassiveValues.Length > 2
                ? ownerAdvisor.PassiveValues[2] / 100f : 0.03f;

            // Example with the defaults and 4 seals lost: 0.3 + 4 × 0.03 = 0.42, so a unit with
            // 1000 MaxHealth is set to 420 HP.
            float healthChance = baseHealthChance + (sealsLost * healthChancePerSeal);

            // Porcentagem aplicada diretamente ao MaxHealth
            float healthToRestore = victimUnit.MaxHealth * healthChance;
            // HP is assigned directly as a share of MaxHealth rather than added to the unit's
            // current value.
            victimUnit.SetCurrentHealthDirect(healthToRestore);

            if (StatusEffectSystem.Instance != null)
            {
                var spectreDebuff = new StatModifierStatusEffect(
                    "guerreira_spectre_debuff",
                    "ui_advisor_status_spectre",
                    -1f,
                    false,
                    new StatModData[] { new StatModData { Stat = Forge.Core.Enums.StatType.Attack, Value = -baseDebuffChance } }
                );
                // The debuff value is the negative of the [0] share, which is -0.5 attack with the
                // default.
                StatusEffectSystem.Instance.ApplyEffect(victimUnit, spectreDebuff);
            }

            var visualController = victimUnit.GetComponentInChildren<Forge.View.Animation.UnitVisualController>();
            if (visualController != null)
            {
                visualController.ApplyGhostEffect();
            }

            // Feedback para o jogador (se for a Guerreira do inimigo, avisamos visualmente, mas não no log escrito de passiva global, pois é inimigo)
            ShowAdvisorFeedback(victimUnit.transform.position, ownerAdvisor);

            // When the opponent's Guerreira intercepts, feedback still appears over the unit but
            // OnPassiveActivated is not raised.
            if (!isEnemy)
            {
                string msg = LocalizationExtensions.Loc("ui_advisor_feedback_guerreira",
                    new object[] { ownerAdvisor.LocalizedPassiveDescription });
                NotifyPassive(msg, ownerAdvisor);
            }
            return true;
        }

        // ─── Passive: GUARDIÃ ─────────────────────────────────────

        private void ApplyGuardiaPassive(AdvisorSO advisor, Team ownerTeam)
        {
            bool isEnemy = ownerTeam == Team.Enemy;
            int sealsLost = 0;
            // PassiveValues[0] is the seal threshold (default 8). PassiveValues[1] is the evasion
            // per lost seal, in percent (default 2).
            int threshold = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 0
                ? (int)advisor.PassiveValues[0] : 8;
            float bonusPerSeal = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 1
                ? advisor.PassiveValues[1] / 100f : 0.02f;

            if (isEnemy)
            {
                int currentWave = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 1;
                // The opponent's Guardiã only activates from wave 6 onward. For example, wave 9
                // gives (9 - 5) / 2 = 2 seals lost.
                if (currentWave < 6) return; 
                
                sealsLost = Mathf.Min(MAX_SEALS, (currentWave - 5) / 2);
            }
            else
            {
                if (Forge.Core.Systems.GameState.HonorSystem.Instance == null) return;
                int playerSeals = Forge.Core.Systems.GameState.HonorSystem.Instance.CurrentSeals;
                // The player's passive activates only at or below the threshold. With 7 seals and
                // a threshold of 8, 3 seals are lost, which gives 0.06 evasion at the default
                // rate. With all 10 seals, sealsLost is 0, so the evasion value is 0 but the
                // shield is still granted.
                if (playerSeals > threshold) return;
                sealsLost = MAX_SEALS - playerSeals;
            }

            if (BattleManager.Instance == null || StatusEffectSystem.Instance == null) return;

            float evasionBonus = sealsLost * bonusPerSeal;

            var allyUnits = BattleManager.Instance.GetAllUnits()
                .Where(u => u != null && !u.IsDead && u.Team == ownerTeam).ToList();

            if (allyUnits.Count == 0) return;

            foreach (var ally in allyUnits)
            {
                // The shield amount is five times the unit's MaxHealth. For example, 200 MaxHealth
                // gives a 1000-point shield that lasts for the configured duration.
                float shieldAmount = ally.MaxHealth * 5f;

                // Escudo de HP — duração ajustável via Inspector
                var shield = new ShieldStatusEffect(
                    "guardia_shield",
                    "ui_advisor_status_shield",
                    _guardiaShieldDuration,
                    shieldAmount
                );
                // This effect id is the one OnEffectRemoved checks, so the tint is cleared when
                // this shield ends.
                StatusEffectSystem.Instance.ApplyEffect(ally, shield);

                // Buff de evasão — permanente enquanto em batalha
                var evasionBuff = new StatModifierStatusEffect(
                    "guardia_dodge_buff",
                    "ui_advisor_status_evasion",
                    -1f,
                    true,
                    new StatModData[] { new StatModData { Stat = Forge.Core.Enums.StatType.DodgeChance, Value = evasionBonus } }
                );
                StatusEffectSystem.Instance.ApplyEffect(ally, evasionBuff);

                var visualController = ally.GetComponentInChildren<Forge.View.Animation.UnitVisualController>();
                if (visualController != null)
                {
                    // Translucent blue tint; it stays until the shield effect is removed.
                    visualController.SetStatusTint(new UnityEngine.Color(0.3f, 0.7f, 1f, 0.3f));
                }

                if (FloatingTextManager.Instance != null)
                {
                    string shieldMsg = LocalizationExtensions.Loc("ui_advisor_shield_buff", new object[] { shieldAmount.ToString("0") });
                    FloatingTextManager.Instance.SpawnPermanentBuffText(
                        shieldMsg,
                        ally.transform.position + Vector3.up * 1.5f,
                        advisor != null ? advisor.ThemeColor : new Color(0.3f, 0.7f, 1f)
                    );
                }
            }

            // VFX central nos aliados
            Vector3 guardiaCentroid = Vector3.zero;
            foreach (var a in allyUnits) guardiaCentroid += a.transform.position;
            guardiaCentroid /= allyUnits.Count;

            ShowAdvisorFeedback(guardiaCentroid + Vector3.up * 2f, advisor);

            // Only the player's Guardiã raises OnPassiveActivated.
            if (!isEnemy)
            {
                string msg = LocalizationExtensions.Loc("ui_advisor_feedback_guardia",
                    new object[] { advisor.LocalizedPassiveDescription, (evasionBonus * 100).ToString("0") });
                NotifyPassive(msg, advisor);
            }
        }

        // ─── Passive: COMERCIANTE ─────────────────────────────────

        private void ApplyComerciatePassive()
        {
            if (CurrencyManager.Instance == null) return;

            // PassiveValues[0] becomes the interest cap, with a default of 6.
            int maxInterest = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 0
                ? (int)PlayerAdvisor.PassiveValues[0] : 6;

            // This value is replaced with -1 when the next Shopping phase starts, unless
            // Comerciante is still the player's advisor at that point.
            CurrencyManager.Instance.MaxInterestOverride = maxInterest;
            // Each call adds one free reroll to the counter held by CurrencyManager.
            CurrencyManager.Instance.FreeRerollsFromPassives++;

            string msg = LocalizationExtensions.Loc("ui_advisor_feedback_comerciante",
                new object[] { PlayerAdvisor.LocalizedPassiveDescription });
            NotifyPassive(msg, PlayerAdvisor);
        }

        // ─── Passive: SABIO ────────────────────────────────────────

        private void ApplySabioPassive(List<UnitEntity> survivors)
        {
            // PassiveValues[0] is the attack share granted per win (default 3). PassiveValues[1]
            // is the cap on the total accumulated bonus (default 30).
            float atkPercent = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 0
                ? PlayerAdvisor.PassiveValues[0] / 100f : 0.03f;
            float maxBonus = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 1
                ? PlayerAdvisor.PassiveValues[1] / 100f : 0.30f;
            int appliedCount = 0;

            foreach (var unit in survivors)
            {
                if (unit == null) continue;

                // A tracker is added on demand, so a unit with no earlier permanent bonus can
                // still receive one.
                var tracker = unit.GetComponent<PermanentStatTracker>();
                if (tracker == null)
                {
                    tracker = unit.gameObject.AddComponent<PermanentStatTracker>();
                }

                // Passar maxBonus ao TryAddBonus — o tracker faz o cap internamente do total acumulado
                if (tracker.TryAddBonus(Forge.Core.Abilities.PermanentStatType.Attack, atkPercent, maxBonus))
                {
                    // Only units whose bonus was accepted are counted. A unit that TryAddBonus
                    // refuses shows no text and plays no effect.
                    appliedCount++;

                    // The floating text shows both the gain and the new total, for example 3 and
                    // 12 after four accepted wins at the default rate.
                    float currentBonus = tracker.GetTotalBonus(Forge.Core.Abilities.PermanentStatType.Attack);
                    if (FloatingTextManager.Instance != null)
                    {
                        string atkMsg = LocalizationExtensions.Loc("ui_advisor_atk_buff",
                            new object[] { (atkPercent * 100).ToString("0"), (currentBonus * 100).ToString("0") });
                        FloatingTextManager.Instance.SpawnPermanentBuffText(
                            atkMsg,
                            unit.transform.position + Vector3.up * 1.5f,
                            PlayerAdvisor != null ? PlayerAdvisor.ThemeColor : Color.green
                        );
                    }

                    if (VFXManager.Instance != null)
                    {
                        VFXManager.Instance.PlayEvolutionEffect(unit.transform.position, EvolutionStage.Child, ElementType.None);
                    }
                }
            }

            // A single global feedback is shown for the whole batch, and only when at least one
            // unit gained a bonus.
            if (appliedCount > 0)
            {
                Vector3 sabioPos = GameLoopManager.Instance?.BenchFocusPoint != null
                    ? GameLoopManager.Instance.BenchFocusPoint.position : Vector3.zero;
                ShowAdvisorFeedback(sabioPos, PlayerAdvisor);

                string msg = LocalizationExtensions.Loc("ui_advisor_feedback_sabio",
                    new object[] { PlayerAdvisor.LocalizedPassiveDescription, (atkPercent * 100).ToString("0") });
                NotifyPassive(msg, PlayerAdvisor);
            }
        }

        // ─── Passive: PESQUISADORA ────────────────────────────────

        private void ApplyPesquisadoraPassive(UnitEntity unit)
        {
            // +1 gold imediato ao evoluir
            if (CurrencyManager.Instance != null)
            {
                // The gold is granted before the attack bonus and whether or not the bonus is
                // accepted.
                CurrencyManager.Instance.AddGold(1);
            }

            // +ATK via PermanentStatTracker
            float atkPercent = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 0
                ? PlayerAdvisor.PassiveValues[0] / 100f : 0.1f;
            // The defaults are 10% attack per evolution, capped at a 50% total.
            float maxBonusValue = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 1
                ? PlayerAdvisor.PassiveValues[1] / 100f : 0.5f;
            var tracker = unit.GetComponent<PermanentStatTracker>();
            if (tracker == null)
            {
                tracker = unit.gameObject.AddComponent<PermanentStatTracker>();
            }

            // When TryAddBonus declines, no floating text, feedback or event follows.
            if (tracker.TryAddBonus(Forge.Core.Abilities.PermanentStatType.Attack, atkPercent, maxBonusValue))
            {
                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnPermanentBuffText(
                        "+" + (atkPercent * 100).ToString("0") + "% ATK",
                        unit.transform.position + Vector3.up * 1.5f,
                        PlayerAdvisor != null ? PlayerAdvisor.ThemeColor : Color.green
                    );
                }

                ShowAdvisorFeedback(unit.transform.position, PlayerAdvisor);

                string msg = LocalizationExtensions.Loc("ui_advisor_feedback_pesquisadora",
                    new object[] { PlayerAdvisor.LocalizedPassiveDescription });
                NotifyPassive(msg, PlayerAdvisor);
            }
        }

        // ─── Passive: RONIN ──────────────────────────────────────

        private void ApplyRoninPassive(UnitEntity victim)
        {
            if (BattleManager.Instance == null) return;

            var allies = BattleManager.Instance.GetAllUnits()
                .Where(u => u != null && !u.IsDead && u.Team == Team.Player)
                .ToList();

            if (allies.Count == 0) return;

            // PassiveValues[0] is the heal share of MaxHealth (default 20). PassiveValues[1] is
            // the attack buff (default 15).
            float healPercent = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 0
                ? PlayerAdvisor.PassiveValues[0] / 100f : 0.2f;
            float atkPercent = PlayerAdvisor != null && PlayerAdvisor.PassiveValues != null && PlayerAdvisor.PassiveValues.Length > 1
                ? PlayerAdvisor.PassiveValues[1] / 100f : 0.15f;

            // Encontrar o aliado mais próximo da posição da vítima
            UnitEntity closest = allies.OrderBy(u => Vector3.Distance(u.transform.position, victim.transform.position)).FirstOrDefault();

            // The heal is based on the nearest ally's MaxHealth; for example, 1000 MaxHealth at
            // 20% heals 200.
            if (closest != null)
            {
                // Cura
                closest.Heal(closest.MaxHealth * healPercent);

                // Buff de ATK
                var furyBuff = new StatModifierStatusEffect(
                    "ronin_fury_atk",
                    "ui_advisor_status_fury",
                    -1f, // Permanente na batalha
                    false,
                    new StatModData[] { new StatModData { Stat = Forge.Core.Enums.StatType.Attack, Value = atkPercent } }
                );

                // Each time a player unit dies, a new attack buff is applied to whichever living
                // ally is nearest to it.
                StatusEffectSystem.Instance.ApplyEffect(closest, furyBuff);

                // Visual feedback
                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnPermanentBuffText(
                        "+" + (atkPercent * 100).ToString("0") + "% ATK",
                        closest.transform.position + Vector3.up * 1.5f,
                        PlayerAdvisor.ThemeColor
                    );
                }

                ShowAdvisorFeedback(closest.transform.position, PlayerAdvisor);

                string msg = LocalizationExtensions.Loc("ui_advisor_feedback_ronin",
                    new object[] { PlayerAdvisor.LocalizedPassiveDescription });
                NotifyPassive(msg, PlayerAdvisor);
            }
        }
        // ─── Passive: SOBERANA ────────────────────────────────────

        private void ApplySoberanaPassive(AdvisorSO advisor, Team ownerTeam)
        {
            if (CurrencyManager.Instance == null || BattleManager.Instance == null) return;

            // Apenas no lado do jogador
            if (ownerTeam != Team.Player) return;

            int gold = CurrencyManager.Instance.CurrentGold;
            // With zero or negative gold, the passive has no effect.
            if (gold <= 0) return;

            // PassiveValues[0] is the slow per gold, in percent (default 1). PassiveValues[1] is
            // the cap (default 40). For example, 25 gold gives 0.25, and 60 gold gives 0.6, which
            // is capped at 0.4.
            float goldBonusPerDebuff = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 0
                ? advisor.PassiveValues[0] / 100f : 0.01f;
            float maxSlowPercent = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 1
                ? advisor.PassiveValues[1] / 100f : 0.40f;

            // Debuff proporcional ao gold atual, limitado pelo cap
            float totalSlowPercent = Mathf.Min(gold * goldBonusPerDebuff, maxSlowPercent);

            var enemies = BattleManager.Instance.GetAllUnits()
                .Where(u => u != null && !u.IsDead && u.Team == Team.Enemy).ToList();

            // Every living enemy receives the same slow value.
            foreach (var enemy in enemies)
            {
                var slow = new StatModifierStatusEffect(
                    "soberana_speed_debuff",
                    "ui_advisor_status_slow",
                    -1f, // Permanente durante a batalha
                    false,
                    new StatModData[] { new StatModData { Stat = Forge.Core.Enums.StatType.Speed, Value = -totalSlowPercent } }
                );
                StatusEffectSystem.Instance.ApplyEffect(enemy, slow);
            }

            // Feedback central para a passiva da Soberana
            if (enemies.Count > 0)
            {
                Vector3 soberanaCentroid = Vector3.zero;
                foreach (var e in enemies) soberanaCentroid += e.transform.position;
                soberanaCentroid /= enemies.Count;
                ShowAdvisorFeedback(soberanaCentroid + Vector3.up * 2f, advisor);

                string msg = LocalizationExtensions.Loc("ui_advisor_feedback_soberana",
                    new object[] { advisor.LocalizedPassiveDescription });
                NotifyPassive(msg, advisor);
            }
        }
        // ─── Passive: PRODÍGIO ────────────────────────────────────

        private void ApplyProdigioPassive(AdvisorSO advisor, Team ownerTeam)
        {
            if (BattleManager.Instance == null) return;

            // The target is the unit with the highest calculated attack on the side opposite
            // ownerTeam, so an opponent's Prodígio targets one of the player's units.
            Team targetTeam = ownerTeam == Team.Player ? Team.Enemy : Team.Player;

            // Encontrar a unidade inimiga com mais ATK
            UnitEntity topEnemy = BattleManager.Instance.GetAllUnits()
                .Where(u => u != null && !u.IsDead && u.Team == targetTeam)
                .OrderByDescending(u => u.GetCalculatedStat(Forge.Core.Enums.StatType.Attack))
                .FirstOrDefault();

            if (topEnemy != null)
            {
                // PassiveValues[0] is used directly as seconds (default 3), not divided by 100.
                // PassiveValues[1] is the defense reduction, in percent (default 100).
                float stunDur   = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 0 ? advisor.PassiveValues[0] : 3f;
                float defShredPercent = advisor != null && advisor.PassiveValues != null && advisor.PassiveValues.Length > 1
                    ? advisor.PassiveValues[1] / 100f : 1.0f;

                StatusEffectSystem.Instance.ApplyEffect(topEnemy, new CrowdControlStatusEffect(
                    "prodigio_stun", "ui_advisor_status_stun",
                    stunDur, CCType.Stun
                ));

                // The defense debuff uses the stun duration, so both effects last the same time.
                StatusEffectSystem.Instance.ApplyEffect(topEnemy, new StatModifierStatusEffect(
                    "prodigio_def_shred", "ui_advisor_status_defshred",
                    stunDur, false,
                    new StatModData[] { new StatModData { Stat = Forge.Core.Enums.StatType.Defense, Value = -defShredPercent } }
                ));

                // Feedback central para a passiva do Prodigio
                ShowAdvisorFeedback(topEnemy.transform.position, advisor);

                if (ownerTeam == Team.Player)
                {
                    string msg = LocalizationExtensions.Loc("ui_advisor_feedback_prodigio",
                        new object[] { advisor.LocalizedPassiveDescription });
                    NotifyPassive(msg, advisor);
                }
            }
        }

        // ─── Visual Feedback ──────────────────────────────────────

        private void ShowAdvisorFeedback(Vector3 position, AdvisorSO advisor)
        {
             // A null advisor produces no feedback, so callers can pass PlayerAdvisor without
             // checking it first.
             if (advisor == null) return;

            if (FloatingTextManager.Instance != null)
            {
                FloatingTextManager.Instance.SpawnAdvisorText(
                    advisor.LocalizedPassiveDescription,
                    position,
                    advisor.ThemeColor
                );
            }

            if (CameraJuice.Instance != null)
            {
                // Camera shake and a zoom punch accompany every passive activation.
                CameraJuice.Instance.AddTrauma(0.4f);
                CameraJuice.Instance.PunchZoom(1.5f);
            }

            if (VFXManager.Instance != null)
            {
                // The top-stage evolution effect is reused as the general passive flash at the
                // feedback position.
                VFXManager.Instance.PlayEvolutionEffect(position, EvolutionStage.Mega, ElementType.None);
            }
        }

        private void NotifyPassive(string description, AdvisorSO advisor)
        {
            if (advisor != null)
            {
                // Subscribers receive the advisor type and the localized message; nothing is
                // raised for a null advisor.
                OnPassiveActivated?.Invoke(advisor.Type, description);
            }
        }
    }
}
