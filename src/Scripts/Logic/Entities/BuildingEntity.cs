/*
 * Runs a building card placed on the battlefield: it counts down a lifetime, then destroys itself,
 * and while alive it fires its card's linked ability for player units. Initialize copies the
 * card's settings and subscribes to the game loop's phase and wave events and to the battle event
 * bus. Each wave change spends one round. Each Combat phase resets per-attacker counts, binds to
 * the bus again and applies a Passive ability to living player units. Spawn and damage events from
 * the bus then drive further triggers. Expiry and Sell unsubscribe before Destroy, and OnDestroy
 * also unsubscribes and frees the bench slot.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Systems;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Events;
using Forge.Core.Abilities;
using Forge.Core.Localization;
using Forge.View.UI;


namespace Forge.Core.Logic
{
    /// <summary>
    /// 建造系卡片在战场上的实体
    /// - 轮次倒计时，耗尽后销毁
    /// - 监听事件总线上的战斗事件
    /// </summary>
    public class BuildingEntity : MonoBehaviour
    {
        public CardDefSO SourceCard => _sourceCard;
        public bool IsInitialized => _isInitialized;
        public string DisplayName => _sourceCard?.EffectiveDisplayName ?? "Building";
        public int RemainingRounds => _remainingRounds;
        public bool IsPermanent => _isPermanent;

        public BenchSlot OccupiedSlot => _occupiedSlot;
        /// <summary>
        /// Refund is cost times refund percent, rounded by Mathf.RoundToInt, which sends halves to
        /// the even integer. For example, cost 5 at 0.5 gives 2.5, which becomes 2, and cost 7 at
        /// 0.5 gives 3.5, which becomes 4. With no card the refund is 0.
        /// </summary>
        public int RefundAmount => _sourceCard != null ? Mathf.RoundToInt(_sourceCard.EffectiveCost * _sourceCard.RefundPercent) : 0;
        private CardDefSO _sourceCard;
        private BenchSlot _occupiedSlot;
        private bool _isInitialized;
        private int _remainingRounds;
        private bool _isPermanent;
        /// <summary>
        /// Guards the bus subscription, because binding is tried both in Initialize and at every
        /// Combat phase and must not add the handlers twice.
        /// </summary>
        private bool _isBound;

        public void Initialize(CardDefSO cardDef, BenchSlot slot = null)
        {
            // A null card leaves the entity uninitialized, and every bus handler then returns
            // early on _isInitialized or the missing card.
            if (cardDef == null) return;

            _sourceCard = cardDef;
            _occupiedSlot = slot;
            _isInitialized = true;
            // A Lifetime of zero or less means permanent. RemainingRounds then reads int.MaxValue,
            // and OnWaveChanged returns before it would decrement.
            _isPermanent = cardDef.Lifetime <= 0;
            _remainingRounds = _isPermanent ? int.MaxValue : cardDef.Lifetime;

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
                GameLoopManager.Instance.OnWaveChanged += OnWaveChanged;
            }

            // Binding here is skipped when the bus is absent or the card has no linked ability;
            // the Combat phase handler retries it.
            BindToBattleEventBus();
            SpawnText("ui_card_built".Loc(), BUILDING_COLOR, 1.3f);
        }

        private void BindToBattleEventBus()
        {
            if (_isBound || _sourceCard?.LinkedAbility == null || BattleEventBus.Instance == null) return;
            BattleEventBus.Instance.OnEntitySpawned += OnBattleEvent_UnitSpawned;
            BattleEventBus.Instance.OnDamageDealt += OnBattleEvent_DamageDealt;
            _isBound = true;
        }

        private void UnbindFromBattleEventBus()
        {
            if (!_isBound) return;
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnEntitySpawned -= OnBattleEvent_UnitSpawned;
                BattleEventBus.Instance.OnDamageDealt -= OnBattleEvent_DamageDealt;
            }
            _isBound = false;
        }

        /// <summary>
        /// Both Destroy paths end here. Unbinding a second time does nothing because _isBound is
        /// already false, and removing a delegate that is not subscribed is a no-op in C#.
        /// </summary>
        void OnDestroy()
        {
            UnsubscribeAll();
            ReleaseSlot();
        }

        // ====================================================
        // 生命周期
        // ====================================================

        private void OnPhaseChanged(GamePhase newPhase)
        {
            if (newPhase == GamePhase.Combat)
            {
                // Attack counts restart each combat, so OnAttackCount thresholds are counted per
                // combat, not across combats.
                _allyAttackCounts.Clear();
                BindToBattleEventBus();
                // Units that already exist when combat starts raise no spawn event, so the Passive
                // aura is applied to them here once.
                TriggerAuraForExistingUnits();
            }
        }

        /// <summary>
        /// 战斗阶段开始时，为场上已有的存活单位主动施加一次 Passive 光环。
        /// 新生成的单位由 BattleEventBus.OnEntitySpawned 处理。
        /// </summary>
        private void TriggerAuraForExistingUnits()
        {
            if (!_isInitialized || _sourceCard?.LinkedAbility == null) return;

            // 只有当联动技能是 Passive 光环时需要遍历
            if (_sourceCard.LinkedAbility.Trigger != AbilityTrigger.Passive) return;

            // A missing BattleManager yields null here and no aura is applied.
            var units = BattleManager.Instance?.GetAllUnits();
            if (units == null) return;

            foreach (var unit in units)
            {
                if (unit != null && !unit.IsDead && unit.Team == Team.Player)
                {
                    TryExecuteLinkedAbility(unit, AbilityTrigger.Passive);
                }
            }
        }

        private void OnWaveChanged(int newWave)
        {
            if (_isPermanent) return;

            // Example with Lifetime 3: the first wave change leaves 2 and shows the countdown
            // text, the second leaves 1 and shows it again, and the third reaches 0 and expires
            // the building.
            _remainingRounds--;

            if (_remainingRounds <= 0)
            {
                SpawnText("ui_card_expired".Loc(), EXPIRE_COLOR, 1.5f);
                // Subscriptions are dropped at once so that no wave or battle callback reaches the
                // object during the half-second delay before it is destroyed.
                UnsubscribeAll();
                Destroy(gameObject, 0.5f);
                return;
            }

            // 倒数提示
            if (_remainingRounds <= 2)
            {
                SpawnText("ui_card_rounds_left".Loc(_remainingRounds), EXPIRE_COLOR, 1.1f);
            }
        }

        // ====================================================
        // 事件总线监听
        // ====================================================

        /// <summary>
        /// 单位生成事件：检查是否为友方单位，避免对敌方单位错误触发
        /// </summary>
        private void OnBattleEvent_UnitSpawned(GameObject entityObj)
        {
            // A null object or one without a UnitEntity gives null, and the guard on the next line
            // drops the event.
            UnitEntity unit = entityObj?.GetComponent<UnitEntity>();
            if (!_isInitialized || _sourceCard?.LinkedAbility == null || unit == null) return;
            
            // 检查是否为友方单位（Player 队）
            if (unit.Team != Team.Player) return;

            // 单位生成时，触发所有 Passive 类型的联动技能
            TryExecuteLinkedAbility(unit, AbilityTrigger.Passive);
        }

        // 每个单位的攻击次数记录
        private Dictionary<UnitEntity, int> _allyAttackCounts = new Dictionary<UnitEntity, int>();

        /// <summary>
        /// 伤害事件：检查攻击者是否为友方单位，处理 OnAttack / OnDamage / OnAttackCount 触发
        /// </summary>
        private void OnBattleEvent_DamageDealt(DamageEventData data)
        {
            if (!_isInitialized || _sourceCard?.LinkedAbility == null) return;

            // Attackers that are not GameObjects, or that have no UnitEntity, give null and are
            // ignored.
            UnitEntity attacker = (data.Attacker as GameObject)?.GetComponent<UnitEntity>();
            if (attacker != null && attacker.Team == Team.Player)
            {
                var ability = _sourceCard.LinkedAbility;
                var trigger = ability.Trigger;
                // The match is on the enum name, so any trigger whose name contains Attack or
                // Damage, OnAttackCount included, takes this path.
                string triggerName = trigger.ToString();
                
                // 只要联动技能的触发名包含 Attack 或 Damage 且攻击者是友方，就触发
                if (triggerName.Contains("Attack") || triggerName.Contains("Damage"))
                {
                    // 记录攻击次数
                    if (!_allyAttackCounts.ContainsKey(attacker))
                    {
                        _allyAttackCounts[attacker] = 0;
                    }
                    // Every matching hit increments the count, but only OnAttackCount reads it.
                    // With a threshold of 3, hits 1 and 2 do nothing, hit 3 fires, the count goes
                    // on to 4 and 5, and hit 6 fires again.
                    _allyAttackCounts[attacker]++;

                    // 对于 OnAttackCount 类型，检查是否达到阈值
                    bool shouldTrigger = trigger switch
                    {
                        AbilityTrigger.OnAttackCount => _allyAttackCounts[attacker] > 0 && 
                                                       _allyAttackCounts[attacker] % ability.AttackCountThreshold == 0,
                        _ => true  // OnAttack、OnDamage 等直接触发
                    };

                    if (shouldTrigger)
                    {
                        // The attacker becomes the context unit. This path checks CanUseBasic only
                        // and does not call MatchesTrigger.
                        var ctx = AbilityContext.Create(attacker, ability, trigger);
                        if (ability.CanUseBasic(ctx))
                        {
                            ability.Execute(ctx);
                            SpawnText(ability.AbilityName.Value, ACTIVATE_COLOR, 1.2f);

                            // 触发后保留计数，支持累积逻辑
                        }
                    }
                }
            }
        }

        // ====================================================
        // 联动技能触发
        // ====================================================

        private void TryExecuteLinkedAbility(UnitEntity contextUnit, AbilityTrigger eventTrigger)
        {
            if (_sourceCard?.LinkedAbility == null || contextUnit == null) return;

            // Three gates in order: the exact trigger type, MatchesTrigger against the built
            // context, then CanUse. Any failure returns silently with no floating text.
            var ability = _sourceCard.LinkedAbility;

            // 检查事件触发类型是否匹配技能定义
            if (ability.Trigger != eventTrigger)
            {
                return;
            }

            // 构建上下文
            var ctx = AbilityContext.Create(contextUnit, ability, eventTrigger);

            // 检查是否符合触发条件
            if (!ability.MatchesTrigger(eventTrigger, ctx))
            {
                return;
            }

            // 检查能否使用
            if (!ability.CanUse(ctx))
            {
                return;
            }

            // 执行技能
            ability.Execute(ctx);
            SpawnText(ability.AbilityName.Value, ACTIVATE_COLOR, 1.2f);
        }

        // ============================================================
        // 占位管理
        // ============================================================

        public void SetOccupiedSlot(BenchSlot slot) => _occupiedSlot = slot;

        /// <summary>
        /// The slot is cleared whether or not a NonUnitInteractionController exists, so a later
        /// call does nothing. The occupant is released only when that component is present.
        /// </summary>
        private void ReleaseSlot()
        {
            if (_occupiedSlot != null)
            {
                var nonUnitController = GetComponent<NonUnitInteractionController>();
                if (nonUnitController != null)
                {
                    _occupiedSlot.ReleaseNonUnitOccupant(nonUnitController);
                }
                _occupiedSlot = null;
            }
        }

        // ====================================================
        // 出售
        // ====================================================

        public void Sell()
        {
            // Gold and sale text appear only for a positive refund and an available
            // CurrencyManager. Destruction happens either way.
            int refund = RefundAmount;
            if (refund > 0 && CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.AddGold(refund, "ui_sell_source".Loc(DisplayName));
                SpawnText("ui_sell_price".Loc(refund), new Color(1f, 0.85f, 0.2f), 1.4f);
            }

            // Unsubscribing first stops callbacks before Unity finishes the Destroy at the end of
            // the frame, and OnDestroy then frees the slot.
            UnsubscribeAll();
            Destroy(gameObject);
        }

        // ====================================================
        // 工具
        // ====================================================

        private void SpawnText(string text, Color color, float scale)
        {
            if (FloatingTextManager.Instance == null)
            {
                return;
            }

            // Floating text appears 1.2 units above the entity.
            Vector3 spawnPos = transform.position + Vector3.up * 1.2f;
            FloatingTextManager.Instance.SpawnText(text, spawnPos, color, scale);
        }

        /// <summary>
        /// Shared teardown for expiry, sale and OnDestroy. Each removal is guarded, so calling it
        /// more than once is harmless.
        /// </summary>
        private void UnsubscribeAll()
        {
            UnbindFromBattleEventBus();

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
                GameLoopManager.Instance.OnWaveChanged -= OnWaveChanged;
            }
        }

        /// <summary>
        /// Colours for floating text on placement, expiry countdown and ability activation.
        /// </summary>
        private static readonly Color BUILDING_COLOR = new Color(0.85f, 0.6f, 0.2f);
        private static readonly Color EXPIRE_COLOR = new Color(0.7f, 0.3f, 0.3f);
        private static readonly Color ACTIVATE_COLOR = new Color(0.3f, 0.9f, 0.5f);
    }
}
