/*
 * Picks and applies the Oracle encounter in Honor/Ranked runs and tracks the blessings it grants.
 * GetSmartOracle filters the run config's oracles by requirements and uniqueness, weights them,
 * draws one and records it; ProcessOracleChoice then applies a chosen option's actions. Blessing
 * durations are driven by GameLoopManager events: a battle end marks a pending tick that the next
 * wave change consumes. Drawing, applying and ticking mirror the state into the current run save
 * through WriteRunState. HandleMatchStarted reads that state back for a continued run, unless
 * ResetForNewRun ran first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;

namespace Forge.Core.Systems.HonorMode
{
    /// <summary>
    /// Encontros do Oráculo na run de Honra/Ranqueada:
    /// - escolhe o oráculo da wave (GetSmartOracle) entre HonorRunConfigSO.AvailableOracles, filtrando
    ///   pelos requisitos (wave, selos, ouro, relíquias, elemento, advisor, sequências) e por
    ///   UniquePerRun, com peso extra para o tema elemental dominante do time;
    /// - aplica a escolha (ProcessOracleChoice): bênçãos (OracleBlessingSO) e relíquias específicas;
    /// - mantém as bênçãos ativas e as expira após DurationInCombats combates (-1 = permanente).
    ///
    /// Os combates restantes e os oráculos já vistos são gravados direto na run
    /// (RunSaveData.OracleData), e restaurados ao continuar uma run salva.
    /// </summary>
    public class OracleManager : MonoBehaviour
    {
        /// <summary>Bênção aplicada e quantos combates ainda vale.</summary>
        [Serializable]
        public class ActiveBlessing
        {
            public OracleBlessingSO Blessing;
            public int RemainingCombats;

            /// <summary>
            /// A negative DurationInCombats marks permanence. An entry with a null blessing is
            /// never permanent and is dropped by TickBlessings.
            /// </summary>
            public bool IsPermanent => Blessing != null && Blessing.DurationInCombats < 0;
        }

        public static OracleManager Instance { get; private set; }

        [Header("═══ ESCOLHA DO ORÁCULO ═══")]
        [Tooltip("Multiplicador de peso quando o ThemeElement do oráculo é o elemento dominante do time")]
        [SerializeField] private float _themeElementWeightMultiplier = 2f;
        [Tooltip("Evita repetir o último oráculo quando há alternativas")]
        [SerializeField] private bool _avoidImmediateRepeat = true;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string LOG_PREFIX = "<color=#C080FF>[OracleManager]</color>";

        private readonly List<ActiveBlessing> _activeBlessings = new List<ActiveBlessing>();
        /// <summary>
        /// EventIds of oracles drawn this run; they enforce UniquePerRun and are saved with the
        /// run.
        /// </summary>
        private readonly List<string> _seenOracleIds = new List<string>();
        /// <summary>
        /// Also read by the immediate-repeat filter and saved as CurrentOracleId.
        /// </summary>
        private HonorOracleEventSO _currentOracle;
        /// <summary>
        /// Set when a battle ends while blessings are active; the next wave change consumes it.
        /// </summary>
        private bool _combatSinceLastTick;
        /// <summary>
        /// Set by ResetForNewRun and cleared by the next HandleMatchStarted, so a fresh run is not
        /// refilled from saved oracle data.
        /// </summary>
        private bool _resetSinceMatchStart;

        // ═══════════════════════════════════════════════════════════
        // EVENTOS
        // ═══════════════════════════════════════════════════════════

        /// <summary>Bênção aplicada por uma escolha do Oráculo.</summary>
        public event Action<OracleBlessingSO> OnBlessingApplied;

        /// <summary>Bênção expirou (duração acabou ou nova run).</summary>
        public event Action<OracleBlessingSO> OnBlessingExpired;

        // ═══════════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════════

        /// <summary>Oráculo do encontro atual (ou o último mostrado).</summary>
        public HonorOracleEventSO CurrentOracle => _currentOracle;

        public IReadOnlyList<ActiveBlessing> ActiveBlessings => _activeBlessings;

        /// <summary>
        /// Null without HonorEventSystem. GetSmartOracle then returns null and the id lookups find
        /// nothing.
        /// </summary>
        private Forge.Core.Data.GameMode.HonorRunConfigSO RunConfig =>
            HonorEventSystem.Instance != null ? HonorEventSystem.Instance.RunConfig : null;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Only this duplicate component is removed; its GameObject stays.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            if (GameLoopManager.Instance != null)
            {
                // Subscribed once in Start. If GameLoopManager does not exist yet, blessings never
                // tick and saved state is never restored.
                GameLoopManager.Instance.OnBattleEnded += HandleBattleEnded;
                GameLoopManager.Instance.OnWaveChanged += HandleWaveChanged;
                GameLoopManager.Instance.OnMatchStarted += HandleMatchStarted;
            }
        }

        private void OnDestroy()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnBattleEnded -= HandleBattleEnded;
                GameLoopManager.Instance.OnWaveChanged -= HandleWaveChanged;
                GameLoopManager.Instance.OnMatchStarted -= HandleMatchStarted;
            }
            if (Instance == this) Instance = null;
        }

        // ═══════════════════════════════════════════════════════════
        // ESCOLHA DO ORÁCULO
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Sorteia o oráculo do encontro entre os disponíveis na run cujos requisitos são atendidos
        /// (peso do asset, ×multiplicador se o tema combina com o elemento dominante do time).
        /// Null se não há RunConfig ou nenhum oráculo elegível.
        /// </summary>
        public HonorOracleEventSO GetSmartOracle()
        {
            var config = RunConfig;
            if (config == null || config.AvailableOracles == null || config.AvailableOracles.Count == 0)
            {
                Log("Nenhum oráculo configurado na run.");
                return null;
            }

            // Defaults to wave 1 when there is no GameLoopManager.
            int wave = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 1;
            ElementType dominant = GetDominantTeamElement();

            var candidates = new List<HonorOracleEventSO>();
            var weights = new List<float>();
            foreach (var oracle in config.AvailableOracles)
            {
                // Listing an oracle twice counts it once, keeping the first entry's weight.
                if (oracle == null || candidates.Contains(oracle)) continue;
                if (oracle.Choices == null || oracle.Choices.Count == 0) continue;
                if (oracle.UniquePerRun && _seenOracleIds.Contains(oracle.EventId)) continue;
                if (!MeetsRequirement(oracle.Requirements, wave)) continue;

                // Weight is at least 1. Example: weight 3 whose theme matches the dominant
                // element, with multiplier 2, gives 6. A multiplier below 1 is treated as 1, so a
                // match never lowers the weight.
                float weight = Mathf.Max(1, oracle.Weight);
                if (dominant != ElementType.None && oracle.ThemeElement == dominant)
                    weight *= Mathf.Max(1f, _themeElementWeightMultiplier);

                candidates.Add(oracle);
                weights.Add(weight);
            }

            // The last oracle is removed only when there is another candidate, so a lone eligible
            // oracle may repeat.
            if (_avoidImmediateRepeat && _currentOracle != null && candidates.Count > 1)
            {
                int last = candidates.IndexOf(_currentOracle);
                if (last >= 0)
                {
                    candidates.RemoveAt(last);
                    weights.RemoveAt(last);
                }
            }

            if (candidates.Count == 0)
            {
                Log($"Nenhum oráculo elegível na wave {wave}.");
                return null;
            }

            float total = 0f;
            foreach (var w in weights) total += w;

            // Cumulative pick: with weights [2, 6] and total 8, a roll of 5 goes 5−2=3, then
            // 3−6=−3, picking the second; rolls up to 2 pick the first. The last candidate is
            // preselected in case the subtraction never reaches zero.
            float roll = UnityEngine.Random.Range(0f, total);
            HonorOracleEventSO picked = candidates[candidates.Count - 1];
            for (int i = 0; i < candidates.Count; i++)
            {
                roll -= weights[i];
                if (roll <= 0f)
                {
                    picked = candidates[i];
                    break;
                }
            }

            _currentOracle = picked;
            // Oracles with an empty EventId are never added to the seen list.
            if (!string.IsNullOrEmpty(picked.EventId) && !_seenOracleIds.Contains(picked.EventId))
                _seenOracleIds.Add(picked.EventId);
            // The draw is saved at once, so it counts as seen even if no choice is ever made.
            WriteRunState();

            Log($"Oráculo da wave {wave}: <b>{picked.HexagramName}</b> ({picked.EventId}) entre {candidates.Count} elegível(is).");
            return picked;
        }

        private bool MeetsRequirement(OracleRequirement req, int wave)
        {
            if (req == null) return true;

            // Both wave bounds are inclusive.
            if (wave < req.MinWave || wave > req.MaxWave) return false;

            // Without HonorSystem the seal range is not checked at all. Gold and streak
            // requirements instead fail when CurrencyManager is missing.
            if (HonorSystem.Instance != null)
            {
                int seals = HonorSystem.Instance.CurrentSeals;
                if (seals < req.MinSeals || seals > req.MaxSeals) return false;
            }

            var currency = CurrencyManager.Instance;
            // A MinGold of zero or less disables the gold check.
            if (req.MinGold > 0 && (currency == null || currency.CurrentGold < req.MinGold)) return false;
            if (req.RequireWinStreak && (currency == null || currency.CurrentWinStreak <= 0)) return false;
            if (req.RequireLossStreak && (currency == null || currency.CurrentLossStreak <= 0)) return false;

            if (req.MinRelicCount > 0)
            {
                // A missing RelicManager counts as zero relics.
                int relics = RelicManager.Instance != null ? RelicManager.Instance.RelicCount : 0;
                if (relics < req.MinRelicCount) return false;
            }

            // Needs at least one player unit of the required element.
            if (req.RequiredElement != ElementType.None && RelicManager.CountPlayerUnits(req.RequiredElement) == 0) return false;

            if (req.RequiredAdvisor != AdvisorType.None)
            {
                var advisor = AdvisorManager.Instance != null ? AdvisorManager.Instance.CurrentAdvisor : null;
                // Fails when no advisor is chosen or it is of another type.
                if (advisor == null || advisor.Type != req.RequiredAdvisor) return false;
            }

            return true;
        }

        private static ElementType GetDominantTeamElement()
        {
            // Counts living player units per element. The element with the highest count wins; on
            // a tie, the first one reached in enumeration keeps it. Returns None when there are no
            // units or no BattleManager.
            if (BattleManager.Instance == null) return ElementType.None;

            var counts = new Dictionary<ElementType, int>();
            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                if (unit == null || unit.IsDead || unit.Team != Team.Player) continue;
                counts.TryGetValue(unit.Element, out int c);
                counts[unit.Element] = c + 1;
            }

            ElementType best = ElementType.None;
            int bestCount = 0;
            foreach (var pair in counts)
            {
                if (pair.Key == ElementType.None) continue;
                if (pair.Value > bestCount)
                {
                    best = pair.Key;
                    bestCount = pair.Value;
                }
            }
            return best;
        }

        // ═══════════════════════════════════════════════════════════
        // ESCOLHA DO JOGADOR
        // ═══════════════════════════════════════════════════════════

        /// <summary>Aplica todas as ações da escolha (bênçãos e relíquias específicas).</summary>
        public void ProcessOracleChoice(OracleChoice choice)
        {
            if (choice == null) return;

            // Null Effects is logged as zero effects and then nothing is applied.
            Log($"Escolha do Oráculo: <b>{choice.Title}</b> ({choice.Effects?.Count ?? 0} efeito(s)).");

            if (choice.Effects == null) return;
            foreach (var action in choice.Effects)
            {
                if (action == null) continue;
                // Action types other than these two do nothing here.
                switch (action.Type)
                {
                    case OracleActionType.ApplyBlessing:
                        // Each ApplyBlessing action is handled on its own, so repeated blessings
                        // go through the renewal path below.
                        ApplyBlessing(action.BlessingToApply);
                        break;

                    // The relic is granted by id; without RelicManager it is lost, with only a
                    // warning.
                    case OracleActionType.AddSpecificRelic:
                        if (RelicManager.Instance != null)
                            RelicManager.Instance.AddRelicById(action.RelicId);
                        else
                            Debug.LogWarning($"{LOG_PREFIX} RelicManager ausente: relíquia '{action.RelicId}' não concedida.");
                        break;
                }
            }
        }

        private void ApplyBlessing(OracleBlessingSO blessing)
        {
            if (blessing == null)
            {
                Debug.LogWarning($"{LOG_PREFIX} Ação ApplyBlessing sem BlessingToApply.");
                return;
            }

            // Matched by asset reference. A renewal resets the duration but does not raise
            // OnBlessingApplied again.
            var existing = _activeBlessings.Find(b => b.Blessing == blessing);
            if (existing != null)
            {
                // Mesma bênção: renova a duração em vez de acumular
                existing.RemainingCombats = GetDuration(blessing);
                // A renewal is saved like a new blessing.
                WriteRunState();
                Log($"Bênção renovada: {blessing.BlessingName} ({DescribeDuration(existing)}).");
                return;
            }

            var active = new ActiveBlessing { Blessing = blessing, RemainingCombats = GetDuration(blessing) };
            _activeBlessings.Add(active);
            WriteRunState();

            Log($"Bênção aplicada: <b>{blessing.BlessingName}</b> ({DescribeDuration(active)}).");
            // Raised only for newly added blessings, after the save is updated.
            OnBlessingApplied?.Invoke(blessing);
        }

        private static int GetDuration(OracleBlessingSO blessing)
        {
            // A negative duration maps to −1 (permanent) and anything else to at least 1. For
            // example, 0 becomes 1 and 3 stays 3.
            return blessing.DurationInCombats < 0 ? -1 : Mathf.Max(1, blessing.DurationInCombats);
        }

        private static string DescribeDuration(ActiveBlessing active)
        {
            return active.IsPermanent ? "permanente" : $"{active.RemainingCombats} combate(s)";
        }

        // ═══════════════════════════════════════════════════════════
        // DURAÇÃO DAS BÊNÇÃOS
        // ═══════════════════════════════════════════════════════════

        private void HandleBattleEnded(bool playerWon)
        {
            // A bênção ainda vale na resolução deste combate (selos, ouro): desconta na próxima wave
            if (_activeBlessings.Count > 0) _combatSinceLastTick = true;
        }

        /// <summary>
        /// Example: a 2-combat blessing drops to 1 after battle then wave change, and expires after
        /// the next pair. Wave changes without a battle in between do not tick.
        /// </summary>
        private void HandleWaveChanged(int wave)
        {
            if (!_combatSinceLastTick) return;
            _combatSinceLastTick = false;
            TickBlessings();
        }

        private void TickBlessings()
        {
            var expired = new List<OracleBlessingSO>();
            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int i = _activeBlessings.Count - 1; i >= 0; i--)
            {
                var active = _activeBlessings[i];
                if (active.Blessing == null)
                {
                    _activeBlessings.RemoveAt(i);
                    continue;
                }
                if (active.IsPermanent) continue;

                active.RemainingCombats--;
                if (active.RemainingCombats <= 0)
                {
                    _activeBlessings.RemoveAt(i);
                    expired.Add(active.Blessing);
                }
            }

            // The save is updated before the expiry events are raised.
            WriteRunState();

            foreach (var blessing in expired)
            {
                Log($"Bênção expirou: {blessing.BlessingName}");
                OnBlessingExpired?.Invoke(blessing);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // RUN
        // ═══════════════════════════════════════════════════════════

        /// <summary>Limpa oráculo, bênçãos e histórico de oráculos vistos para uma nova run.</summary>
        public void ResetForNewRun()
        {
            // Marks the reset so the next HandleMatchStarted skips restoring.
            _resetSinceMatchStart = true;
            _combatSinceLastTick = false;
            _currentOracle = null;
            _seenOracleIds.Clear();

            // A copy is taken so the expiry events fire after the live list is already empty.
            var cleared = new List<ActiveBlessing>(_activeBlessings);
            _activeBlessings.Clear();
            foreach (var active in cleared)
            {
                if (active.Blessing != null) OnBlessingExpired?.Invoke(active.Blessing);
            }

            // The run save is not touched here; the next WriteRunState overwrites OracleData.
            Log("Oráculo reiniciado para nova run.");
        }

        /// <summary>Grava na run os combates restantes das bênçãos e os oráculos já vistos.</summary>
        private void WriteRunState()
        {
            // Without SaveManager or a current run, nothing is persisted.
            var run = SaveManager.Instance != null ? SaveManager.Instance.CurrentRun : null;
            if (run == null) return;

            if (run.OracleData == null) run.OracleData = new SavedOracleData();
            run.OracleData.CurrentOracleId = _currentOracle != null ? _currentOracle.EventId : null;
            // Copied so the save does not share the live list.
            run.OracleData.SeenOracleIds = new List<string>(_seenOracleIds);

            var saved = new List<SavedBlessing>();
            foreach (var active in _activeBlessings)
            {
                // Entries with a null blessing are not saved.
                if (active.Blessing == null) continue;
                saved.Add(new SavedBlessing { BlessingId = active.Blessing.BlessingId, RemainingCombats = active.RemainingCombats });
            }
            run.OracleData.ActiveBlessings = saved;
        }

        /// <summary>
        /// Início de partida: nova run (ResetForNewRun já chamado) segue vazia; run continuada
        /// restaura bênçãos, oráculo atual e oráculos vistos.
        /// </summary>
        private void HandleMatchStarted()
        {
            bool wasReset = _resetSinceMatchStart;
            _resetSinceMatchStart = false;
            // Skips restoring after a reset, or when blessings are already present, so they are
            // not added twice.
            if (wasReset || _activeBlessings.Count > 0) return;

            var loop = GameLoopManager.Instance;
            // Restoring happens only in Honor or Ranked mode.
            if (loop == null || !loop.IsHonorOrRanked) return;

            var run = SaveManager.Instance != null ? SaveManager.Instance.CurrentRun : null;
            var data = run != null ? run.OracleData : null;
            // The run must still be active and carry oracle data.
            if (run == null || !run.IsRunActive || data == null) return;

            if (data.SeenOracleIds != null)
            {
                _seenOracleIds.Clear();
                _seenOracleIds.AddRange(data.SeenOracleIds);
            }
            // An empty or unknown id leaves no current oracle.
            _currentOracle = FindOracleById(data.CurrentOracleId);

            if (data.ActiveBlessings == null) return;

            int restored = 0;
            foreach (var saved in data.ActiveBlessings)
            {
                if (saved == null) continue;
                var blessing = FindBlessingById(saved.BlessingId);
                if (blessing == null)
                {
                    Debug.LogWarning($"{LOG_PREFIX} Bênção salva '{saved.BlessingId}' não encontrada nos oráculos da run. Ignorada.");
                    continue;
                }

                // Permanence comes from the asset, not the saved count. A finite blessing comes
                // back with at least 1 combat left.
                int remaining = blessing.DurationInCombats < 0 ? -1 : Mathf.Max(1, saved.RemainingCombats);
                _activeBlessings.Add(new ActiveBlessing { Blessing = blessing, RemainingCombats = remaining });
                // Listeners get OnBlessingApplied for each restored blessing. Restoring does not
                // write the run state.
                OnBlessingApplied?.Invoke(blessing);
                restored++;
            }

            if (restored > 0) Log($"{restored} bênção(ões) restaurada(s) da run salva.");
        }

        private HonorOracleEventSO FindOracleById(string eventId)
        {
            var config = RunConfig;
            if (string.IsNullOrEmpty(eventId) || config == null || config.AvailableOracles == null) return null;
            // The first oracle with a matching EventId is returned.
            return config.AvailableOracles.Find(o => o != null && o.EventId == eventId);
        }

        /// <summary>
        /// A blessing can only be found if some configured oracle's choice action applies it;
        /// otherwise the restore skips it with a warning.
        /// </summary>
        private OracleBlessingSO FindBlessingById(string blessingId)
        {
            var config = RunConfig;
            if (string.IsNullOrEmpty(blessingId) || config == null || config.AvailableOracles == null) return null;

            foreach (var oracle in config.AvailableOracles)
            {
                if (oracle == null || oracle.Choices == null) continue;
                foreach (var choice in oracle.Choices)
                {
                    if (choice == null || choice.Effects == null) continue;
                    foreach (var action in choice.Effects)
                    {
                        var blessing = action != null ? action.BlessingToApply : null;
                        if (blessing != null && blessing.BlessingId == blessingId) return blessing;
                    }
                }
            }
            return null;
        }

        private void Log(string message)
        {
            // Only messages sent through Log are silenced by the flag; warnings always print.
            if (_showDebugLogs) Debug.Log($"{LOG_PREFIX} {message}");
        }
    }
}
