using System;
using UnityEngine;
using Forge.Core.Abilities;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;

namespace Forge.Core.Systems.Events
{
    /// <summary>
    /// Barramento global de eventos da partida (combate, loja, mão, evolução, economia, progressão).
    ///
    /// Quem produz chama Trigger…(); quem escuta assina On… — nenhum dos lados conhece o outro.
    /// É o único elo entre a compra na loja (ShopManager → TriggerUnitPurchased /
    /// TriggerNonUnitCardPurchased) e a mão (PlayerHandController.OnUnitPurchased / OnNonUnitPurchased).
    ///
    /// Ciclo de vida:
    /// - Um barramento por cena (não sobrevive à troca de cena). Sistemas persistentes
    ///   (QuestManager) reassinam pelo evento estático OnBusInitialized.
    /// - Criado sob demanda: o primeiro acesso a Instance encontra o barramento da cena
    ///   ou cria um, para que quem assina no OnEnable/Start nunca perca os eventos.
    /// </summary>
    public class BattleEventBus : MonoBehaviour
    {
        private static BattleEventBus _instance;
        private static bool _isQuitting;

        /// <summary>
        /// Barramento da cena atual. Criado sob demanda (exceto durante o encerramento do jogo).
        /// </summary>
        public static BattleEventBus Instance
        {
            get
            {
                if (_instance == null && !_isQuitting)
                {
                    _instance = FindFirstObjectByType<BattleEventBus>();
                    if (_instance == null)
                    {
                        var go = new GameObject("BattleEventBus");
                        _instance = go.AddComponent<BattleEventBus>();
                    }
                }
                return _instance;
            }
            private set => _instance = value;
        }

        /// <summary>Disparado quando um novo barramento fica pronto (nova cena ou recriação).</summary>
        public static event Action OnBusInitialized;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;

        // ═══════════════════════════════════════════════════════════
        // COMBATE
        // ═══════════════════════════════════════════════════════════

        /// <summary>Início do combate (BattleSequencer, fase Combat).</summary>
        public event Action OnCombatStarted;

        /// <summary>Entidade criada em campo (unidade, invocação).</summary>
        public event Action<GameObject> OnEntitySpawned;

        /// <summary>(killer, victim) — killer pode ser null.</summary>
        public event Action<GameObject, GameObject> OnEntityKilled;

        /// <summary>Dano aplicado, com os elementos de atacante e alvo.</summary>
        public event Action<DamageEventData> OnDamageDealt;

        /// <summary>(target, amount) — cura recebida.</summary>
        public event Action<GameObject, float> OnHealReceived;

        /// <summary>(attacker, target) — ataque básico executado.</summary>
        public event Action<GameObject, GameObject> OnAttackPerformed;

        /// <summary>(attacker, evader) — ataque esquivado.</summary>
        public event Action<GameObject, GameObject> OnAttackDodged;

        /// <summary>(caster, ability) — habilidade executada.</summary>
        public event Action<GameObject, AbilitySO> OnAbilityExecuted;

        // ═══════════════════════════════════════════════════════════
        // EVOLUÇÃO / ABSORÇÃO
        // ═══════════════════════════════════════════════════════════

        /// <summary>Evolução (ou regressão, ToStage &lt; FromStage) concluída.</summary>
        public event Action<EvolutionEventData> OnEvolutionComplete;

        /// <summary>Absorção concluída (unidade ou carta absorvida).</summary>
        public event Action<AbsorptionEventData> OnAbsorptionComplete;

        /// <summary>(absorber, cardStats) — carta da mão absorvida por uma unidade.</summary>
        public event Action<UnitEntity, UnitStatsSO> OnCardAbsorbed;

        // ═══════════════════════════════════════════════════════════
        // LOJA / MÃO / BANCO
        // ═══════════════════════════════════════════════════════════

        /// <summary>(unitStats, isShiny) — unidade comprada: a mão cria a carta.</summary>
        public event Action<UnitStatsSO, bool> OnUnitPurchased;

        /// <summary>Carta não-unidade comprada: a mão cria a carta.</summary>
        public event Action<CardDefSO> OnNonUnitCardPurchased;

        /// <summary>(unit, goldReceived) — unidade vendida.</summary>
        public event Action<UnitEntity, int> OnUnitSold;

        /// <summary>Unidade do tabuleiro devolvida à mão.</summary>
        public event Action<UnitEntity> OnUnitReturnedToHand;

        /// <summary>Nova quantidade de cartas na mão.</summary>
        public event Action<int> OnPlayerHandChanged;

        /// <summary>(oldGold, newGold).</summary>
        public event Action<int, int> OnGoldChanged;

        // ═══════════════════════════════════════════════════════════
        // SINERGIAS
        // ═══════════════════════════════════════════════════════════

        /// <summary>Sinergias do time recalculadas.</summary>
        public event Action OnSynergiesRecalculated;

        // ═══════════════════════════════════════════════════════════
        // PROGRESSÃO (Dex, waves, Honra)
        // ═══════════════════════════════════════════════════════════

        /// <summary>speciesId — espécie vista/adquirida.</summary>
        public event Action<string> OnUnitDiscovered;

        /// <summary>speciesId — espécie shiny vista/adquirida.</summary>
        public event Action<string> OnShinyDiscovered;

        /// <summary>Wave vencida.</summary>
        public event Action<int> OnWaveCleared;

        /// <summary>difficultyIndex — run de Honra vencida.</summary>
        public event Action<int> OnRunWon;

        /// <summary>bossId (nome do nível) — chefe derrotado.</summary>
        public event Action<string> OnBossDefeated;

        /// <summary>levelIndex — novo nível de Honra desbloqueado.</summary>
        public event Action<int> OnHonorLevelUnlocked;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                // Só o componente duplicado sai: o GameObject pode carregar outros sistemas
                Destroy(this);
                return;
            }

            _instance = this;
            _isQuitting = false;
            Application.quitting -= HandleApplicationQuitting;
            Application.quitting += HandleApplicationQuitting;

            Log("Barramento inicializado.");
            OnBusInitialized?.Invoke();
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private static void HandleApplicationQuitting()
        {
            _isQuitting = true;
        }

        // ═══════════════════════════════════════════════════════════
        // TRIGGERS — COMBATE
        // ═══════════════════════════════════════════════════════════

        public void TriggerCombatStarted()
        {
            Log("CombatStarted");
            OnCombatStarted?.Invoke();
        }

        public void TriggerEntitySpawned(GameObject entity)
        {
            if (entity == null) return;
            OnEntitySpawned?.Invoke(entity);
        }

        public void TriggerEntityKilled(GameObject killer, GameObject victim)
        {
            if (victim == null) return;
            Log($"EntityKilled: {victim.name} por {(killer != null ? killer.name : "—")}");
            OnEntityKilled?.Invoke(killer, victim);
        }

        public void TriggerDamageDealt(GameObject attacker, GameObject target, float damage, bool isCritical,
            ElementType attackerElement, ElementType targetElement)
        {
            OnDamageDealt?.Invoke(new DamageEventData
            {
                Attacker = attacker,
                Target = target,
                Damage = damage,
                IsCritical = isCritical,
                AttackerElement = attackerElement,
                TargetElement = targetElement
            });
        }

        public void TriggerHealReceived(GameObject target, float amount)
        {
            if (target == null) return;
            OnHealReceived?.Invoke(target, amount);
        }

        public void TriggerAttackPerformed(GameObject attacker, GameObject target)
        {
            OnAttackPerformed?.Invoke(attacker, target);
        }

        public void TriggerAttackDodged(GameObject attacker, GameObject evader)
        {
            OnAttackDodged?.Invoke(attacker, evader);
        }

        public void TriggerAbilityExecuted(GameObject caster, AbilitySO ability)
        {
            OnAbilityExecuted?.Invoke(caster, ability);
        }

        // ═══════════════════════════════════════════════════════════
        // TRIGGERS — EVOLUÇÃO / ABSORÇÃO
        // ═══════════════════════════════════════════════════════════

        /// <summary>Evolução (ou regressão) de uma unidade: oldStats é a forma anterior.</summary>
        public void TriggerEvolutionComplete(UnitEntity unit, UnitStatsSO oldStats, EvolutionStage fromStage, EvolutionStage toStage)
        {
            var data = new EvolutionEventData
            {
                Unit = unit,
                OldStats = oldStats,
                FromStage = fromStage,
                ToStage = toStage,
                DominantElement = GetDominantElement(unit)
            };

            Log($"EvolutionComplete: {fromStage} → {toStage}");
            OnEvolutionComplete?.Invoke(data);
        }

        /// <summary>Unidade absorveu outra unidade do tabuleiro.</summary>
        public void TriggerAbsorptionComplete(UnitEntity absorber, int totalAbsorptions)
        {
            OnAbsorptionComplete?.Invoke(new AbsorptionEventData
            {
                Absorber = absorber,
                TotalAbsorptions = totalAbsorptions,
                Element = GetDominantElement(absorber)
            });
        }

        /// <summary>Unidade absorveu uma carta da mão: também conta como absorção concluída.</summary>
        public void TriggerCardAbsorbed(UnitEntity absorber, UnitStatsSO cardStats)
        {
            OnCardAbsorbed?.Invoke(absorber, cardStats);

            int total = absorber != null && absorber.EvolutionData != null ? absorber.EvolutionData.TotalAbsorptions : 0;
            OnAbsorptionComplete?.Invoke(new AbsorptionEventData
            {
                Absorber = absorber,
                TotalAbsorptions = total,
                Element = cardStats != null ? cardStats.Element : GetDominantElement(absorber)
            });
        }

        // ═══════════════════════════════════════════════════════════
        // TRIGGERS — LOJA / MÃO / ECONOMIA
        // ═══════════════════════════════════════════════════════════

        public void TriggerUnitPurchased(UnitStatsSO unit, bool isShiny)
        {
            if (unit == null) return;
            Log($"UnitPurchased: {unit.name}{(isShiny ? " (shiny)" : "")}");
            OnUnitPurchased?.Invoke(unit, isShiny);
        }

        public void TriggerNonUnitCardPurchased(CardDefSO card)
        {
            if (card == null) return;
            Log($"NonUnitCardPurchased: {card.name}");
            OnNonUnitCardPurchased?.Invoke(card);
        }

        public void TriggerUnitSold(UnitEntity unit, int gold)
        {
            OnUnitSold?.Invoke(unit, gold);
        }

        public void TriggerUnitReturnedToHand(UnitEntity unit)
        {
            OnUnitReturnedToHand?.Invoke(unit);
        }

        public void TriggerPlayerHandChanged(int cardCount)
        {
            OnPlayerHandChanged?.Invoke(cardCount);
        }

        public void TriggerGoldChanged(int oldGold, int newGold)
        {
            OnGoldChanged?.Invoke(oldGold, newGold);
        }

        public void TriggerSynergiesRecalculated()
        {
            OnSynergiesRecalculated?.Invoke();
        }

        // ═══════════════════════════════════════════════════════════
        // TRIGGERS — PROGRESSÃO
        // ═══════════════════════════════════════════════════════════

        public void TriggerUnitDiscovered(string speciesId)
        {
            if (string.IsNullOrEmpty(speciesId)) return;
            OnUnitDiscovered?.Invoke(speciesId);
        }

        public void TriggerShinyDiscovered(string speciesId)
        {
            if (string.IsNullOrEmpty(speciesId)) return;
            OnShinyDiscovered?.Invoke(speciesId);
        }

        public void TriggerWaveCleared(int wave)
        {
            Log($"WaveCleared: {wave}");
            OnWaveCleared?.Invoke(wave);
        }

        public void TriggerRunWon(int difficultyIndex)
        {
            Log($"RunWon: dificuldade {difficultyIndex}");
            OnRunWon?.Invoke(difficultyIndex);
        }

        public void TriggerBossDefeated(string bossId)
        {
            Log($"BossDefeated: {bossId}");
            OnBossDefeated?.Invoke(bossId);
        }

        public void TriggerHonorLevelUnlocked(int levelIndex)
        {
            OnHonorLevelUnlocked?.Invoke(levelIndex);
        }

        // ═══════════════════════════════════════════════════════════
        // HELPERS
        // ═══════════════════════════════════════════════════════════

        private static ElementType GetDominantElement(UnitEntity unit)
        {
            if (unit == null) return ElementType.None;

            var evolution = unit.EvolutionData;
            if (evolution != null)
            {
                var dominant = evolution.GetDominantElement();
                if (dominant != ElementType.None) return dominant;
            }

            return unit.Element;
        }

        private void Log(string msg)
        {
            if (_showDebugLogs)
                Debug.Log($"<color=#FFA500>[BattleEventBus]</color> {msg}");
        }
    }
}
