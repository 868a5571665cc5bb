/*
 * Defines an ability asset with identity, trigger conditions, targeting rules, a polymorphic list
 * of effects, and cast visuals and sound. Callers check MatchesTrigger and then call Execute, or
 * call Cast, which builds the context itself. Execute checks CanUseBasic and fills
 * context.ResolvedTargets through GetCandidates, ApplyTargetSelection and the MaxTargets cap. It
 * then plays the cast effects and applies every effect to every target, either at once or
 * scheduled by its Delay. DynamicDescription and FormatDescription build UI text by putting the
 * asset's own field values and effect fields into brace placeholders and resolving localization
 * keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Text.RegularExpressions;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.Abilities.Effects;
using Forge.Core.Abilities.VFX;
using Forge.Core.VFX;
using Forge.Core.Audio;
using Forge.Core.Localization;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// ScriptableObject que define uma habilidade do jogo.
    /// 
    /// Cada Ability define:
    /// - Quando ativar (Trigger)
    /// - Quem são os alvos (TargetTeam, TargetSelection)
    /// - O que acontece (Effects)
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/Abilities/New Ability")]
    public class AbilitySO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        public LocString AbilityName = "New Ability";
        public Sprite Icon;
        public LocString Description;
        public ElementType Element;
        
        public AbilityTag[] Tags;

        [Header("═══ TRIGGER ═══")]
        [Tooltip("Quando esta habilidade Ré ativada")]
        public AbilityTrigger Trigger = AbilityTrigger.OnAttackCount;
        
        [Tooltip("Para OnAttackCount: a cada quantos ataques")]
        [Min(1)] public int AttackCountThreshold = 3;
        
        [Tooltip("Para Periodic: intervalo em segundos")]
        [Min(0.1f)] public float PeriodicInterval = 3f;
        
        [Tooltip("Para OnLowHealth: % de HP para ativar")]
        [Range(0.01f, 0.99f)] public float LowHealthThreshold = 0.3f;
        
        [Tooltip("Chance de ativar (1 = 100%)")]
        [Range(0f, 1f)] public float TriggerChance = 1f;
        
        [Header("═══ COOLDOWN ═══")]
        [Tooltip("Cooldown após usar (0 = sem cooldown)")]
        public float Cooldown = 0f;
        
        [Header("═══ TARGETING ═══")]
        public TargetTeam TargetTeam = TargetTeam.Enemies;
        public TargetSelection TargetSelection = TargetSelection.CurrentTarget;
        
        /// <summary>
        /// Caps the targets after sorting. For example, LowestHP with MaxTargets 2 keeps the two
        /// lowest-health candidates.
        /// </summary>
        [Min(1)] public int MaxTargets = 1;
        /// <summary>
        /// Not read by this class; candidates come from the context's NearbyAllies and
        /// NearbyEnemies lists as they are given.
        /// </summary>
        public float EffectRange = 5f;  // Range para AOE
        /// <summary>
        /// Lets Execute go on with zero resolved targets, and applies the effects to the caster
        /// once if it is not already a target.
        /// </summary>
        public bool AlwaysIncludeSelf = false;  // Sempre aplica o efeito em si mesmo, mesmo sem aliados no alcance

        [Header("═══ EFFECTS ═══")]
        [SerializeReference]
        public List<AbilityEffect> Effects = new List<AbilityEffect>();

        public AbilitySO EvolvedVersion;
        
        [Header("═══ VISUALS ═══")]
        public GameObject CastVFX;
        public GameObject ImpactVFX;
        public AudioCueSO CastSound;
        public AudioCueSO ImpactSound;
        [Tooltip("Delay antes de executar a habilidade (para sincronizar com animação)")]
        public float CastDelay = 0f;

        [SerializeReference]
        public VFXAbilityOverride VFXOverride;

        [Header("═══ EVOLUTION ═══")]
        public bool ScaleWithEvolution = true;
        /// <summary>
        /// Checked with &lt; in CanUseBasic, so the declaration order of EvolutionStage decides
        /// what counts as a lower stage.
        /// </summary>
        public EvolutionStage MinimumStage = EvolutionStage.Baby;

        public Color AbilityColor = Color.white;

        /// <summary>
        /// Maps the trigger to a localization key used as the description prefix. OnHealReceived
        /// and OnHealGiven share one key. Triggers not listed get an empty string, which means no
        /// prefix.
        /// </summary>
        private string GetAutoTriggerLocKey()
        {
            switch (Trigger)
            {
                case AbilityTrigger.OnKill: return "auto_trigger_onkill";
                case AbilityTrigger.OnCriticalHit: return "auto_trigger_oncrit";
                case AbilityTrigger.OnAbilityCast: return "auto_trigger_onallycast";
                case AbilityTrigger.OnHealReceived:
                case AbilityTrigger.OnHealGiven: return "auto_trigger_onheal";
                case AbilityTrigger.OnDamageTaken: return "auto_trigger_ondamagetaken";
                case AbilityTrigger.Periodic: return "auto_trigger_periodic";
                case AbilityTrigger.OnAttackCount: return "auto_trigger_onattackcount";
                case AbilityTrigger.OnLowHealth: return "auto_trigger_onlowhealth";
                case AbilityTrigger.OnAllyDeath: return "auto_trigger_onallydeath";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Gera a descrição final com os valores atuais do SO injetados nas tags.
        /// Inclui a descrição automática do trigger se configurado.
        /// </summary>
        public string DynamicDescription
        {
            get
            {
                // The key is wrapped in braces so that the regex step of FormatDescription swaps
                // it for localized text. For Periodic the raw string becomes
                // "{auto_trigger_periodic} " followed by the description. If the key is not in the
                // localization table, the braced key stays in the output.
                string autoKey = GetAutoTriggerLocKey();
                if (!string.IsNullOrEmpty(autoKey))
                {
                    string combinedDesc = "{" + autoKey + "} " + Description.Value;
                    return FormatDescription(combinedDesc);
                }
                return FormatDescription(Description.Value);
            }
        }

        /// <summary>
        /// Runs in a fixed order: trigger fields, then effect fields by list index, then
        /// localization keys, then trigger fields once more. Placeholders that no step matches are
        /// left in the returned text unchanged.
        /// </summary>
        public string FormatDescription(string raw)
        {
            // Null or empty input is returned as it is, without any substitution.
            if (string.IsNullOrEmpty(raw)) return raw;

            // 0. Trigger Parameters
            raw = raw.Replace("{AttackCountThreshold}", AttackCountThreshold.ToString());
            // The "0.#" format keeps at most one decimal (1.26 becomes "1.3"), and ToString uses
            // the current culture's decimal separator.
            raw = raw.Replace("{PeriodicInterval}", PeriodicInterval.ToString("0.#"));
            raw = raw.Replace("{Cooldown}", Cooldown.ToString("0.#"));
            raw = raw.Replace("{TriggerChance}", (TriggerChance * 100f).ToString("0") + "%");

            // 1. Effects Parameters
            if (Effects != null)
            {
                // The index counts null entries too, so if Effects[2] is a DamageActionEffect, it
                // fills {Effect2.BaseDamage} even when Effects[1] is null.
                for (int i = 0; i < Effects.Count; i++)
                {
                    var eff = Effects[i];
                    if (eff == null) continue;

                    // The type checks run in order and only the first match is used, so a subclass
                    // of a type listed earlier takes that earlier branch. A type not listed fills
                    // no placeholders.
                    if (eff is ApplyStatusEffect apply)
                    {
                        raw = raw.Replace($"{{Effect{i}.Value}}", apply.Value.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.Duration}}", apply.Duration.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.AOERadius}}", apply.AOERadius.ToString("0.#"));
                    }
                    else if (eff is DamageActionEffect dmg)
                    {
                        raw = raw.Replace($"{{Effect{i}.BaseDamage}}", dmg.BaseDamage.ToString("0.#"));
                        // Scaling fractions are printed as whole numbers with no percent sign: 1.5
                        // becomes "150", and the text must add the sign itself.
                        raw = raw.Replace($"{{Effect{i}.AttackScaling}}", (dmg.AttackScaling * 100f).ToString("0"));
                        raw = raw.Replace($"{{Effect{i}.Radius}}", dmg.Radius.ToString("0.#"));
                    }
                    else if (eff is HealActionEffect heal)
                    {
                        raw = raw.Replace($"{{Effect{i}.BaseHeal}}", heal.BaseHeal.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.TargetMaxHPScaling}}", (heal.TargetMaxHPScaling * 100f).ToString("0"));
                        raw = raw.Replace($"{{Effect{i}.CasterMaxHPScaling}}", (heal.CasterMaxHPScaling * 100f).ToString("0"));
                    }
                    else if (eff is PermanentStatBonusEffect statBonus)
                    {
                        raw = raw.Replace($"{{Effect{i}.BonusPercent}}", (statBonus.BonusPercent * 100f).ToString("0"));
                    }
                    else if (eff is CreateZoneEffect zone)
                    {
                        raw = raw.Replace($"{{Effect{i}.Duration}}", zone.Duration.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.Radius}}", zone.Radius.ToString("0.#"));
                        // Placeholder names differ from field names here: AllyHealPerSecond reads
                        // ZoneHeal, and EnemyDamagePerSecond reads ZoneDamage.
                        raw = raw.Replace($"{{Effect{i}.AllyHealPerSecond}}", zone.ZoneHeal.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.EnemyDamagePerSecond}}", zone.ZoneDamage.ToString("0.#"));
                    }
                    else if (eff is MovementActionEffect move)
                    {
                        raw = raw.Replace($"{{Effect{i}.ImpactDamage}}", move.ImpactDamage.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.Distance}}", move.Distance.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.TrailDPS}}", move.TrailDPS.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.TrailDuration}}", move.TrailDuration.ToString("0.#"));
                    }
                    else if (eff is FlamethrowerEffect flame)
                    {
                        raw = raw.Replace($"{{Effect{i}.DamagePerSecond}}", flame.DamagePerSecond.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.Duration}}", flame.Duration.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.Range}}", flame.Range.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.ConeAngle}}", flame.ConeAngle.ToString("0.#"));
                    }
                    else if (eff is AbsorbShieldEffect shield)
                    {
                        raw = raw.Replace($"{{Effect{i}.InitialShield}}", shield.InitialShield.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.MaxShield}}", shield.MaxShield.ToString("0.#"));
                    }
                    else if (eff is CounterstrikeEffect counterstrike)
                    {
                        raw = raw.Replace($"{{Effect{i}.CounterDamagePercent}}", (counterstrike.CounterDamagePercent * 100f).ToString("0"));
                        raw = raw.Replace($"{{Effect{i}.Duration}}", counterstrike.Duration.ToString("0.#"));
                    }
                    else if (eff is TsunamiEffect tsunami)
                    {
                        raw = raw.Replace($"{{Effect{i}.DamagePerTick}}", tsunami.DamagePerTick.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.KnockbackForce}}", tsunami.KnockbackForce.ToString("0.#"));
                    }
                    else if (eff is EarthquakeEffect earthquake)
                    {
                        raw = raw.Replace($"{{Effect{i}.DamagePerWave}}", earthquake.DamagePerWave.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.KnockbackForce}}", earthquake.KnockbackForce.ToString("0.#"));
                    }
                    else if (eff is ThunderstormEffect thunderstorm)
                    {
                        raw = raw.Replace($"{{Effect{i}.DamagePerStrike}}", thunderstorm.DamagePerStrike.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.StunDuration}}", thunderstorm.StunDuration.ToString("0.#"));
                    }
                    else if (eff is StatStealEffect steal)
                    {
                        raw = raw.Replace($"{{Effect{i}.AttackStealPercent}}", (steal.AttackStealPercent * 100f).ToString("0"));
                        raw = raw.Replace($"{{Effect{i}.Duration}}", steal.Duration.ToString("0.#"));
                    }
                    else if (eff is ProjectileEffect projectile)
                    {
                        raw = raw.Replace($"{{Effect{i}.Damage}}", projectile.Damage.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.Count}}", projectile.Count.ToString());
                        raw = raw.Replace($"{{Effect{i}.StatusDuration}}", projectile.StatusDuration.ToString("0.#"));
                        // A value above 0 and up to 1 is shown as a percent with the sign (0.2
                        // becomes "20%", 1 becomes "100%"). Zero, negative values and values above
                        // 1 are shown plainly, so 5 becomes "5".
                        raw = raw.Replace($"{{Effect{i}.StatusValue}}", 
                            projectile.StatusValue <= 1f && projectile.StatusValue > 0f 
                                ? (projectile.StatusValue * 100f).ToString("0") + "%" 
                                : projectile.StatusValue.ToString("0.#"));
                        raw = raw.Replace($"{{Effect{i}.MaxPierceTargets}}", projectile.MaxPierceTargets.ToString());
                        raw = raw.Replace($"{{Effect{i}.Speed}}", projectile.Speed.ToString("0.#"));
                        // The zone placeholders are only filled when a zone is set to spawn and
                        // assigned; otherwise {EffectN.ZoneDuration} stays literal.
                        if (projectile.SpawnZoneOnImpact && projectile.ZoneToSpawn != null)
                        {
                            raw = raw.Replace($"{{Effect{i}.ZoneDuration}}", projectile.ZoneToSpawn.Duration.ToString("0.#"));
                            raw = raw.Replace($"{{Effect{i}.ZoneRadius}}", projectile.ZoneToSpawn.Radius.ToString("0.#"));
                        }
                    }
                    else if (eff is ExtractElementalPointsEffect extract)
                    {
                        raw = raw.Replace($"{{Effect{i}.PointsToExtract}}", extract.PointsToExtract.ToString());
                    }
                    else if (eff is GrowthPillEffect pill)
                    {
                        raw = raw.Replace($"{{Effect{i}.AbsorptionsToAdd}}", pill.AbsorptionsToAdd.ToString());
                    }
                }
            }

            // 2. Localization "{KeyName}" Parameters
            raw = System.Text.RegularExpressions.Regex.Replace(raw, @"\{([a-zA-Z0-9_]+)\}", (System.Text.RegularExpressions.Match match) =>
            {
                string keyName = match.Groups[1].Value;
                if (LocalizationManager.Instance != null && LocalizationManager.Instance.HasKey(keyName))
                {
                    return LocalizationManager.Instance.Get(keyName);
                }
                return match.Value;
            });

            // 3. Re-apply local formatting tags that might have been generated
            // e.g. maybe a localized string has "{Cooldown}" in it
            raw = raw.Replace("{AttackCountThreshold}", AttackCountThreshold.ToString());
            raw = raw.Replace("{PeriodicInterval}", PeriodicInterval.ToString("0.#"));
            raw = raw.Replace("{Cooldown}", Cooldown.ToString("0.#"));
            raw = raw.Replace("{TriggerChance}", (TriggerChance * 100f).ToString("0") + "%");

            return raw;
        }

        /// <summary>Se true, habilidade sempre tem como alvo o próprio dono</summary>
        public bool CastOnSelf => TargetTeam == TargetTeam.Self || TargetSelection == TargetSelection.Self;

        /// <summary>
        /// Verifica as condições básicas de uso (dono vivo e estágio mínimo).
        /// </summary>
        public virtual bool CanUseBasic(AbilityContext context)
        {
            // The null test comes before IsDead so that a missing caster returns false instead of
            // being dereferenced.
            if (context.Caster == null || context.Caster.IsDead) return false;
            if (context.CasterStage < MinimumStage) return false;
            return true;
        }

        public virtual bool CanUse(AbilityContext context)
        {
            // A virtual hook that only delegates here. Execute calls CanUseBasic directly, so an
            // override of CanUse does not gate Execute.
            return CanUseBasic(context);
        }

        /// <summary>
        /// Verifica se o trigger acontece no contexto atual.
        /// </summary>
        public bool MatchesTrigger(AbilityTrigger trigger, AbilityContext context)
        {
            if (Trigger != trigger) return false;

            switch (trigger)
            {
                case AbilityTrigger.OnAttackCount:
                    // Zero is excluded because 0 % n is 0. With threshold 3, counts 3 and 6 match
                    // and 4 does not.
                    return context.AttackCount > 0 && context.AttackCount % AttackCountThreshold == 0;

                case AbilityTrigger.OnLowHealth:
                    // This reads context.Caster without a null check, so callers must supply a
                    // caster when testing OnLowHealth.
                    return context.Caster.GetHealthPercentage() <= LowHealthThreshold;

                default:
                    // All other triggers match on equality alone, with no further condition.
                    return true;
            }
        }

        /// <summary>
        /// Executa a habilidade.
        /// </summary>
        public virtual void Execute(AbilityContext context)
        {
            // CanUse overrides are bypassed here; only a live caster at the minimum stage is
            // required.
            if (!CanUseBasic(context)) return;

            // Resolve target list
            ResolveTargets(ref context);

            // Returns before any cast effects play, so an ability with no targets shows nothing
            // unless AlwaysIncludeSelf is set.
            if (context.ResolvedTargets.Count == 0 && !AlwaysIncludeSelf) return;

            // Play FX
            PlayCastEffects(context);

            // Apply Effects to each target
            foreach (var target in context.ResolvedTargets)
            {
                // Each target receives the whole effect list, in list order.
                ApplyEffectsToTarget(context, target);
            }

            // Aplica os efeitos em si mesmo se ainda não estiver entre os alvos
            if (AlwaysIncludeSelf && !context.ResolvedTargets.Contains(context.Caster))
            {
                // The Contains check stops the caster from getting the effects twice when the team
                // rules already added it, for example with TargetTeam.Allies.
                ApplyEffectsToTarget(context, context.Caster);
            }
        }

        /// <summary>
        /// Handles each effect on its own: one with a positive Delay is handed to
        /// AbilityExecutionSystem, and the rest are applied at once.
        /// </summary>
        protected virtual void ApplyEffectsToTarget(AbilityContext context, UnitEntity target)
        {
            foreach (var effect in Effects)
            {
                if (effect == null) continue;

                try
                {
                    // Delayed effect — schedule via AbilityExecutionSystem
                    if (effect.Delay > 0f)
                    {
                        // Because of the ?. operator, a delayed effect is not applied at all when
                        // AbilityExecutionSystem.Instance is null.
                        AbilityExecutionSystem.Instance?.ScheduleEffect(effect, context, target, effect.Delay);
                    }
                    else
                    {
                        effect.Apply(context, target);
                    }
                }
                catch (Exception e)
                {
                    // Catching per effect means one throwing effect does not stop the later
                    // effects or the later targets.
                    UnityEngine.Debug.LogError($"[Ability] Error applying effect: {e.Message}\n{e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Resolve quais alvos serão afetados.
        /// </summary>
        protected virtual void ResolveTargets(ref AbilityContext context)
        {
            // Cleared first so that targets from an earlier call on the same context do not carry
            // over.
            context.ResolvedTargets.Clear();

            // Self selection ignores TargetTeam and MaxTargets and always yields the caster alone.
            if (TargetSelection == TargetSelection.Self)
            {
                context.ResolvedTargets.Add(context.Caster);
                return;
            }

            // Get candidates
            List<UnitEntity> candidates = GetCandidates(context);

            // No candidates leaves ResolvedTargets empty, which Execute treats as nothing to do
            // unless AlwaysIncludeSelf is set.
            if (candidates.Count == 0) return;

            // Apply selection
            List<UnitEntity> selected = ApplyTargetSelection(context, candidates);

            // Limit by max targets
            for (int i = 0; i < Mathf.Min(selected.Count, MaxTargets); i++)
            {
                // With 5 sorted candidates and MaxTargets 2, only the first two are kept.
                context.ResolvedTargets.Add(selected[i]);
            }
        }

        /// <summary>
        /// Each branch returns a new list, so the in-place sorting and shuffling later never
        /// reorder the context's NearbyAllies or NearbyEnemies.
        /// </summary>
        private List<UnitEntity> GetCandidates(AbilityContext context)
        {
            switch (TargetTeam)
            {
                case TargetTeam.Self:
                    return new List<UnitEntity> { context.Caster };

                case TargetTeam.Allies:
                    return GetAlliesInRange(context);

                case TargetTeam.AlliesExcludingSelf:
                    return GetAlliesInRange(context, excludeSelf: true);

                case TargetTeam.Enemies:
                    return new List<UnitEntity>(context.NearbyEnemies);

                case TargetTeam.All:
                    return GetAllInRange(context);

                default:
                    return new List<UnitEntity>();
            }
        }

        /// <summary>
        /// Adds the caster when it is included and not already present. When excluded, List.Remove
        /// drops only its first occurrence.
        /// </summary>
        private List<UnitEntity> GetAlliesInRange(AbilityContext context, bool excludeSelf = false)
        {
            var allies = new List<UnitEntity>(context.NearbyAllies);
            if (!excludeSelf && !allies.Contains(context.Caster))
            {
                allies.Add(context.Caster);
            }
            else if (excludeSelf)
            {
                allies.Remove(context.Caster);
            }
            return allies;
        }

        /// <summary>
        /// Lists allies first and then enemies; the caster appears only if NearbyAllies already
        /// holds it.
        /// </summary>
        private List<UnitEntity> GetAllInRange(AbilityContext context)
        {
            var all = new List<UnitEntity>();
            all.AddRange(context.NearbyAllies);
            all.AddRange(context.NearbyEnemies);
            return all;
        }

        /// <summary>
        /// Sorts or shuffles the given list in place and returns that same list for ResolveTargets
        /// to cap.
        /// </summary>
        private List<UnitEntity> ApplyTargetSelection(AbilityContext context, List<UnitEntity> candidates)
        {
            switch (TargetSelection)
            {
                case TargetSelection.CurrentTarget:
                case TargetSelection.Nearest:
                    // The primary target is used only if it is among the candidates. Otherwise
                    // CurrentTarget falls back to ordering by distance, nearest first, like
                    // Nearest.
                    if (TargetSelection == TargetSelection.CurrentTarget && context.PrimaryTarget != null && candidates.Contains(context.PrimaryTarget))
                        return new List<UnitEntity> { context.PrimaryTarget };
                    candidates.Sort((a, b) => Vector3.Distance(context.Caster.transform.position, a.transform.position)
                        .CompareTo(Vector3.Distance(context.Caster.transform.position, b.transform.position)));
                    return candidates;

                case TargetSelection.Farthest:
                    // Arguments are swapped compared with Nearest, which gives descending
                    // distance.
                    candidates.Sort((a, b) => Vector3.Distance(context.Caster.transform.position, b.transform.position)
                        .CompareTo(Vector3.Distance(context.Caster.transform.position, a.transform.position)));
                    return candidates;

                case TargetSelection.LowestHP:
                    candidates.Sort((a, b) => {
                        bool aSelf = (a == context.Caster);
                        bool bSelf = (b == context.Caster);
                        // Moves the caster behind every other candidate whatever its health, so it
                        // is picked only when MaxTargets goes past the others. An ally at 30 HP
                        // beats a caster at 10 HP when MaxTargets is 1.
                        if (aSelf != bSelf) return aSelf ? 1 : -1;
                        return a.CurrentHealth.CompareTo(b.CurrentHealth);
                    });
                    return candidates;

                case TargetSelection.HighestHP:
                    // Descending order, with no special case for the caster.
                    candidates.Sort((a, b) => b.CurrentHealth.CompareTo(a.CurrentHealth));
                    return candidates;

                case TargetSelection.LowestHPPercent:
                    candidates.Sort((a, b) => {
                        bool aSelf = (a == context.Caster);
                        bool bSelf = (b == context.Caster);
                        if (aSelf != bSelf) return aSelf ? 1 : -1;
                        return a.GetHealthPercentage().CompareTo(b.GetHealthPercentage());
                    });
                    return candidates;

                case TargetSelection.HighestHPPercent:
                    candidates.Sort((a, b) => b.GetHealthPercentage().CompareTo(a.GetHealthPercentage()));
                    return candidates;

                case TargetSelection.LowestAttack:
                    candidates.Sort((a, b) => {
                        // A unit with null Stats counts as 0 attack.
                        float aAttack = a.Stats?.AttackDamage ?? 0;
                        float bAttack = b.Stats?.AttackDamage ?? 0;
                        return aAttack.CompareTo(bAttack);
                    });
                    return candidates;

                case TargetSelection.HighestAttack:
                    candidates.Sort((a, b) => {
                        // Reading b into the first variable reverses the comparison, which gives
                        // descending attack.
                        float aAttack = b.Stats?.AttackDamage ?? 0;
                        float bAttack = a.Stats?.AttackDamage ?? 0;
                        return aAttack.CompareTo(bAttack);
                    });
                    return candidates;

                case TargetSelection.Random:
                    // A random order, which the MaxTargets cap then turns into a random subset.
                    ShuffleList(candidates);
                    return candidates;

                case TargetSelection.All:
                // All and unknown values keep the candidate order; MaxTargets still caps the
                // result.
                default:
                    return candidates;
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle. UnityEngine.Random.Range with int arguments excludes its maximum,
        /// so i + 1 lets j be i itself.
        /// </summary>
        private void ShuffleList<T>(List<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = UnityEngine.Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Plays at one unit above the caster. The cast sound is sent to AudioManager only when
        /// both it and CastSound are present.
        /// </summary>
        private void PlayCastEffects(AbilityContext context)
        {
            if (context.Caster == null) return;

            Vector3 castPos = context.Caster.transform.position + Vector3.up;

            // Play VFX
            if (AbilityVFXSystem.Instance == null && CastVFX != null)
            {
                // CastVFX is instantiated here only when no AbilityVFXSystem instance exists, and
                // the copy is destroyed after 3 seconds.
                var effect = Instantiate(CastVFX, castPos, Quaternion.identity);
                Destroy(effect, 3f);
            }

            // Play audio
            if (CastSound != null && CastSound != null)
                AudioManager.Instance?.PlaySFX(CastSound, castPos);
        }

        // ==================== CONVENIENCE METHOD ====================

        /// <summary>
        /// Executa a habilidade de forma conveniente, criando um contexto automaticamente.
        /// </summary>
        public void Cast(UnitEntity caster, UnitEntity target)
        {
            // The context carries the asset's own Trigger, and MatchesTrigger is not consulted, so
            // Cast runs the ability no matter what its trigger condition is.
            var context = AbilityContext.Create(caster, this, Trigger);
            context.PrimaryTarget = target;
            Execute(context);
        }
    }
}
