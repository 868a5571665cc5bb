/*
 * Applies Honor Mode relic and Oracle blessing effects to player units during battle and shows
 * floating text for them. On enable it hooks battle events (combat start, damage, kill, spawn),
 * relic acquisition, phase changes and blessing application, and it unhooks them on disable. New
 * relics and blessings are queued in two lists, announced over each living player unit when the
 * game enters the Setup phase, and then cleared. The combat handlers stop early unless
 * GameLoopManager reports Honor or Ranked mode and HonorEventSystem exists. They then ask
 * HonorEventSystem for summed effect values to grant shields, life steal, heals on kills and area
 * damage on death.
 */
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Systems.Events;
using Forge.Core.Systems.Combat;
using Forge.Core.StatusEffects;
using Forge.View.UI;
using Forge.Core.Localization;
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Data.Events;
using Forge.Core.Enums;

namespace Forge.Core.Systems.HonorMode
{
    /// <summary>
    /// Bridges the Honor Mode relic system with the game's existing battle/combat systems.
    /// Listens to BattleEventBus events and applies relic effects dynamically.
    /// </summary>
    public class RelicCombatIntegration : MonoBehaviour
    {
        /// <summary>
        /// Newly acquired relics to announce when the next setup phase begins.
        /// This ensures the player gets a clear visual indicator of what new passive buffs they received.
        /// </summary>
        private List<HonorRelicSO> _pendingAnnouncements = new List<HonorRelicSO>();
        /// <summary>
        /// Blessings waiting for the next Setup announcement. HandleBlessingApplied fills this list
        /// and HandlePhaseChanged drains it, in the same way as the relic list above.
        /// </summary>
        private List<OracleBlessingSO> _pendingOracleAnnouncements = new List<OracleBlessingSO>();

        /// <summary>
        /// A manager is subscribed only if its singleton exists when this component is enabled. If
        /// an Instance is still null at that moment, its event stays unhooked until the next
        /// enable, so the managers must be initialised before this component.
        /// </summary>
        private void OnEnable()
        {
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnCombatStarted += HandleCombatStarted;
                BattleEventBus.Instance.OnDamageDealt += HandleDamageDealt;
                BattleEventBus.Instance.OnEntityKilled += HandleEntityKilled;
                BattleEventBus.Instance.OnEntitySpawned += HandleEntitySpawned;
            }

            if (RelicManager.Instance != null)
            {
                RelicManager.Instance.OnRelicAcquired += HandleRelicAcquired;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            }

            if (OracleManager.Instance != null)
            {
                OracleManager.Instance.OnBlessingApplied += HandleBlessingApplied;
            }
        }

        /// <summary>
        /// Mirrors OnEnable so that no handlers are left on singletons that outlive this component.
        /// A manager that is already gone is skipped by its null check.
        /// </summary>
        private void OnDisable()
        {
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnCombatStarted -= HandleCombatStarted;
                BattleEventBus.Instance.OnDamageDealt -= HandleDamageDealt;
                BattleEventBus.Instance.OnEntityKilled -= HandleEntityKilled;
                BattleEventBus.Instance.OnEntitySpawned -= HandleEntitySpawned;
            }

            if (RelicManager.Instance != null)
            {
                RelicManager.Instance.OnRelicAcquired -= HandleRelicAcquired;
            }

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }

            if (OracleManager.Instance != null)
            {
                OracleManager.Instance.OnBlessingApplied -= HandleBlessingApplied;
            }
        }

        private void HandleBlessingApplied(OracleBlessingSO blessing)
        {
            // Null blessings are dropped so the announcement loops never see a null entry.
            if (blessing != null)
            {
                _pendingOracleAnnouncements.Add(blessing);
            }
        }

        /// <summary>
        /// Adds a newly acquired relic to the pending announcements queue.
        /// </summary>
        /// <param name="relic">The newly acquired relic.</param>
        private void HandleRelicAcquired(HonorRelicSO relic)
        {
            // Null relics are skipped. A relic reported twice is queued twice and announced twice.
            if (relic != null)
            {
                _pendingAnnouncements.Add(relic);
            }
        }

        /// <summary>
        /// Triggers visual announcements of active buffs when the Wave Setup phase starts.
        /// Only announces the newly acquired relics from the previous wave.
        /// </summary>
        /// <param name="phase">The new game phase.</param>
        private void HandlePhaseChanged(GamePhase phase)
        {
            // Only the Setup phase triggers announcements. Other phase changes leave both queues
            // untouched, so acquisitions collected during battle wait for the next Setup.
            if (phase == GamePhase.Setup)
            {
                if (_pendingAnnouncements.Count > 0 || _pendingOracleAnnouncements.Count > 0)
                {
                    // Without a BattleManager the queues are not cleared, so their entries carry
                    // over to the next Setup that has one.
                    if (BattleManager.Instance != null)
                    {
                        // Takes a snapshot of the living player units. Each unit shows every
                        // qualifying effect of every queued relic and blessing.
                        var playerUnits = BattleManager.Instance.GetAllUnits()
                            .Where(u => u != null && !u.IsDead && u.Team == Team.Player)
                            .ToList();

                        foreach (var relic in _pendingAnnouncements)
                        {
                            foreach (var unit in playerUnits)
                            {
                                AnnounceSpecificRelicBuffs(unit, relic);
                            }
                        }
                        // Cleared right after announcing, so each acquisition is shown only once.
                        _pendingAnnouncements.Clear();

                        foreach (var blessing in _pendingOracleAnnouncements)
                        {
                            foreach (var unit in playerUnits)
                            {
                                AnnounceSpecificOracleBuffs(unit, blessing);
                            }
                        }
                        _pendingOracleAnnouncements.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Shows text only for effects whose trigger is OnPickup or ConditionalPassive and that are
        /// either element-neutral or match the unit's element. Effect types outside the nine mapped
        /// stats get an empty name and are skipped, and values of zero or below show nothing.
        /// Normal relics show gold text with the relic name; cursed relics show purple text with
        /// the curse label.
        /// </summary>
        private void AnnounceSpecificRelicBuffs(UnitEntity unit, HonorRelicSO relic)
        {
            if (FloatingTextManager.Instance == null) return;

            foreach (var effect in relic.Effects)
            {
                if (effect.Trigger == RelicTrigger.OnPickup || effect.Trigger == RelicTrigger.ConditionalPassive)
                {
                    if (effect.TargetElement == ElementType.None || effect.TargetElement == unit.Element)
                    {
                        string statName = effect.Type switch
                        {
                            RelicEffectType.BonusAttack => "stat_atk".Loc(),
                            RelicEffectType.BonusDefense => "stat_def".Loc(),
                            RelicEffectType.BonusHealth => "stat_maxhp".Loc(),
                            RelicEffectType.BonusSpeed => "stat_speed".Loc(),
                            RelicEffectType.BonusCritChance => "stat_crit".Loc(),
                            RelicEffectType.BonusCritDamage => "stat_critdmg".Loc(),
                            RelicEffectType.BonusDodgeChance => "stat_dodge".Loc(),
                            RelicEffectType.ReduceAttack => "stat_atk".Loc(),
                            RelicEffectType.ReduceMaxHP => "stat_maxhp".Loc(),
                            _ => string.Empty
                        };

                        if (!string.IsNullOrEmpty(statName))
                        {
                            // Value is a fraction. For example, 0.15 with the attack stat becomes
                            // "+15% <atk> (<relic name>)", because 0.15 × 100 is formatted with no
                            // decimals.
                            if (effect.Value > 0 && !relic.IsCursed)
                            {
                                Color announceColor = new Color(1f, 0.84f, 0f); // Gold
                                string text = $"+{effect.Value * 100f:0}% {statName} ({relic.LocalizedName})";
                                FloatingTextManager.Instance.SpawnPermanentBuffText(text, unit.transform.position + Vector3.up * 1.5f, announceColor);
                            }
                            else if (effect.Value > 0 && relic.IsCursed)
                            {
                                string text = $"-{effect.Value * 100f:0}% {statName} ({"combat_curse".Loc()})";
                                FloatingTextManager.Instance.SpawnPermanentBuffText(text, unit.transform.position + Vector3.up * 1.5f, new Color(0.8f, 0.3f, 1f));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same filtering and formatting as the relic announcement, with one difference. A blessing
        /// has no cursed flag, so the penalty branch is chosen by effect type (ReduceAttack or
        /// ReduceMaxHP). Positive bonuses use a lighter purple and the blessing name.
        /// </summary>
        private void AnnounceSpecificOracleBuffs(UnitEntity unit, OracleBlessingSO blessing)
        {
            if (FloatingTextManager.Instance == null) return;

            foreach (var effect in blessing.Effects)
            {
                if (effect.Trigger == RelicTrigger.OnPickup || effect.Trigger == RelicTrigger.ConditionalPassive)
                {
                    if (effect.TargetElement == ElementType.None || effect.TargetElement == unit.Element)
                    {
                        string statName = effect.Type switch
                        {
                            RelicEffectType.BonusAttack => "stat_atk".Loc(),
                            RelicEffectType.BonusDefense => "stat_def".Loc(),
                            RelicEffectType.BonusHealth => "stat_maxhp".Loc(),
                            RelicEffectType.BonusSpeed => "stat_speed".Loc(),
                            RelicEffectType.BonusCritChance => "stat_crit".Loc(),
                            RelicEffectType.BonusCritDamage => "stat_critdmg".Loc(),
                            RelicEffectType.BonusDodgeChance => "stat_dodge".Loc(),
                            RelicEffectType.ReduceAttack => "stat_atk".Loc(),
                            RelicEffectType.ReduceMaxHP => "stat_maxhp".Loc(),
                            _ => string.Empty
                        };

                        if (!string.IsNullOrEmpty(statName))
                        {
                            // Both Reduce types are excluded here so they fall through to the
                            // minus-sign branch below. A ReduceAttack of 0.2 therefore reads
                            // "-20%" and not "+20%".
                            if (effect.Value > 0 && effect.Type != RelicEffectType.ReduceAttack && effect.Type != RelicEffectType.ReduceMaxHP)
                            {
                                Color announceColor = new Color(0.8f, 0.5f, 1f); // Purple tint for Oracle
                                string text = $"+{effect.Value * 100f:0}% {statName} ({blessing.LocalizedName})";
                                FloatingTextManager.Instance.SpawnPermanentBuffText(text, unit.transform.position + Vector3.up * 1.5f, announceColor);
                            }
                            else if (effect.Value > 0)
                            {
                                string text = $"-{effect.Value * 100f:0}% {statName} ({"combat_curse".Loc()})";
                                FloatingTextManager.Instance.SpawnPermanentBuffText(text, unit.transform.position + Vector3.up * 1.5f, new Color(0.8f, 0.3f, 1f));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each time a player unit spawns in Honor or Ranked mode, it shows the current totals from
        /// HonorEventSystem: seven percent bonuses and two curse reductions. Stats with no positive
        /// total show nothing.
        /// </summary>
        private void HandleEntitySpawned(GameObject entityGo)
        {
            if (!GameLoopManager.Instance.IsHonorOrRanked || HonorEventSystem.Instance == null)
                return;

            // Spawned objects without a UnitEntity, and non-player units, get no text.
            var unit = entityGo.GetComponent<UnitEntity>();
            if (unit == null || unit.Team != Team.Player)
                return;

            // Show passive stat buffs (Crafting Relics)
            ShowPassiveBuffText(unit, RelicEffectType.BonusAttack, "stat_atk".Loc());
            ShowPassiveBuffText(unit, RelicEffectType.BonusDefense, "stat_def".Loc());
            ShowPassiveBuffText(unit, RelicEffectType.BonusHealth, "stat_maxhp".Loc());
            ShowPassiveBuffText(unit, RelicEffectType.BonusSpeed, "stat_speed".Loc());
            ShowPassiveBuffText(unit, RelicEffectType.BonusCritChance, "stat_crit".Loc());
            ShowPassiveBuffText(unit, RelicEffectType.BonusCritDamage, "stat_critdmg".Loc());
            ShowPassiveBuffText(unit, RelicEffectType.BonusDodgeChance, "stat_dodge".Loc());

            // Show passive stat debuffs (Cursed Relics)
            ShowCursedDebuffText(unit, RelicEffectType.ReduceAttack, "stat_atk".Loc());
            ShowCursedDebuffText(unit, RelicEffectType.ReduceMaxHP, "stat_maxhp".Loc());
        }

        /// <summary>
        /// At combat start, each living player unit first gets its relic shield. Then a single
        /// vulnerability label is placed above the first unit in the list, if any curse raises
        /// damage taken.
        /// </summary>
        private void HandleCombatStarted()
        {
            if (!GameLoopManager.Instance.IsHonorOrRanked || HonorEventSystem.Instance == null || BattleManager.Instance == null)
                return;

            var playerUnits = BattleManager.Instance.GetAllUnits()
                .Where(u => u != null && !u.IsDead && u.Team == Team.Player)
                .ToList();

            foreach (var unit in playerUnits)
            {
                ApplyStartWithShield(unit);
            }

            // Show damage taken curse if active
            float dmgTaken = HonorEventSystem.Instance.GetTotalEffectValue(RelicEffectType.IncreaseDamageTaken);
            // A total of 0.25 shows "+25% <vulnerable> (<curse>)". The label is drawn 2 units up,
            // higher than the 1.5 used for per-unit texts.
            if (dmgTaken > 0 && FloatingTextManager.Instance != null && playerUnits.Count > 0)
            {
                Vector3 pos = playerUnits[0].transform.position;
                FloatingTextManager.Instance.SpawnPermanentBuffText($"+{dmgTaken * 100f:0}% {"status_vulnerable".Loc()} ({"combat_curse".Loc()})", pos + Vector3.up * 2f, new Color(0.8f, 0.3f, 1f));
            }
        }

        /// <summary>
        /// The shield is the unit's maximum health times the summed StartWithShield fraction. For
        /// example, 200 max health with 0.1 gives a 20-point shield. Units with no positive bonus
        /// are skipped, and so is every unit when StatusEffectSystem is missing.
        /// </summary>
        private void ApplyStartWithShield(UnitEntity unit)
        {
            float percent = HonorEventSystem.Instance.GetTotalStatBonus(unit, RelicEffectType.StartWithShield);
            if (percent <= 0f || StatusEffectSystem.Instance == null)
                return;

            float shieldAmount = unit.MaxHealth * percent;
            var shieldEffect = new ShieldStatusEffect("relic_start_shield", "Relic Shield", -1f, shieldAmount);
            StatusEffectSystem.Instance.ApplyEffect(unit, shieldEffect);

            if (FloatingTextManager.Instance != null)
            {
                // The label names the effect's source. A crafting relic source is shown in cyan;
                // any other source is shown in Oracle purple.
                var (sourceName, isCrafting) = HonorEventSystem.Instance.GetSourceNameWithEffect(RelicEffectType.StartWithShield);
                Color statusColor = isCrafting ? new Color(0.3f, 0.8f, 1f) : new Color(0.8f, 0.5f, 1f);
                FloatingTextManager.Instance.SpawnPermanentBuffText($"+{shieldAmount:0} 🛡 ({sourceName})", unit.transform.position + Vector3.up * 1.5f, statusColor);
            }
        }

        /// <summary>
        /// Called once per stat type for a spawning unit. The per-unit bonus is shown as a
        /// percentage. The colour is gold for a crafting source and purple otherwise, matching the
        /// Setup announcements.
        /// </summary>
        private void ShowPassiveBuffText(UnitEntity unit, RelicEffectType effectType, string statName)
        {
            float bonus = HonorEventSystem.Instance.GetTotalStatBonus(unit, effectType);
            if (bonus > 0f)
            {
                var (sourceName, isCrafting) = HonorEventSystem.Instance.GetSourceNameWithEffect(effectType);
                if (FloatingTextManager.Instance != null)
                {
                    Color statusColor = isCrafting ? new Color(1f, 0.84f, 0f) : new Color(0.8f, 0.5f, 1f);
                    string text = $"+{bonus * 100f:0}% {statName} ({sourceName})";
                    FloatingTextManager.Instance.SpawnPermanentBuffText(text, unit.transform.position + Vector3.up * 1.5f, statusColor);
                }
            }
        }

        private void ShowCursedDebuffText(UnitEntity unit, RelicEffectType effectType, string statName)
        {
            // The value is read before FloatingTextManager is checked. A missing text manager only
            // suppresses the text.
            float value = HonorEventSystem.Instance.GetTotalEffectValue(effectType);
            if (value > 0 && FloatingTextManager.Instance != null)
            {
                string text = $"-{value * 100f:0}% {statName} ({"combat_curse".Loc()})";
                FloatingTextManager.Instance.SpawnPermanentBuffText(text, unit.transform.position + Vector3.up * 1.5f, new Color(0.8f, 0.3f, 1f));
            }
        }

        /// <summary>
        /// Gives life steal to player attackers only. The heal is the dealt damage times the summed
        /// LifeStealOnHit fraction, so 50 damage at 0.1 heals 5. Hits that deal zero or negative
        /// damage heal nothing.
        /// </summary>
        private void HandleDamageDealt(DamageEventData data)
        {
            if (!GameLoopManager.Instance.IsHonorOrRanked || HonorEventSystem.Instance == null)
                return;

            // Events missing either participant are ignored, even though only the attacker is read
            // below.
            if (data.Attacker == null || data.Target == null)
                return;

            var attackerUnit = data.Attacker.GetComponent<UnitEntity>();
            if (attackerUnit == null || attackerUnit.Team != Team.Player)
                return;

            // Life Steal
            float lifeStealPct = HonorEventSystem.Instance.GetTotalStatBonus(attackerUnit, RelicEffectType.LifeStealOnHit);
            if (lifeStealPct > 0f && data.Damage > 0f)
            {
                float healAmount = data.Damage * lifeStealPct;
                attackerUnit.Heal(healAmount);

                if (FloatingTextManager.Instance != null)
                {
                    FloatingTextManager.Instance.SpawnHeal(healAmount, attackerUnit.transform.position);
                }
            }
        }

        /// <summary>
        /// Runs two independent checks on each kill. A player killer may heal an ally, and a player
        /// victim may damage nearby enemies. Both can fire for the same event when both parties are
        /// player units.
        /// </summary>
        private void HandleEntityKilled(GameObject killer, GameObject victim)
        {
            if (!GameLoopManager.Instance.IsHonorOrRanked || HonorEventSystem.Instance == null)
                return;

            // 1. Kill-Triggered Effects (Heal Ally)
            if (killer != null)
            {
                var killerUnit = killer.GetComponent<UnitEntity>();
                if (killerUnit != null && killerUnit.Team == Team.Player)
                {
                    float healAlly = HonorEventSystem.Instance.GetTotalStatBonus(killerUnit, RelicEffectType.HealAllyOnKill);
                    if (healAlly > 0f && BattleManager.Instance != null)
                    {
                        // Picks the living player unit with the lowest health fraction, excluding
                        // the killer. For example, 30/100 (0.3) is chosen over 80/200 (0.4). If
                        // the killer is the only survivor, no one is healed.
                        var lowestHPAlly = BattleManager.Instance.GetAllUnits()
                            .Where(u => u != null && !u.IsDead && u.Team == Team.Player && u != killerUnit)
                            .OrderBy(u => u.CurrentHealth / u.MaxHealth)
                            .FirstOrDefault();

                        if (lowestHPAlly != null)
                        {
                            // The heal scales with the ally's maximum health, not with the
                            // killer's. An ally with 200 max health at 0.1 receives 20.
                            float healAmount = lowestHPAlly.MaxHealth * healAlly;
                            lowestHPAlly.Heal(healAmount);
                            
                            if (FloatingTextManager.Instance != null)
                            {
                                // Get source name for floating text
                                var (sourceName, isCrafting) = HonorEventSystem.Instance.GetSourceNameWithEffect(RelicEffectType.HealAllyOnKill);
                                // The source label is shown only when a name comes back. Its style
                                // depends on whether the effect comes from a crafting relic or a
                                // blessing, and the heal number is shown either way.
                                if (!string.IsNullOrEmpty(sourceName))
                                {
                                    if (isCrafting) FloatingTextManager.Instance.SpawnRelicText(sourceName, lowestHPAlly.transform.position + Vector3.up * 0.5f);
                                    else FloatingTextManager.Instance.SpawnOracleText(sourceName, lowestHPAlly.transform.position + Vector3.up * 0.5f);
                                }

                                FloatingTextManager.Instance.SpawnHeal(healAmount, lowestHPAlly.transform.position);
                            }
                        }
                    }
                }
            }

            // 2. Death Trigger (AOE Damage)
            if (victim != null)
            {
                var victimUnit = victim.GetComponent<UnitEntity>();
                if (victimUnit != null && victimUnit.Team == Team.Player)
                {
                    // Unlike the other effects, this value is used directly as a flat damage
                    // amount per enemy, not as a fraction.
                    float aoeDeath = HonorEventSystem.Instance.GetTotalStatBonus(victimUnit, RelicEffectType.AOEDamageOnDeath);
                    if (aoeDeath > 0f && BattleManager.Instance != null)
                    {
                        var enemies = BattleManager.Instance.GetAllUnits()
                            .Where(u => u != null && !u.IsDead && u.Team == Team.Enemy)
                            .ToList();

                        // Distance is measured in 3D from the dead unit's position. An enemy
                        // exactly 3 units away is still hit.
                        const float aoeRadius = 3f;
                        bool hitAnyone = false;

                        foreach (var enemy in enemies)
                        {
                            float dist = Vector3.Distance(victimUnit.transform.position, enemy.transform.position);
                            if (dist <= aoeRadius)
                            {
                                enemy.TakeDamage(aoeDeath, null, false);
                                hitAnyone = true;
                            }
                        }

                        // The source label appears only when at least one enemy was inside the
                        // radius.
                        if (hitAnyone && FloatingTextManager.Instance != null)
                        {
                            var (sourceName, isCrafting) = HonorEventSystem.Instance.GetSourceNameWithEffect(RelicEffectType.AOEDamageOnDeath);
                            if (!string.IsNullOrEmpty(sourceName))
                            {
                                if (isCrafting) FloatingTextManager.Instance.SpawnRelicText(sourceName, victimUnit.transform.position + Vector3.up * 0.5f);
                                else FloatingTextManager.Instance.SpawnOracleText(sourceName, victimUnit.transform.position + Vector3.up * 0.5f);
                            }
                        }
                    }
                }
            }
        }
    }
}
