using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Core.Infrastructure.Demo;

namespace Forge.Core.Systems.Synergy
{
    /// <summary>
    /// Calcula as sinergias (Wu Xing) ativas do time do jogador.
    ///
    /// - Time: unidades Team.Player registradas no BattleManager (as mesmas que o GameLoopManager conta
    ///   em HasPlayerUnitsOnField), vivas e ativas em campo.
    /// - Sinergias candidatas: a pool da run (SynergyPoolController); sem controller ou com a pool vazia,
    ///   os defaults do database serializado aqui. Sinergias bloqueadas pela demo ficam de fora.
    /// - Tier ativo: o mais alto (Tiers vão do menor pro maior) cujos Requirements (AND) são todos
    ///   atendidos — "pelo menos N unidades do elemento X". Só os bônus do tier ativo valem.
    /// - Recalcula quando o tabuleiro muda (SlotManager, BattleEventBus, pool, entrada na BattleIntro)
    ///   e, por segurança, compara o time a cada _pollInterval. Durante Combat/Resolution o resultado
    ///   fica congelado: unidades mortas não desligam a sinergia no meio da luta.
    /// - Depois de cada recálculo: OnSynergyDeactivated/OnSynergyActivated por sinergia que mudou,
    ///   OnSynergiesChanged e BattleEventBus.TriggerSynergiesRecalculated().
    /// </summary>
    public class TeamSynergySystem : MonoBehaviour
    {
        public static TeamSynergySystem Instance { get; private set; }

        /// <summary>
        /// Efeito especial (SynergyEffectDefinition) de um tier ativo, com a sinergia de origem —
        /// o MasteryEffectHandler filtra por tipo e confere quem contribui para SourceSynergy.
        /// </summary>
        public class ActiveSynergyEffect
        {
            public SynergyDefinitionSO SourceSynergy;
            public SynergyTierDefinition SourceTier;
            public SynergyEffectDefinition Definition;

            public ActiveSynergyEffect(SynergyDefinitionSO sourceSynergy, SynergyTierDefinition sourceTier, SynergyEffectDefinition definition)
            {
                SourceSynergy = sourceSynergy;
                SourceTier = sourceTier;
                Definition = definition;
            }
        }

        [Header("═══ DADOS ═══")]
        [Tooltip("Usado quando não há SynergyPoolController na cena (ou a pool dele está vazia): valem os defaults deste database.")]
        [SerializeField] private SynergyDatabaseSO _database;

        [Header("═══ RECÁLCULO ═══")]
        [Tooltip("Intervalo (s, tempo real) da checagem de segurança do time, para mudanças que não passam por evento.")]
        [SerializeField] private float _pollInterval = 0.25f;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        // Estado calculado
        private readonly Dictionary<string, ActiveSynergyState> _activeSynergies = new Dictionary<string, ActiveSynergyState>();
        private readonly Dictionary<string, int> _unitCounts = new Dictionary<string, int>();
        private readonly List<ActiveSynergyEffect> _activeEffects = new List<ActiveSynergyEffect>();
        private readonly Dictionary<ElementType, int> _elementCounts = new Dictionary<ElementType, int>();
        private readonly List<SynergyDefinitionSO> _pool = new List<SynergyDefinitionSO>();

        // Assinatura do último time/pool calculado (detecção de mudança sem evento)
        private readonly List<UnitEntity> _lastUnits = new List<UnitEntity>();
        private readonly List<ElementType> _lastElements = new List<ElementType>();
        private readonly List<SynergyDefinitionSO> _lastPool = new List<SynergyDefinitionSO>();
        private readonly List<UnitEntity> _scratchUnits = new List<UnitEntity>();
        private readonly List<SynergyDefinitionSO> _scratchPool = new List<SynergyDefinitionSO>();

        private bool _isDirty = true;
        private int _dirtyFrame = -1;
        private float _nextPollTime;
        private bool _hasCalculated;

        // Fontes de evento assinadas (reassinadas quando a instância muda, como o GameplayAudioBridge)
        private BattleEventBus _currentBus;
        private SlotManager _currentSlotManager;
        private SynergyPoolController _currentPool;
        private GameLoopManager _currentLoop;

        #region Events

        /// <summary>Sinergias recalculadas com alguma mudança (contagens ou tiers). Arg: cópia das ativas.</summary>
        public event Action<Dictionary<string, ActiveSynergyState>> OnSynergiesChanged;

        /// <summary>Sinergia ativada ou trocou de tier (arg: tier agora ativo).</summary>
        public event Action<SynergyDefinitionSO, SynergyTierDefinition> OnSynergyActivated;

        /// <summary>Sinergia perdeu o tier (ou caiu da maestria para um tier comum).</summary>
        public event Action<SynergyDefinitionSO> OnSynergyDeactivated;

        #endregion

        #region Properties

        /// <summary>Sinergias com tier ativo, por SynergyId.</summary>
        public IReadOnlyDictionary<string, ActiveSynergyState> ActiveSynergies => _activeSynergies;

        #endregion

        #region Unity Lifecycle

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
            RefreshSubscriptions();
            Recalculate();
        }

        private void Update()
        {
            RefreshSubscriptions();

            if (!CanRecalculate()) return;

            if (_isDirty && Time.frameCount > _dirtyFrame)
            {
                // Um frame de atraso: Destroy só remove a unidade no fim do frame do evento
                Recalculate();
                return;
            }

            if (Time.unscaledTime >= _nextPollTime)
            {
                _nextPollTime = Time.unscaledTime + Mathf.Max(0.05f, _pollInterval);
                if (!_hasCalculated || HasTeamOrPoolChanged())
                    Recalculate();
            }
        }

        private void OnDestroy()
        {
            UnsubscribeAll();
            if (Instance == this) Instance = null;
        }

        #endregion

        #region Public API

        /// <summary>Unidades do time que contam para a sinergia (0 se não está na pool).</summary>
        public int GetUnitCountForSynergy(string synergyId)
        {
            if (string.IsNullOrEmpty(synergyId)) return 0;
            return _unitCounts.TryGetValue(synergyId, out int count) ? count : 0;
        }

        /// <summary>
        /// True se a unidade (do jogador) tem um dos elementos exigidos pela sinergia.
        /// Requisito com ElementType.None aceita qualquer elemento.
        /// </summary>
        public bool DoesUnitContributeToSynergy(UnitEntity unit, SynergyDefinitionSO synergy)
        {
            if (unit == null || synergy == null) return false;
            if (unit.Team != Team.Player) return false;
            return MatchesSynergy(unit.Element, synergy);
        }

        /// <summary>Soma de um bônus meta (ouro, juros, shiny, desconto, reroll, cura) dos tiers ativos.</summary>
        public float GetMetaBonus(SynergyMetaBonusType bonusType)
        {
            float total = 0f;
            foreach (var state in _activeSynergies.Values)
            {
                var tier = state.CurrentTier;
                if (tier == null || tier.MetaBonuses == null) continue;

                foreach (var meta in tier.MetaBonuses)
                {
                    if (meta.BonusType == bonusType)
                        total += meta.Value;
                }
            }
            return total;
        }

        /// <summary>
        /// Bônus de stat somado dos tiers ativos para esta unidade, na escala que o StatModifierCalculator
        /// soma: fração do multiplicador (0.1 = +10%) para ATK/SPD/HP/DEF, valor absoluto para
        /// crítico/esquiva/multiplicador de crítico/penetração. Bônus não-global só vale para quem contribui.
        /// Modo Flat em stats multiplicativos vira fração do valor base da unidade.
        /// </summary>
        public float GetAggregatedStatBonus(SynergyStatType statType, UnitEntity unit)
        {
            if (unit == null || unit.Team != Team.Player) return 0f;

            float total = 0f;
            foreach (var state in _activeSynergies.Values)
            {
                var tier = state.CurrentTier;
                if (tier == null || tier.StatBonuses == null) continue;

                foreach (var bonus in tier.StatBonuses)
                {
                    if (bonus.StatType != statType) continue;
                    if (!bonus.IsGlobal && !DoesUnitContributeToSynergy(unit, state.Definition)) continue;

                    total += bonus.Mode == StatBonusMode.Flat
                        ? FlatToStatFraction(statType, bonus.Value, unit)
                        : bonus.Value;
                }
            }
            return total;
        }

        /// <summary>Efeitos especiais dos tiers ativos (regeneração, escudo, queimadura, maestrias...).</summary>
        public IReadOnlyList<ActiveSynergyEffect> GetActiveSynergyEffects()
        {
            return _activeEffects;
        }

        #endregion

        #region Calculation

        /// <summary>
        /// Recalcula contagens e tiers, aplica o novo estado e dispara os eventos das mudanças.
        /// </summary>
        private void Recalculate()
        {
            _isDirty = false;
            _hasCalculated = true;
            _nextPollTime = Time.unscaledTime + Mathf.Max(0.05f, _pollInterval);

            BuildPool(_pool);
            CollectTeamUnits(_scratchUnits);
            RememberSignature(_scratchUnits, _pool);

            _elementCounts.Clear();
            foreach (var unit in _scratchUnits)
            {
                _elementCounts.TryGetValue(unit.Element, out int c);
                _elementCounts[unit.Element] = c + 1;
            }

            var newCounts = new Dictionary<string, int>();
            var newActive = new Dictionary<string, ActiveSynergyState>();

            foreach (var synergy in _pool)
            {
                string id = synergy.SynergyId;
                int count = CountUnitsFor(synergy);
                newCounts[id] = count;

                int tierIndex = count > 0 ? FindActiveTierIndex(synergy) : -1;
                if (tierIndex < 0) continue;

                // Reaproveita o estado se o tier não mudou
                if (_activeSynergies.TryGetValue(id, out var previous) &&
                    previous.Definition == synergy && previous.CurrentTierIndex == tierIndex)
                {
                    newActive[id] = previous;
                    continue;
                }

                newActive[id] = new ActiveSynergyState(synergy)
                {
                    CurrentTier = synergy.Tiers[tierIndex],
                    CurrentTierIndex = tierIndex
                };
            }

            // Diferenças contra o estado anterior
            var deactivated = new List<SynergyDefinitionSO>();
            var activated = new List<ActiveSynergyState>();
            bool changed = newCounts.Count != _unitCounts.Count;

            foreach (var kvp in newCounts)
            {
                if (!_unitCounts.TryGetValue(kvp.Key, out int oldCount) || oldCount != kvp.Value)
                    changed = true;
            }

            foreach (var kvp in _activeSynergies)
            {
                if (!newActive.TryGetValue(kvp.Key, out var now) || now.Definition != kvp.Value.Definition)
                {
                    deactivated.Add(kvp.Value.Definition);
                }
                else if (now != kvp.Value)
                {
                    // Caiu da maestria para um tier comum: a maestria sai antes do novo tier entrar
                    bool wasMastery = kvp.Value.CurrentTier != null && kvp.Value.CurrentTier.IsMastery;
                    bool isMastery = now.CurrentTier != null && now.CurrentTier.IsMastery;
                    if (wasMastery && !isMastery)
                        deactivated.Add(kvp.Value.Definition);
                }
            }

            foreach (var kvp in newActive)
            {
                if (!_activeSynergies.TryGetValue(kvp.Key, out var before) || before != kvp.Value)
                    activated.Add(kvp.Value);
            }

            if (deactivated.Count > 0 || activated.Count > 0) changed = true;

            // Aplica o novo estado antes dos eventos: quem escuta lê contagens e tiers atualizados
            _unitCounts.Clear();
            foreach (var kvp in newCounts) _unitCounts[kvp.Key] = kvp.Value;

            _activeSynergies.Clear();
            foreach (var kvp in newActive) _activeSynergies[kvp.Key] = kvp.Value;

            RebuildActiveEffects();

            foreach (var synergy in deactivated)
            {
                Log($"Desativada: {synergy.SynergyId}");
                OnSynergyDeactivated?.Invoke(synergy);
            }

            foreach (var state in activated)
            {
                Log($"Ativada: {state.Definition.SynergyId} → tier {state.CurrentTierIndex + 1} ({state.CurrentTier.TierName}) com {GetUnitCountForSynergy(state.Definition.SynergyId)} unidades");
                OnSynergyActivated?.Invoke(state.Definition, state.CurrentTier);
            }

            if (changed)
            {
                Log($"Recalculado: {_scratchUnits.Count} unidades, {_pool.Count} sinergias na pool, {_activeSynergies.Count} ativas");
                OnSynergiesChanged?.Invoke(new Dictionary<string, ActiveSynergyState>(_activeSynergies));
            }

            BattleEventBus.Instance?.TriggerSynergiesRecalculated();
        }

        /// <summary>Pool da run (SynergyPoolController) ou defaults do database; sem nulos, duplicatas ou bloqueadas pela demo.</summary>
        private void BuildPool(List<SynergyDefinitionSO> result)
        {
            result.Clear();

            IEnumerable<SynergyDefinitionSO> source = null;
            var poolController = SynergyPoolController.Instance;
            if (poolController != null)
            {
                var activePool = poolController.GetActivePool();
                if (activePool != null && activePool.Count > 0)
                    source = activePool;
            }

            if (source == null && _database != null)
                source = _database.GetDefaults();

            if (source == null) return;

            var seen = new HashSet<string>();
            foreach (var synergy in source)
            {
                if (synergy == null || string.IsNullOrEmpty(synergy.SynergyId)) continue;
                if (DemoRestrictionService.IsSynergyBlocked(synergy)) continue;
                if (!seen.Add(synergy.SynergyId)) continue;
                result.Add(synergy);
            }
        }

        /// <summary>Unidades do jogador em campo: registradas no BattleManager, vivas e ativas.</summary>
        private void CollectTeamUnits(List<UnitEntity> result)
        {
            result.Clear();
            if (BattleManager.Instance == null) return;

            foreach (var unit in BattleManager.Instance.GetAllUnits())
            {
                if (unit == null || unit.Team != Team.Player) continue;
                if (!unit.gameObject.activeInHierarchy || unit.IsDead) continue;
                if (unit.Stats == null) continue;
                result.Add(unit);
            }
        }

        private int CountUnitsFor(SynergyDefinitionSO synergy)
        {
            int count = 0;
            foreach (var unit in _scratchUnits)
            {
                if (MatchesSynergy(unit.Element, synergy))
                    count++;
            }
            return count;
        }

        /// <summary>Índice do tier mais alto com todos os requisitos atendidos; -1 se nenhum.</summary>
        private int FindActiveTierIndex(SynergyDefinitionSO synergy)
        {
            if (synergy.Tiers == null) return -1;

            for (int i = synergy.Tiers.Count - 1; i >= 0; i--)
            {
                var tier = synergy.Tiers[i];
                if (tier == null || tier.Requirements == null || tier.Requirements.Count == 0) continue;

                bool allMet = true;
                foreach (var requirement in tier.Requirements)
                {
                    if (CountElement(requirement.Element) < requirement.RequiredCount)
                    {
                        allMet = false;
                        break;
                    }
                }

                if (allMet) return i;
            }
            return -1;
        }

        private int CountElement(ElementType element)
        {
            if (element == ElementType.None) return _scratchUnits.Count;
            return _elementCounts.TryGetValue(element, out int count) ? count : 0;
        }

        private static bool MatchesSynergy(ElementType element, SynergyDefinitionSO synergy)
        {
            if (synergy.Tiers == null) return false;

            foreach (var tier in synergy.Tiers)
            {
                if (tier == null || tier.Requirements == null) continue;
                foreach (var requirement in tier.Requirements)
                {
                    if (requirement.Element == ElementType.None || requirement.Element == element)
                        return true;
                }
            }
            return false;
        }

        private void RebuildActiveEffects()
        {
            _activeEffects.Clear();
            foreach (var state in _activeSynergies.Values)
            {
                var tier = state.CurrentTier;
                if (tier == null || tier.Effects == null) continue;

                foreach (var effect in tier.Effects)
                {
                    if (effect != null)
                        _activeEffects.Add(new ActiveSynergyEffect(state.Definition, tier, effect));
                }
            }
        }

        /// <summary>
        /// Converte um bônus plano na fração que o StatModifierCalculator soma ao multiplicador
        /// (ATK/SPD/HP/DEF usam o valor base do estágio atual); chances e multiplicador de crítico são aditivos.
        /// </summary>
        private static float FlatToStatFraction(SynergyStatType statType, float value, UnitEntity unit)
        {
            var stats = unit.Stats;
            if (stats == null) return 0f;

            float baseValue;
            switch (statType)
            {
                case SynergyStatType.Attack:
                    baseValue = stats.AttackDamage * unit.CurrentStage.GetStatMultiplier();
                    break;
                case SynergyStatType.Speed:
                    baseValue = stats.MoveSpeed * unit.CurrentStage.GetStatMultiplier();
                    break;
                case SynergyStatType.MaxHP:
                    baseValue = stats.MaxHealth * unit.CurrentStage.GetHealthMultiplier();
                    break;
                case SynergyStatType.Defense:
                    baseValue = stats.Defense + unit.CurrentStage.GetBaseDefenseBonus();
                    break;
                default:
                    return value;
            }

            return baseValue > 0f ? value / baseValue : 0f;
        }

        #endregion

        #region Change Detection

        /// <summary>Fora de Combat/Resolution/RelicSelection/GameOver (sem GameLoopManager, sempre).</summary>
        private bool CanRecalculate()
        {
            if (GameLoopManager.Instance == null) return true;

            switch (GameLoopManager.Instance.CurrentPhase)
            {
                case GamePhase.Combat:
                case GamePhase.Resolution:
                case GamePhase.RelicSelection:
                case GamePhase.GameOver:
                    return false;
                default:
                    return true;
            }
        }

        private bool HasTeamOrPoolChanged()
        {
            CollectTeamUnits(_scratchUnits);
            if (_scratchUnits.Count != _lastUnits.Count) return true;
            for (int i = 0; i < _scratchUnits.Count; i++)
            {
                if (_scratchUnits[i] != _lastUnits[i] || _scratchUnits[i].Element != _lastElements[i])
                    return true;
            }

            BuildPool(_scratchPool);
            if (_scratchPool.Count != _lastPool.Count) return true;
            for (int i = 0; i < _scratchPool.Count; i++)
            {
                if (_scratchPool[i] != _lastPool[i]) return true;
            }
            return false;
        }

        private void RememberSignature(List<UnitEntity> units, List<SynergyDefinitionSO> pool)
        {
            _lastUnits.Clear();
            _lastElements.Clear();
            foreach (var unit in units)
            {
                _lastUnits.Add(unit);
                _lastElements.Add(unit.Element);
            }

            _lastPool.Clear();
            _lastPool.AddRange(pool);
        }

        private void MarkDirty()
        {
            _isDirty = true;
            _dirtyFrame = Time.frameCount;
        }

        #endregion

        #region Subscriptions

        private void RefreshSubscriptions()
        {
            var bus = BattleEventBus.Instance;
            if (_currentBus != bus)
            {
                UnsubscribeBus();
                _currentBus = bus;
                if (_currentBus != null)
                {
                    _currentBus.OnEntitySpawned += HandleEntitySpawned;
                    _currentBus.OnUnitSold += HandleUnitSold;
                    _currentBus.OnUnitReturnedToHand += HandleUnitChanged;
                    _currentBus.OnEvolutionComplete += HandleEvolutionComplete;
                    _currentBus.OnAbsorptionComplete += HandleAbsorptionComplete;
                }
            }

            var slots = SlotManager.Instance;
            if (_currentSlotManager != slots)
            {
                if (_currentSlotManager != null) _currentSlotManager.OnSlotsChanged -= MarkDirty;
                _currentSlotManager = slots;
                if (_currentSlotManager != null) _currentSlotManager.OnSlotsChanged += MarkDirty;
            }

            var poolController = SynergyPoolController.Instance;
            if (_currentPool != poolController)
            {
                if (_currentPool != null) _currentPool.OnPoolChanged -= MarkDirty;
                _currentPool = poolController;
                if (_currentPool != null) _currentPool.OnPoolChanged += MarkDirty;
                MarkDirty();
            }

            var loop = GameLoopManager.Instance;
            if (_currentLoop != loop)
            {
                if (_currentLoop != null) _currentLoop.OnPhaseChanged -= HandlePhaseChanged;
                _currentLoop = loop;
                if (_currentLoop != null) _currentLoop.OnPhaseChanged += HandlePhaseChanged;
            }
        }

        private void UnsubscribeBus()
        {
            if (_currentBus == null) return;
            _currentBus.OnEntitySpawned -= HandleEntitySpawned;
            _currentBus.OnUnitSold -= HandleUnitSold;
            _currentBus.OnUnitReturnedToHand -= HandleUnitChanged;
            _currentBus.OnEvolutionComplete -= HandleEvolutionComplete;
            _currentBus.OnAbsorptionComplete -= HandleAbsorptionComplete;
            _currentBus = null;
        }

        private void UnsubscribeAll()
        {
            UnsubscribeBus();
            if (_currentSlotManager != null) _currentSlotManager.OnSlotsChanged -= MarkDirty;
            if (_currentPool != null) _currentPool.OnPoolChanged -= MarkDirty;
            if (_currentLoop != null) _currentLoop.OnPhaseChanged -= HandlePhaseChanged;
            _currentSlotManager = null;
            _currentPool = null;
            _currentLoop = null;
        }

        private void HandleEntitySpawned(GameObject entity) => MarkDirty();
        private void HandleUnitSold(UnitEntity unit, int gold) => MarkDirty();
        private void HandleUnitChanged(UnitEntity unit) => MarkDirty();
        private void HandleEvolutionComplete(EvolutionEventData data) => MarkDirty();
        private void HandleAbsorptionComplete(AbsorptionEventData data) => MarkDirty();

        /// <summary>Na entrada da BattleIntro o time está fechado: recalcula já, antes das buffs da intro.</summary>
        private void HandlePhaseChanged(GamePhase phase)
        {
            if (phase == GamePhase.BattleIntro)
                Recalculate();
            else
                MarkDirty();
        }

        #endregion

        private void Log(string message)
        {
            if (_showDebugLogs)
                Debug.Log($"<color=#7FD8FF>[TeamSynergySystem]</color> {message}");
        }
    }
}
