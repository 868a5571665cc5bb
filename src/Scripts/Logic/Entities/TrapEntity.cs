/*
 * Runs a trap card placed on the battlefield: it holds a number of charges and reacts to enemies
 * hurting or killing player units. Initialize sets the charges and lifetime, then subscribes to
 * phase changes and to the bus's damage and kill events. Both events lead to TryTriggerTrap, which
 * runs the linked ability with the guarded unit as caster and the enemy as primary target,
 * spending one charge per successful run. The trap destroys itself when its charges reach zero or,
 * if it is not permanent, when its lifetime runs out, counted on each Shopping phase. OnDestroy
 * unbinds the events and frees the bench slot.
 */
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
    /// 陷阱系卡片在战场上的实体
    /// - 监听战斗事件触发技能
    /// - 消耗充能直到耗尽
    /// </summary>
    public class TrapEntity : MonoBehaviour
    {
        public CardDefSO SourceCard => _sourceCard;
        public int RemainingCharges => _remainingCharges;
        public int RemainingRounds => _remainingRounds;
        public bool IsInitialized => _isInitialized;
        public bool IsExpired => _remainingCharges <= 0;
        /// <summary>
        /// Never true for a permanent trap, whose round count is not decremented.
        /// </summary>
        public bool IsRoundExpired => !_isPermanent && _remainingRounds <= 0;
        public string DisplayName => _sourceCard?.EffectiveDisplayName ?? "Trap";

        public BenchSlot OccupiedSlot => _occupiedSlot;
        /// <summary>
        /// The same refund rule as buildings: cost times percent, rounded with halves going to
        /// even, and 0 without a card.
        /// </summary>
        public int RefundAmount => _sourceCard != null ? Mathf.RoundToInt(_sourceCard.EffectiveCost * _sourceCard.RefundPercent) : 0;
        public bool IsPermanent => _isPermanent;
        private CardDefSO _sourceCard;
        private BenchSlot _occupiedSlot;
        private int _remainingCharges;
        private int _remainingRounds;
        private bool _isInitialized;
        private bool _isPermanent;
        private static readonly Color TRAP_COLOR = new Color(0.9f, 0.3f, 0.3f);
        private static readonly Color EXPIRE_COLOR = new Color(0.7f, 0.3f, 0.3f);
        private static readonly Color ACTIVATE_COLOR = new Color(1f, 0.6f, 0.2f);
        private static readonly Color PLACE_COLOR = new Color(0.9f, 0.4f, 0.4f);
        /// <summary>
        /// Guards the bus subscription, because binding is tried in Initialize and again at every
        /// Combat phase.
        /// </summary>
        private bool _isBound;

        public void Initialize(CardDefSO cardDef, BenchSlot slot = null)
        {
            if (cardDef == null) return;

            _sourceCard = cardDef;
            _occupiedSlot = slot;
            // A card with zero or negative Charges still gets one charge. For example, Charges 0
            // gives 1 and Charges 3 gives 3.
            _remainingCharges = cardDef.Charges > 0 ? cardDef.Charges : 1;
            _isInitialized = true;
            // A Lifetime of zero or less makes the trap permanent, and int.MaxValue is stored only
            // as a display value.
            _isPermanent = cardDef.Lifetime <= 0;
            _remainingRounds = _isPermanent ? int.MaxValue : cardDef.Lifetime;

            // 监听阶段切换，用于轮次倒计时与战斗开始时绑定
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            }

            BindToBattleEventBus();

            // The placement text is given the starting charge count.
            SpawnText("ui_card_trap_placed".Loc(_remainingCharges), PLACE_COLOR, 1.3f);
        }

        private void BindToBattleEventBus()
        {
            if (_isBound || _sourceCard?.LinkedAbility == null || BattleEventBus.Instance == null) return;
            BattleEventBus.Instance.OnDamageDealt += OnBattleEvent_DamageDealt;
            BattleEventBus.Instance.OnEntityKilled += OnBattleEvent_UnitKilled;
            _isBound = true;
        }

        private void UnbindFromBattleEventBus()
        {
            if (!_isBound) return;
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnDamageDealt -= OnBattleEvent_DamageDealt;
                BattleEventBus.Instance.OnEntityKilled -= OnBattleEvent_UnitKilled;
            }
            _isBound = false;
        }

        void OnDestroy()
        {
            // This is the only unbinding when the trap is sold, because Sell destroys without
            // unsubscribing first.
            UnbindFromBattleEventBus();
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }
            ReleaseSlot();
        }

        // ====================================================
        // 生命周期
        // ====================================================

        private void OnPhaseChanged(GamePhase newPhase)
        {
            // Combat only rebinds here. The check below then returns for Combat, since only
            // Shopping counts down.
            if (newPhase == GamePhase.Combat)
            {
                BindToBattleEventBus();
            }
            if (newPhase != GamePhase.Shopping || _isPermanent) return;

            // Example with Lifetime 2: the first Shopping phase leaves 1 and shows the countdown,
            // and the second reaches 0 and expires the trap.
            _remainingRounds--;

            if (_remainingRounds <= 0)
            {
                SpawnText("ui_card_expired".Loc(), EXPIRE_COLOR, 1.5f);
                // Dropping events before the delayed Destroy stops the trap from firing again
                // during that half-second.
                UnsubscribeAll();
                Destroy(gameObject, 0.5f);
                return;
            }

            if (_remainingRounds <= 2)
            {
                SpawnText("ui_card_rounds_left".Loc(_remainingRounds), EXPIRE_COLOR, 1.1f);
            }
        }

        // ====================================================
        // 事件总线监听
        // ====================================================

        /// <summary>
        /// 敌方单位对我方单位造成伤害时：检查敌方攻击是否命中友方单位
        /// </summary>
        private void OnBattleEvent_DamageDealt(DamageEventData data)
        {
            // A trap with no charges left ignores damage even before it is destroyed.
            if (!_isInitialized || IsExpired || _sourceCard?.LinkedAbility == null) return;

            UnitEntity attacker = (data.Attacker as GameObject)?.GetComponent<UnitEntity>();
            UnitEntity target = (data.Target as GameObject)?.GetComponent<UnitEntity>();
            
            // 只有当敌方攻击命中我方单位时才触发
            if (attacker == null || attacker.Team != Team.Enemy || target == null || target.Team != Team.Player) return;

            // The hit player unit is the one guarded, and the enemy attacker is passed on as the
            // ability's target.
            TryTriggerTrap(target, attacker);
        }

        /// <summary>
        /// 我方单位死亡时：检查是否为敌方杀害的，若是则触发
        /// </summary>
        private void OnBattleEvent_UnitKilled(GameObject killerObj, GameObject victimObj)
        {
            // The components are looked up before the guard. Null objects give null here and are
            // rejected by the victim check.
            UnitEntity victim = victimObj?.GetComponent<UnitEntity>();
            UnitEntity killer = killerObj?.GetComponent<UnitEntity>();
            if (!_isInitialized || IsExpired || _sourceCard?.LinkedAbility == null) return;
            
            // 只有当受害者是我方单位时才处理
            if (victim == null || victim.Team != Team.Player) return;
            
            // 击杀者存在且是敌方时触发
            if (killer != null && killer.Team == Team.Enemy)
            {
                // A player death with no killer, or with a non-enemy killer, does not trigger the
                // trap.
                TryTriggerTrap(victim, killer);
            }
        }

        // ====================================================
        // 技能触发逻辑
        // ====================================================

        /// <summary>
        /// 尝试触发陷阱技能
        /// </summary>
        /// <param name="targetUnit">被守护的单位（陷阱的作用对象）</param>
        /// <param name="attackerUnit">敌方攻击者（作为技能主目标）</param>
        private void TryTriggerTrap(UnitEntity targetUnit, UnitEntity attackerUnit)
        {
            if (IsExpired || _sourceCard?.LinkedAbility == null || targetUnit == null || attackerUnit == null) return;

            var ability = _sourceCard.LinkedAbility;
            // 陷阱触发时通常需要知道「谁被攻击」以及「谁是攻击者」
            var ctx = AbilityContext.Create(targetUnit, ability, AbilityTrigger.Passive);
            // The context always carries the Passive trigger, whichever bus event led here. The
            // guarded unit is the caster and the attacker is set as the primary target.
            ctx.PrimaryTarget = attackerUnit;  // 将攻击者作为主目标

            // Only CanUse is checked on this path, and a charge is spent only when the ability
            // actually runs.
            if (ability.CanUse(ctx))
            {
                ability.Execute(ctx);
                ConsumeCharge();
                // The text is built after ConsumeCharge, so it shows the count after the spend. On
                // the last charge it shows 0 and follows the out-of-charges text, with Destroy
                // already scheduled.
                string triggerMsg = "ui_card_trap_triggered".Loc(ability.AbilityName.Value, _remainingCharges);
                SpawnText(triggerMsg, ACTIVATE_COLOR, 1.2f);
            }
        }

        /// <summary>
        /// Public, so other code can spend a charge too. Calls made after the charges reach zero
        /// change nothing.
        /// </summary>
        public void ConsumeCharge()
        {
            if (IsExpired) return;
            _remainingCharges--;
            if (IsExpired)
            {
                SpawnText("ui_card_out_of_charges".Loc(), EXPIRE_COLOR, 1.4f);
                // Unsubscribing keeps later events from reaching the trap while the half-second
                // destroy delay runs.
                UnsubscribeAll();
                Destroy(gameObject, 0.5f);
            }
        }

        // ============================================================
        // 占位管理
        // ============================================================

        public void SetOccupiedSlot(BenchSlot slot) => _occupiedSlot = slot;

        private void ReleaseSlot()
        {
            if (_occupiedSlot != null)
            {
                // The controller lookup result is passed to the slot without a null check, then
                // the reference is cleared so repeated calls do nothing.
                var nonUnitController = GetComponent<NonUnitInteractionController>();
                _occupiedSlot.ReleaseNonUnitOccupant(nonUnitController);
                _occupiedSlot = null;
            }
        }

        // ====================================================
        // 出售
        // ====================================================

        public void Sell()
        {
            int refund = RefundAmount;
            if (refund > 0 && CurrencyManager.Instance != null)
            {
                CurrencyManager.Instance.AddGold(refund, "ui_sell_source".Loc(DisplayName));
                SpawnText("ui_sell_price".Loc(refund), new Color(1f, 0.85f, 0.2f), 1.4f);
            }
            // Gold is paid only for a positive refund and an available CurrencyManager.
            // Destruction happens either way, and the slot is freed through OnDestroy.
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

            // Floating text appears 1.2 units above the trap.
            Vector3 spawnPos = transform.position + Vector3.up * 1.2f;
            FloatingTextManager.Instance.SpawnText(text, spawnPos, color, scale);
        }

        /// <summary>
        /// Traps count rounds by phase, so only the phase event is removed here alongside the bus
        /// handlers.
        /// </summary>
        private void UnsubscribeAll()
        {
            UnbindFromBattleEventBus();

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;
            }
        }
    }
}
