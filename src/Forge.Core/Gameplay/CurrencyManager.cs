using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Systems.Lobby;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Synergy;
using Forge.Core.Localization;
using Forge.Core.Enums;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Gerencia o economy do JOGO (singleplayer).
    ///
    /// MODO LOBBY (ativo quando LobbyManager.Instance existe):
    /// - Delega gestão de ouro ao HumanPlayer
    /// - CurrentGold = LobbyManager.HumanPlayer.Gold
    /// - Sincroniza bidirecionalmente
    ///
    /// MODO SINGLEPLAYER (quando LobbyManager.Instance == null):
    /// - Mantém _currentGold próprio (backward compat)
    /// </summary>
    public class CurrencyManager : MonoBehaviour
    {
        [Header("═══ ECONOMY CONFIG ═══")]
        [SerializeField] private EconomyConfigSO _economyConfig;

        [Header("═══ FALLBACK CONFIG ═══")]
        [SerializeField] private int _startingGold = 10;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;
        [SerializeField, Tooltip("Loga o call stack completo de cada transação. Use para investigar gold inesperado.")]
        private bool _auditMode = true;

        public static CurrencyManager Instance { get; private set; }
        
        // Singleplayer legacy gold
        private int _currentGold;
        
        // Stats comuns
        private int _totalGoldEarned;
        private int _totalGoldSpent;
        
        // Modo Lobby
        private bool _isLobbyMode;
        
        // Round-income / streak state
        private int _lastIncomeWave = -1;
        private int _currentWinStreak;
        private int _currentLossStreak;

        /// <summary>
        /// Override de MaxInterest aplicado por passivas de team.
        /// -1 = sem override. >= 0 = limite efetivo de juros no próximo round.
        /// Resetado a -1 em ResetGold.
        /// </summary>
        public int MaxInterestOverride { get; set; } = -1;

        public int CurrentWinStreak => _currentWinStreak;
        public int CurrentLossStreak => _currentLossStreak;

        /// <summary>Wave em que a renda foi processada pela última vez. -1 = ainda não processada.</summary>
        public int LastIncomeWave => _lastIncomeWave;

        // Eventos
        public event Action<int> OnGoldChanged;
        public event Action<int, int> OnGoldTransaction;
        
        /// <summary>
        /// Dispara ao final do processamento da renda de round.
        /// </summary>
        public event Action OnRoundIncomeProcessed;
        
        // Singleplayer gold
        public int CurrentGold 
        {
            get
            {
                if (_isLobbyMode)
                {
                    if (LobbyManager.Instance?.HumanPlayer != null)
                    {
                        return LobbyManager.Instance.HumanPlayer.Gold;
                    }
                }
                return _currentGold;
            }
        }
        
        public int TotalEarned => _totalGoldEarned;
        public int TotalSpent => _totalGoldSpent;
        
        public EconomyConfigSO Config => _economyConfig;
        
        #region Initialization
        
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
            _isLobbyMode = GameLoopManager.Instance?.IsLobbyMode ?? false;
            
            ResetGold();
            Log($"Inicializado | Modo Lobby: {_isLobbyMode} | Gold: {CurrentGold}");
            
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseTransitionStart += OnPhaseTransitionStart;
            }
        }
        
        private void OnDestroy()
        {
            // Safe unsubscribe: GameLoopManager may be destroyed before CurrencyManager
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseTransitionStart -= OnPhaseTransitionStart;
            }
        }
        
        private void OnEnable()
        {
            if (LobbyManager.Instance != null)
            {
                LobbyManager.Instance.OnPlayersInitialized += OnPlayersInitialized;
            }
        }

        private void OnDisable()
        {
            if (LobbyManager.Instance != null)
            {
                LobbyManager.Instance.OnPlayersInitialized -= OnPlayersInitialized;
            }
        }
        
        private void OnPlayersInitialized(List<PlayerData> players)
        {
            _isLobbyMode = true;
            
            var humanPlayer = LobbyManager.Instance?.HumanPlayer;
            if (humanPlayer == null) return;

            // Unsubscribe first to prevent double subscription
            humanPlayer.OnGoldChanged -= OnHumanGoldChanged;
            humanPlayer.OnGoldChanged += OnHumanGoldChanged;

            _currentGold = humanPlayer.Gold;
            OnGoldChanged?.Invoke(_currentGold);

            Log($"Sincronizado com PlayerData. Gold: {humanPlayer.Gold}");
        }
        
        private void OnHumanGoldChanged(int newGold)
        {
            _currentGold = newGold;
            OnGoldChanged?.Invoke(newGold);
        }
        
        private void OnPhaseTransitionStart(GamePhase oldPhase, GamePhase newPhase)
        {
            // REGRA DE OURO: Só adicionar gold DEPOIS que o combate/transição visual
            // termina, ANTES de abrir a loja. Qualquer transição PARA Shopping/Setup/Oracle
            // pode ser a primeira depois de um combate — a guarda _lastIncomeWave garante
            // que ProcessRoundIncome é no-op no wave já processado.
            if (newPhase == GamePhase.Shopping || newPhase == GamePhase.Setup ||
                newPhase == GamePhase.OracleEvent)
            {
                if (GameLoopManager.Instance != null)
                {
                    ProcessRoundIncome(GameLoopManager.Instance.CurrentWave);
                }
            }
        }
        
        #endregion
        
        #region Public API
        
        /// <summary>
        /// Verifica se o jogador tem gold suficiente.
        /// </summary>
        public bool HasEnough(int amount)
        {
            return CurrentGold >= amount;
        }
        
        /// <summary>
        /// Adiciona gold ao jogador.
        /// </summary>
        public void AddGold(int amount, string source = "")
        {
            if (amount <= 0) return;
            int oldGold = CurrentGold;

            if (_isLobbyMode)
            {
                if (LobbyManager.Instance?.HumanPlayer != null)
                {
                    LobbyManager.Instance.HumanPlayer.AddGold(amount);
                }
                else
                {
                    _currentGold += amount;
                }
            }
            else
            {
                _currentGold += amount;
            }

            _totalGoldEarned += amount;
            RecordTransaction(amount, source);

            Log($"+{amount}g ({source}) | Total: {CurrentGold}");
            NotifyChange(oldGold);
        }
        
        /// <summary>
        /// Tenta gastar gold. Retorna false se não tiver suficiente.
        /// </summary>
        public bool SpendGold(int amount, string reason = "")
        {
            if (!HasEnough(amount))
            {
                return false;
            }

            int oldGold = CurrentGold;

            if (_isLobbyMode)
            {
                if (LobbyManager.Instance?.HumanPlayer != null)
                {
                    if (!LobbyManager.Instance.HumanPlayer.SpendGold(amount))
                        return false;
                }
                else
                {
                    _currentGold -= amount;
                }
            }
            else
            {
                _currentGold -= amount;
            }

            _totalGoldSpent += amount;
            RecordTransaction(-amount, reason);

            Log($"-{amount}g ({reason}) | Total: {CurrentGold}");
            NotifyChange(oldGold);
            return true;
        }
        
        public void ResetGold()
        {
            _lastIncomeWave = -1;
            _currentWinStreak = 0;
            _currentLossStreak = 0;
            MaxInterestOverride = -1;
            _transactionLog.Clear(); // Audit trail limpo a cada run

            // Prioridade: LobbyManager config > HonorEventSystem RunConfig > _startingGold
            int startingAmount = _startingGold;
            bool isHonorOrRanked = GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked;

            if (_isLobbyMode && LobbyManager.Instance != null && LobbyManager.Instance.Config != null)
            {
                startingAmount = LobbyManager.Instance.Config.StartingGold;
            }
            else if (isHonorOrRanked && HonorEventSystem.Instance != null && HonorEventSystem.Instance.RunConfig != null)
            {
                startingAmount = HonorEventSystem.Instance.RunConfig.StartingGold;
            }

            int oldGold = CurrentGold;
            _currentGold = startingAmount;
            _totalGoldEarned = startingAmount;
            _totalGoldSpent = 0;

            if (_isLobbyMode)
            {
                if (LobbyManager.Instance?.HumanPlayer != null)
                {
                    LobbyManager.Instance.HumanPlayer.SetGold(startingAmount);
                }
            }

            RecordTransaction(startingAmount, "Ouro Inicial");
            NotifyChange(oldGold);
        }
        
        /// <summary>
        /// Restaura o estado econômico em um load de save: gold, win/loss streaks e se
        /// a renda do round atual precisa ser (re)processada. Chame APÓS ResetGold() —
        /// ResetGold zera o streak e _lastIncomeWave, sobrescrevendo o save se chamado depois.
        /// </summary>
        public void RestoreEconomyState(int gold, int winStreak, int lossStreak, int lastIncomeWave = -1)
        {
            int oldGold = CurrentGold;

            _currentGold = gold;
            _currentWinStreak = winStreak;
            _currentLossStreak = lossStreak;
            _lastIncomeWave = lastIncomeWave;

            if (_isLobbyMode && LobbyManager.Instance?.HumanPlayer != null)
            {
                LobbyManager.Instance.HumanPlayer.SetGold(gold);
            }

            RecordTransaction(gold - oldGold, "Restore Economy");
            NotifyChange(oldGold);
        }

        // ─── Shop / Reroll economy ───────────────────────────────────────────────

        /// <summary>
        /// Rerolls gratuitos restantes este round, vindos de passivas.
        /// Consumidos por SpendReroll antes do gold. Resetados em ProcessRoundIncome.
        /// </summary>
        public int FreeRerollsFromPassives { get; set; }

        public int GetRerollCost()
        {
            if (FreeRerollsFromPassives > 0) return 0;
            if (_economyConfig == null) return 2;
            return _economyConfig.BaseRerollCost;
        }

        public bool SpendReroll()
        {
            int cost = GetRerollCost();
            if (!HasEnough(cost)) return false;
            if (cost == 0)
            {
                FreeRerollsFromPassives--;
                RecordTransaction(0, "Reroll Grátis (Comerciante)");
                Log($"-0g (Reroll Grátis) | Total: {CurrentGold}");
                return true;
            }
            return SpendGold(cost, "Reroll");
        }

        /// <summary>
        /// Processa renda de round: base income + synergy + interest.
        /// </summary>
        public void ProcessRoundIncome(int currentWave)
        {
            if (_isLobbyMode) return;
            if (_economyConfig == null) return;

            if (currentWave == _lastIncomeWave)
            {
                return;
            }
            _lastIncomeWave = currentWave;

            // Reset per-round free rerolls.
            FreeRerollsFromPassives = 0;

            // No wave 1 do modo honor, ninguém veio de um round anterior para receber renda.
            // O jogador começa com ouro completo (definido pelo ResetGold). Renda começa no wave 2.
            if (GameLoopManager.Instance != null
                && GameLoopManager.Instance.IsHonorOrRanked
                && currentWave == 1)
            {
                OnRoundIncomeProcessed?.Invoke();
                return;
            }

            // Renda base por round
            AddGold(_economyConfig.BaseIncome, "gold_source_salary".Loc());

            // Bonus fixo de sinergia.
            int synergyGold = TeamSynergySystem.Instance != null
                ? Mathf.RoundToInt(TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.GoldBonus))
                : 0;
            if (synergyGold > 0)
                AddGold(synergyGold, "gold_source_synergy".Loc());

            // Cap de juros: passiva pode sobrescrever via MaxInterestOverride.
            // -1 = sem override (usa config). >= 0 = override aplicado pelo hook de passiva.
            int effectiveMaxInterest = MaxInterestOverride >= 0
                ? MaxInterestOverride
                : _economyConfig.MaxInterest;

            // No modo honor, soma bônus de cap de juros das relíquias.
            bool isHonor = GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked;
            if (isHonor && HonorEventSystem.Instance != null)
            {
                effectiveMaxInterest += Mathf.RoundToInt(HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.BonusInterestCap));
            }

            // Juros: gold / threshold, limitado pelo cap, + bônus de synergy.
            int interestRateThreshold = _economyConfig.InterestRateThreshold;
            int interestAmount = Mathf.Min(CurrentGold / interestRateThreshold, effectiveMaxInterest);
            if (TeamSynergySystem.Instance != null)
            {
                int synergyInterestBonus = Mathf.RoundToInt(
                    TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.InterestBonus));
                interestAmount += synergyInterestBonus;
            }
            if (interestAmount > 0)
                AddGold(interestAmount, "gold_source_interest".Loc());

            // Chance de reroll gratuito do synergy.
            if (TeamSynergySystem.Instance != null)
            {
                float rerollChance = TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.ExtraRerollChance);
                if (rerollChance > 0f && UnityEngine.Random.value < rerollChance)
                    FreeRerollsFromPassives++;
            }

            OnRoundIncomeProcessed?.Invoke();
        }
        
        public void ProcessCombatResult(bool playerWon)
        {
            if (_isLobbyMode) return;
            if (_economyConfig == null) return;

            if (playerWon)
            {
                _currentLossStreak = 0;
                _currentWinStreak++;

                int bonusFromStreak = (_currentWinStreak / _economyConfig.StreakThreshold) * _economyConfig.StreakBonusGold;
                if (bonusFromStreak > 0)
                {
                    AddGold(bonusFromStreak, "gold_source_winstreak".Loc());
                }
            }
            else
            {
                _currentWinStreak = 0;
                _currentLossStreak++;

                int bonusFromStreak = (_currentLossStreak / _economyConfig.StreakThreshold) * _economyConfig.StreakBonusGold;
                if (bonusFromStreak > 0)
                {
                    AddGold(bonusFromStreak, "gold_source_lossstreak".Loc());
                }
            }
        }
        
        public void SetGold(int amount)
        {
            int oldGold = CurrentGold;

            if (_isLobbyMode)
            {
                if (LobbyManager.Instance?.HumanPlayer != null)
                {
                    LobbyManager.Instance.HumanPlayer.SetGold(Mathf.Max(0, amount));
                }
                else
                {
                    _currentGold = Mathf.Max(0, amount);
                }
            }
            else
            {
                _currentGold = Mathf.Max(0, amount);
            }

            RecordTransaction(CurrentGold - oldGold, "SetGold");
            NotifyChange(oldGold);
        }

        // ─────────────────────────────────────────────────────────────────
        // Gold Audit Trail
        // ─────────────────────────────────────────────────────────────────

        [Serializable]
        public struct GoldTransaction
        {
            public float Time;          // Time.time em segundos desde o início da sessão Unity
            public int Amount;          // Delta (+/-)
            public int BalanceAfter;    // Saldo após a transação
            public string Source;       // String passada como segundo argumento
            public string StackTrace;

            public override string ToString() =>
                $"[{Time:F2}s] {(Amount >= 0 ? "+" : "")}{Amount}g → {BalanceAfter}g | {Source}";
        }

        private readonly List<GoldTransaction> _transactionLog = new();

        // ── Trigger de estado ────────────────────────────────────────────

        /// <summary>Número de transações na janela atual (reseta a cada run).</summary>
        public int TransactionCount => _transactionLog.Count;

        /// <summary>
        /// Source da última transação.
        /// Retorna "Bônus" como fallback seguro.
        /// </summary>
        public string GetLastTransactionSource()
        {
            if (_transactionLog.Count == 0) return "Bônus";
            return _transactionLog[_transactionLog.Count - 1].Source;
        }

        // ── Query da janela de auditoria ─────────────────────────────────

        /// <summary>
        /// Retorna todas as transações a partir de <paramref name="startIndex"/>.
        /// </summary>
        public List<GoldTransaction> GetTransactionsFromIndex(int startIndex)
        {
            var result = new List<GoldTransaction>();
            if (startIndex < 0 || startIndex >= _transactionLog.Count) return result;
            for (int i = startIndex; i < _transactionLog.Count; i++)
                result.Add(_transactionLog[i]);
            return result;
        }

        /// <summary>
        /// Calcula a renda projetada do próximo round sem creditar ouro.
        /// </summary>
        public int GetProjectedNextRoundIncome(out int baseIncome, out int interestAmount,
            out int synergyGold, out int synergyInterest)
        {
            baseIncome     = 0;
            interestAmount = 0;
            synergyGold    = 0;
            synergyInterest = 0;

            if (_isLobbyMode || _economyConfig == null) return 0;

            bool isHonor = GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked;
            if (isHonor && GameLoopManager.Instance.CurrentWave == 1) return 0;

            baseIncome = _economyConfig.BaseIncome;

            if (TeamSynergySystem.Instance != null)
            {
                synergyGold     = Mathf.RoundToInt(TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.GoldBonus));
                synergyInterest = Mathf.RoundToInt(TeamSynergySystem.Instance.GetMetaBonus(SynergyMetaBonusType.InterestBonus));
            }

            int effectiveMaxInterest = MaxInterestOverride >= 0
                ? MaxInterestOverride
                : _economyConfig.MaxInterest;

            if (isHonor && HonorEventSystem.Instance != null)
                effectiveMaxInterest += Mathf.RoundToInt(HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.BonusInterestCap));

            int interestRateThreshold = _economyConfig.InterestRateThreshold;
            interestAmount = Mathf.Min(CurrentGold / interestRateThreshold, effectiveMaxInterest);

            return baseIncome + interestAmount + synergyGold + synergyInterest;
        }

        private void RecordTransaction(int amount, string source)
        {
            var t = new GoldTransaction
            {
                Time = Time.time,
                Amount = amount,
                BalanceAfter = CurrentGold,
                Source = string.IsNullOrEmpty(source) ? "Sem fonte" : source,
                StackTrace = "",
            };

            _transactionLog.Add(t);
        }

        private void NotifyChange(int oldGold)
        {
            int newGold = CurrentGold;
            OnGoldChanged?.Invoke(newGold);
            OnGoldTransaction?.Invoke(newGold - oldGold, newGold);
            BattleEventBus.Instance?.TriggerGoldChanged(oldGold, newGold);
        }
        
        private void Log(string msg)
        {
            if (_showDebugLogs)
            {
                Debug.Log($"<color=#FFD700>[Currency]</color> {msg}");
            }
        }
        
        #endregion
    }
}
