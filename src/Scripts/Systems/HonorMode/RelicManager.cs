/*
 * Keeps the relics held during an Honor or Ranked run, chooses which relics to offer, and decides
 * which ones take effect in combat. Relics enter through AddRelic, either directly or after
 * AddRelicById resolves an id against the run's pool and then a Resources folder loaded on first
 * need. They also enter through HandleMatchStarted, which rebuilds the list from the saved run's
 * ids unless ResetForNewRun was called since the last match start. GetRelicOffers filters the pool
 * with GetCandidates and makes a weighted draw seeded from the run seed, the wave and the relic
 * count. When combat starts, HandlePhaseChanged raises OnRelicActivated once per distinct relic,
 * checking IsConditionMet for conditional ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data.Events;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.GameState;

namespace Forge.Core.Systems.HonorMode
{
    /// <summary>
    /// Relíquias da run de Honra/Ranqueada: coleção ativa (limitada por RunConfig.MaxRelicsPerRun),
    /// ofertas sorteadas por raridade (pesos do HonorRunConfigSO), aquisição por seleção, por Oráculo
    /// (AddSpecificRelic) ou por recompensa de quest (AddRelicById), e avaliação das condições de
    /// ativação (RelicCondition) usadas pelo HonorEventSystem para somar os efeitos.
    ///
    /// O pool vem de HonorEventSystem.RunConfig.AvailableRelics; relíquias fora do pool (recompensas)
    /// são procuradas em Resources/Relics. Ao continuar uma run salva, as relíquias ativas são
    /// restauradas de RunSaveData.RelicData.ActiveRelicIds.
    /// </summary>
    public class RelicManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to reach Awake and cleared in OnDestroy only if it still
        /// points to that instance.
        /// </summary>
        public static RelicManager Instance { get; private set; }

        [Header("═══ LIMITES ═══")]
        [Tooltip("Limite de relíquias quando não há RunConfig")]
        [SerializeField] private int _defaultMaxRelics = 25;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        /// <summary>
        /// Folder under Resources that FindRelicById searches for relics that are not in the run's
        /// pool.
        /// </summary>
        private const string RELIC_RESOURCES_PATH = "Relics";
        private const string LOG_PREFIX = "<color=#FFD700>[RelicManager]</color>";

        /// <summary>
        /// Non-unique relics may appear here more than once, because AddRelic only rejects
        /// duplicates for unique relics.
        /// </summary>
        private readonly List<HonorRelicSO> _activeRelics = new List<HonorRelicSO>();
        /// <summary>
        /// Cache filled by FindRelicById on its first fallback lookup and kept for the component's
        /// lifetime.
        /// </summary>
        private HonorRelicSO[] _resourceRelics;
        /// <summary>
        /// Set by ResetForNewRun and read once by HandleMatchStarted, so a fresh run is not
        /// refilled from the saved run's relic ids.
        /// </summary>
        private bool _resetSinceMatchStart;
        /// <summary>
        /// Re-entrancy guard for IsConditionMet; it is true only while EvaluateCondition is
        /// running.
        /// </summary>
        private bool _evaluatingCondition;

        // ═══════════════════════════════════════════════════════════
        // EVENTOS
        // ═══════════════════════════════════════════════════════════

        /// <summary>Relíquia adicionada à coleção.</summary>
        public event Action<HonorRelicSO> OnRelicAcquired;

        /// <summary>Relíquia removida da coleção (remoção ou nova run).</summary>
        public event Action<HonorRelicSO> OnRelicRemoved;

        /// <summary>Relíquia com efeito valendo no início do combate (OnPickup ou condição atendida).</summary>
        public event Action<HonorRelicSO, RelicTrigger> OnRelicActivated;

        // ═══════════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════════

        public IReadOnlyList<HonorRelicSO> ActiveRelics => _activeRelics;
        public int RelicCount => _activeRelics.Count;

        /// <summary>
        /// Read from the current RunConfig on every access; with no HonorEventSystem or no config,
        /// the serialized default of 25 applies.
        /// </summary>
        public int MaxRelics
        {
            get
            {
                var config = HonorEventSystem.Instance != null ? HonorEventSystem.Instance.RunConfig : null;
                return config != null ? config.MaxRelicsPerRun : _defaultMaxRelics;
            }
        }

        public bool IsAtCap => RelicCount >= MaxRelics;

        /// <summary>
        /// Returns null when there is no run config. Both GetCandidates and FindRelicById handle
        /// that null case by skipping the pool.
        /// </summary>
        private List<HonorRelicSO> RelicPool
        {
            get
            {
                var config = HonorEventSystem.Instance != null ? HonorEventSystem.Instance.RunConfig : null;
                return config != null ? config.AvailableRelics : null;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // A second instance removes only this component, not its GameObject, so other
            // components on that object keep running.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Subscribes only if GameLoopManager already exists at Start. If it appears later,
            // this manager never receives phase or match-start events.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
                GameLoopManager.Instance.OnMatchStarted += HandleMatchStarted;
            }
        }

        private void OnDestroy()
        {
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
                GameLoopManager.Instance.OnMatchStarted -= HandleMatchStarted;
            }
            if (Instance == this) Instance = null;
        }

        // ═══════════════════════════════════════════════════════════
        // COLEÇÃO
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Adiciona a relíquia. Falha (false) se nula, se a coleção está no limite ou se a relíquia é
        /// única e já está na coleção.
        /// </summary>
        public bool AddRelic(HonorRelicSO relic)
        {
            // Checks run in this order: null, then the cap, then uniqueness. A full collection
            // therefore rejects even a relic that would be a duplicate.
            if (relic == null) return false;

            if (IsAtCap)
            {
                Log($"Limite de relíquias atingido ({RelicCount}/{MaxRelics}). '{relic.RelicName}' ignorada.");
                return false;
            }

            // Contains compares object references, so two separate assets with the same RelicId
            // count as different relics.
            if (relic.IsUnique && _activeRelics.Contains(relic))
            {
                Log($"'{relic.RelicName}' é única e já está na coleção.");
                return false;
            }

            // The event fires after the relic is already in the list, so handlers see the updated
            // RelicCount.
            _activeRelics.Add(relic);
            Log($"Relíquia adquirida: <b>{relic.RelicName}</b> ({relic.Rarity}) — {RelicCount}/{MaxRelics}");
            OnRelicAcquired?.Invoke(relic);
            return true;
        }

        /// <summary>Adiciona a relíquia pelo RelicId (pool da run, depois Resources/Relics).</summary>
        public bool AddRelicById(string relicId)
        {
            // A null or empty id also ends here, because FindRelicById returns null for it, and it
            // produces the same warning.
            HonorRelicSO relic = FindRelicById(relicId);
            if (relic == null)
            {
                Debug.LogWarning($"{LOG_PREFIX} Relíquia '{relicId}' não encontrada no pool da run nem em Resources/{RELIC_RESOURCES_PATH}.");
                return false;
            }
            return AddRelic(relic);
        }

        /// <summary>Limpa a coleção para uma nova run.</summary>
        public void ResetForNewRun()
        {
            // Must be set before the next match start; HandleMatchStarted consumes it and skips
            // restoring saved relics.
            _resetSinceMatchStart = true;
            ClearRelics();
            Log("Coleção de relíquias reiniciada para nova run.");
        }

        private void ClearRelics()
        {
            if (_activeRelics.Count == 0) return;

            // The list is copied before clearing, so OnRelicRemoved handlers see an empty
            // collection and can modify it without breaking this loop.
            var removed = new List<HonorRelicSO>(_activeRelics);
            _activeRelics.Clear();
            foreach (var relic in removed)
            {
                OnRelicRemoved?.Invoke(relic);
            }
        }

        private HonorRelicSO FindRelicById(string relicId)
        {
            // The match is case-insensitive and the run pool is searched first. If an id exists in
            // both places, the pool's asset wins.
            if (string.IsNullOrEmpty(relicId)) return null;

            var pool = RelicPool;
            if (pool != null)
            {
                foreach (var relic in pool)
                {
                    if (relic != null && string.Equals(relic.RelicId, relicId, StringComparison.OrdinalIgnoreCase))
                        return relic;
                }
            }

            // The folder is loaded once. Assets added to Resources later are not seen, and an
            // empty result is cached as an empty array so it is not retried.
            if (_resourceRelics == null)
            {
                _resourceRelics = Resources.LoadAll<HonorRelicSO>(RELIC_RESOURCES_PATH) ?? new HonorRelicSO[0];
            }
            foreach (var relic in _resourceRelics)
            {
                if (relic != null && string.Equals(relic.RelicId, relicId, StringComparison.OrdinalIgnoreCase))
                    return relic;
            }

            return null;
        }

        // ═══════════════════════════════════════════════════════════
        // OFERTAS
        // ═══════════════════════════════════════════════════════════

        /// <summary>Ainda há relíquia do pool que pode ser ganha (não amaldiçoada, não única já obtida).</summary>
        public bool HasAvailableRelics()
        {
            // Legendary is passed as the rarity ceiling, so any non-cursed relic in the pool that
            // is not an already-owned unique counts.
            return GetCandidates(RelicRarity.Legendary).Count > 0;
        }

        /// <summary>
        /// Sorteia até <paramref name="count"/> relíquias distintas do pool, de raridade até
        /// <paramref name="maxRarity"/> (amaldiçoadas nunca são oferecidas), com os pesos de raridade
        /// do RunConfig. O sorteio usa a semente da run, a wave e o tamanho da coleção: reabrir a
        /// mesma seleção (ex.: run restaurada) mostra as mesmas ofertas.
        /// </summary>
        public List<HonorRelicSO> GetRelicOffers(int count, RelicRarity maxRarity)
        {
            var offers = new List<HonorRelicSO>();
            var config = HonorEventSystem.Instance != null ? HonorEventSystem.Instance.RunConfig : null;
            // A count of zero or less falls back to the config's RelicOfferCount, or to 3 without
            // a config.
            if (count <= 0) count = config != null ? config.RelicOfferCount : 3;

            var candidates = GetCandidates(maxRarity);
            if (candidates.Count == 0) return offers;

            // The same seed gives the same sequence of draws. The candidate order comes from the
            // pool list, so reordering the pool changes which offers appear.
            var rng = new System.Random(GetOfferSeed());

            // Picks are made without replacement. If there are fewer candidates than count, every
            // candidate is offered and the list comes back shorter.
            while (offers.Count < count && candidates.Count > 0)
            {
                int totalWeight = 0;
                foreach (var relic in candidates) totalWeight += GetWeight(config, relic);

                int pickIndex;
                // When every candidate has weight 0, the draw falls back to a uniform pick.
                if (totalWeight <= 0)
                {
                    pickIndex = rng.Next(0, candidates.Count);
                }
                else
                {
                    // Worked example: with weights 60, 30 and 10, totalWeight is 100. A roll of 75
                    // passes cumulative 60, stops at 90, and picks index 1. A zero-weight
                    // candidate never matches while the total is positive.
                    int roll = rng.Next(0, totalWeight);
                    // This default is only a fallback; with a positive total, the roll is below
                    // the final cumulative value, so the loop always sets the index.
                    pickIndex = candidates.Count - 1;
                    int cumulative = 0;
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        cumulative += GetWeight(config, candidates[i]);
                        if (roll < cumulative)
                        {
                            pickIndex = i;
                            break;
                        }
                    }
                }

                offers.Add(candidates[pickIndex]);
                // Removing the pick means the next iteration recomputes totalWeight without it,
                // which keeps the offers distinct.
                candidates.RemoveAt(pickIndex);
            }

            Log($"Ofertas sorteadas: {string.Join(", ", offers.ConvertAll(r => r.RelicName))}");
            return offers;
        }

        private List<HonorRelicSO> GetCandidates(RelicRarity maxRarity)
        {
            var candidates = new List<HonorRelicSO>();
            var pool = RelicPool;
            if (pool == null) return candidates;

            foreach (var relic in pool)
            {
                // Duplicate pool entries are skipped so that one relic cannot fill several offer
                // slots.
                if (relic == null || candidates.Contains(relic)) continue;
                // Cursed relics are excluded whether they are marked by the flag or by the rarity
                // value.
                if (relic.IsCursed || relic.Rarity == RelicRarity.Cursed) continue;
                // Uses the enum's numeric order: a rarity declared after maxRarity is filtered
                // out.
                if (relic.Rarity > maxRarity) continue;
                // A unique relic already owned cannot be offered again. Non-unique owned relics
                // stay eligible.
                if (relic.IsUnique && _activeRelics.Contains(relic)) continue;
                candidates.Add(relic);
            }
            return candidates;
        }

        private static int GetWeight(Forge.Core.Data.GameMode.HonorRunConfigSO config, HonorRelicSO relic)
        {
            // Negative configured weights are clamped to 0. Without a config, every relic weighs
            // 1, which makes the draw uniform.
            return config != null ? Mathf.Max(0, config.GetRarityWeight(relic.Rarity)) : 1;
        }

        private int GetOfferSeed()
        {
            int seed = 0;
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
                seed = SaveManager.Instance.CurrentRun.RunSeed;
            int wave = GameLoopManager.Instance != null ? GameLoopManager.Instance.CurrentWave : 0;
            // Worked example: run seed 0, wave 3 and 2 relics give 23757 ^ 262 = 24011. Taking a
            // relic changes RelicCount, so the next selection in the same wave draws differently.
            return seed ^ (wave * 7919) ^ (RelicCount * 131);
        }

        // ═══════════════════════════════════════════════════════════
        // CONDIÇÕES DE ATIVAÇÃO
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// A ActivationCondition da relíquia está atendida agora. Limiares de HP aceitam fração (0.5)
        /// ou porcentagem (50). Condições que dependem de sistemas ausentes contam como não atendidas.
        /// </summary>
        public bool IsConditionMet(HonorRelicSO relic)
        {
            var condition = relic != null ? relic.ActivationCondition : null;
            // A relic with no condition, or with type None, always counts as met. A null relic
            // also returns true here.
            if (condition == null || condition.Type == RelicCondition.ConditionType.None) return true;

            // MaxHealth das unidades consulta os bônus de relíquia: evita recursão
            if (_evaluatingCondition) return false;
            // The flag is reset in finally, so an exception during evaluation does not leave every
            // later check returning false.
            _evaluatingCondition = true;
            try
            {
                return EvaluateCondition(condition);
            }
            finally
            {
                _evaluatingCondition = false;
            }
        }

        private static bool EvaluateCondition(RelicCondition condition)
        {
            float threshold = condition.Threshold;
            switch (condition.Type)
            {
                case RelicCondition.ConditionType.HPBelow:
                {
                    float ratio = GetTeamHealthRatio(out bool hasUnits);
                    // With no player units on the field, both HP conditions fail rather than
                    // compare against the default ratio of 1.
                    return hasUnits && ratio < ToFraction(threshold);
                }
                case RelicCondition.ConditionType.HPAbove:
                {
                    float ratio = GetTeamHealthRatio(out bool hasUnits);
                    return hasUnits && ratio > ToFraction(threshold);
                }
                case RelicCondition.ConditionType.SealsBelow:
                    return HonorSystem.Instance != null && HonorSystem.Instance.CurrentSeals < threshold;
                case RelicCondition.ConditionType.SealsAbove:
                    return HonorSystem.Instance != null && HonorSystem.Instance.CurrentSeals > threshold;
                case RelicCondition.ConditionType.GoldAbove:
                    return CurrencyManager.Instance != null && CurrencyManager.Instance.CurrentGold > threshold;
                case RelicCondition.ConditionType.UnitCountAbove:
                    // Unlike the other "Above" checks, this one is inclusive: a threshold of 3 is
                    // met with exactly 3 living units.
                    return CountPlayerUnits(ElementType.None) >= threshold;
                case RelicCondition.ConditionType.WinStreak:
                    // The threshold is raised to at least 1, so a threshold of 0 still needs a
                    // streak of 1.
                    return CurrencyManager.Instance != null && CurrencyManager.Instance.CurrentWinStreak >= Mathf.Max(1f, threshold);
                case RelicCondition.ConditionType.LossStreak:
                    return CurrencyManager.Instance != null && CurrencyManager.Instance.CurrentLossStreak >= Mathf.Max(1f, threshold);
                case RelicCondition.ConditionType.HasElement:
                    // With a threshold of 0 or 1, a single living unit of the element is enough.
                    return CountPlayerUnits(condition.Element) >= Mathf.Max(1f, threshold);
                case RelicCondition.ConditionType.HasAdvisor:
                    var advisor = AdvisorManager.Instance != null ? AdvisorManager.Instance.CurrentAdvisor : null;
                    return advisor != null && advisor.Type == condition.Advisor;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Values above 1 are read as percentages: 50 becomes 0.5, 0.5 stays 0.5, and exactly 1
        /// stays 1.0, meaning full health.
        /// </summary>
        private static float ToFraction(float threshold) => threshold > 1f ? threshold / 100f : threshold;

        private static float GetTeamHealthRatio(out bool hasUnits)
        {
            hasUnits = false;
            // With no BattleManager, hasUnits stays false, so the returned 1 never satisfies an HP
            // condition.
            if (BattleManager.Instance == null) return 1f;

            float current = 0f;
            float max = 0f;
            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                if (unit == null || unit.Team != Team.Player) continue;
                hasUnits = true;
                // Dead units still add their MaxHealth but no current health. Example: two units
                // with 100 max each, one dead and one at 40, give 40/200 = 0.2.
                max += unit.MaxHealth;
                if (!unit.IsDead) current += unit.CurrentHealth;
            }
            // If the total max health is zero, the ratio is reported as full health (1).
            return max > 0f ? current / max : 1f;
        }

        /// <summary>Unidades vivas do jogador em campo (ElementType.None = todas); também usado pelos requisitos do Oráculo.</summary>
        internal static int CountPlayerUnits(ElementType element)
        {
            // Counts are zero without a BattleManager, so unit-based conditions fail outside
            // battle.
            if (BattleManager.Instance == null) return 0;

            int count = 0;
            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                if (unit == null || unit.IsDead || unit.Team != Team.Player) continue;
                if (element != ElementType.None && unit.Element != element) continue;
                count++;
            }
            return count;
        }

        // ═══════════════════════════════════════════════════════════
        // FLUXO DA PARTIDA
        // ═══════════════════════════════════════════════════════════

        private void HandlePhaseChanged(GamePhase phase)
        {
            // Fires only on entering the Combat phase and only with at least one relic held.
            if (phase != GamePhase.Combat || _activeRelics.Count == 0) return;
            if (GameLoopManager.Instance == null || !GameLoopManager.Instance.IsHonorOrRanked) return;

            // Pulso das relíquias que valem neste combate
            var announced = new HashSet<HonorRelicSO>();
            foreach (var relic in _activeRelics)
            {
                // The HashSet.Add return value skips repeat copies of a non-unique relic, so each
                // relic is announced at most once per combat.
                if (relic == null || !announced.Add(relic) || relic.Effects == null || relic.Effects.Count == 0) continue;

                // One ConditionalPassive effect is enough to gate the whole relic behind its
                // condition, even if it also has other effects.
                bool hasConditional = false;
                foreach (var effect in relic.Effects)
                {
                    if (effect != null && effect.Trigger == RelicTrigger.ConditionalPassive) hasConditional = true;
                }

                // Relics with no conditional effect are reported with the OnPickup trigger,
                // whatever triggers their effects actually use.
                if (!hasConditional)
                {
                    OnRelicActivated?.Invoke(relic, RelicTrigger.OnPickup);
                }
                else if (IsConditionMet(relic))
                {
                    OnRelicActivated?.Invoke(relic, RelicTrigger.ConditionalPassive);
                }
            }
        }

        /// <summary>
        /// Início de partida: nova run (ResetForNewRun já chamado) segue vazia; run continuada
        /// restaura as relíquias salvas.
        /// </summary>
        private void HandleMatchStarted()
        {
            // The flag is read and cleared before any early return, so a reset affects only the
            // next match start.
            bool wasReset = _resetSinceMatchStart;
            _resetSinceMatchStart = false;
            // Restoration also skips when relics are already held, which keeps the saved list from
            // being added on top of them.
            if (wasReset || _activeRelics.Count > 0) return;

            var loop = GameLoopManager.Instance;
            if (loop == null || !loop.IsHonorOrRanked) return;

            var run = SaveManager.Instance != null ? SaveManager.Instance.CurrentRun : null;
            if (run == null || !run.IsRunActive || run.RelicData == null || run.RelicData.ActiveRelicIds == null) return;

            int restored = 0;
            // Ids that cannot be resolved are logged and skipped, so the restored collection can
            // be smaller than the saved one.
            foreach (var id in run.RelicData.ActiveRelicIds)
            {
                var relic = FindRelicById(id);
                if (relic == null)
                {
                    Debug.LogWarning($"{LOG_PREFIX} Relíquia salva '{id}' não encontrada. Ignorada na restauração.");
                    continue;
                }
                // Entries are added directly, without AddRelic's cap and uniqueness checks, so the
                // saved list is reproduced as stored, duplicates included.
                _activeRelics.Add(relic);
                OnRelicAcquired?.Invoke(relic);
                restored++;
            }

            if (restored > 0) Log($"{restored} relíquia(s) restaurada(s) da run salva.");
        }

        private void Log(string message)
        {
            if (_showDebugLogs) Debug.Log($"{LOG_PREFIX} {message}");
        }
    }
}
