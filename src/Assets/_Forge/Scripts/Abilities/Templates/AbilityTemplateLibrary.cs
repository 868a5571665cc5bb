/*
 * Keeps a ScriptableObject list of ability templates and answers queries on it. GetTemplate goes
 * through a lazily built id dictionary, while the category, element and role queries filter the
 * serialized list on every call. EnsureInitialized builds that dictionary once, from OnEnable or
 * the first GetTemplate call. GenerateDefaultTemplates replaces the list with 28 built-in
 * templates and rebuilds the dictionary. Each Create method returns a fresh AbilityTemplate whose
 * DefaultEffects list holds effect objects configured with fixed numbers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Abilities.Templates
{
    /// <summary>
    /// Biblioteca de templates de habilidades.
    /// Contém todos os templates disponíveis no jogo, organizados por categoria.
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/Abilities/Template Library")]
    public class AbilityTemplateLibrary : ScriptableObject
    {
        /// <summary>
        /// Serialized list that both the id cache and the filter queries read; only the cache needs
        /// a rebuild after it changes.
        /// </summary>
        [Header("Templates")]
        [SerializeField] private List<AbilityTemplate> _templates = new List<AbilityTemplate>();
        
        /// <summary>
        /// Category names exposed through Categories. No code here checks a template's Category
        /// against this list, so the category filter accepts any string.
        /// </summary>
        [Header("Categories")]
        [SerializeField] private List<string> _categories = new List<string>
        {
            "Damage", "Support", "Tank", "Assassin", "Control", "Summoner", "Ultimate"
        };
        
        /// <summary>
        /// Todos os templates da biblioteca.
        /// </summary>
        public IReadOnlyList<AbilityTemplate> Templates => _templates;
        
        /// <summary>
        /// Categorias disponíveis.
        /// </summary>
        public IReadOnlyList<string> Categories => _categories;
        
        /// <summary>
        /// Id-to-template cache, null until EnsureInitialized first runs.
        /// </summary>
        private Dictionary<string, AbilityTemplate> _templateDict;
        /// <summary>
        /// While true, GetTemplate keeps serving the existing cache, so later edits to _templates
        /// do not reach id lookups. It is private and lacks SerializeField, so Unity does not save
        /// it with the asset.
        /// </summary>
        private bool _initialized;
        
        /// <summary>
        /// Obtém um template por ID.
        /// </summary>
        public AbilityTemplate GetTemplate(string templateId)
        {
            // Builds the cache first because the lookup can come before OnEnable has run.
            EnsureInitialized();
            // Unknown ids return null instead of throwing. A null id throws, because
            // Dictionary.TryGetValue rejects null keys.
            return _templateDict.TryGetValue(templateId, out var template) ? template : null;
        }
        
        /// <summary>
        /// Obtém templates de uma categoria.
        /// </summary>
        public List<AbilityTemplate> GetTemplatesByCategory(string category)
        {
            // Exact, case-sensitive string match that returns a new list in list order, or an
            // empty list when nothing matches.
            return _templates.Where(t => t.Category == category).ToList();
        }
        
        /// <summary>
        /// Obtém templates por elemento.
        /// </summary>
        public List<AbilityTemplate> GetTemplatesByElement(ElementType element)
        {
            // None of the generated default templates assigns SuggestedElement, so for them this
            // matches whatever AbilityTemplate starts with.
            return _templates.Where(t => t.SuggestedElement == element).ToList();
        }
        
        /// <summary>
        /// Obtém templates por papel.
        /// </summary>
        public List<AbilityTemplate> GetTemplatesByRole(CombatRole role)
        {
            // Among the defaults, only river_dash and moon_strike set SuggestedRole, and both set
            // it to Assassin.
            return _templates.Where(t => t.SuggestedRole == role).ToList();
        }
        
        /// <summary>
        /// Builds the cache when Unity enables the asset, so the first GetTemplate call does not
        /// have to.
        /// </summary>
        private void OnEnable()
        {
            EnsureInitialized();
        }
        
        private void EnsureInitialized()
        {
            // Repeated calls return here cheaply; clearing _initialized is the only way to force a
            // rebuild.
            if (_initialized) return;
            
            _templateDict = new Dictionary<string, AbilityTemplate>();
            
            foreach (var template in _templates)
            {
                // Templates with a null or empty id stay in the list and in the filter results,
                // but GetTemplate can never return them.
                if (!string.IsNullOrEmpty(template.TemplateId))
                {
                    // Indexer assignment instead of Add, so duplicate ids do not throw and the
                    // later template overwrites the earlier one. With two "charge" entries, only
                    // the second is reachable by id.
                    _templateDict[template.TemplateId] = template;
                }
            }
            
            _initialized = true;
        }
        
        /// <summary>
        /// Gera templates padrão (para desenvolvimento/testes).
        /// </summary>
        [ContextMenu("Generate Default Templates")]
        public void GenerateDefaultTemplates()
        {
            // Clearing discards every template authored in the inspector, leaving only the
            // generated set.
            _templates.Clear();
            _templates.AddRange(CreateAllDefaultTemplates());
            // The flag must be cleared first; otherwise EnsureInitialized returns early and
            // GetTemplate keeps the cache built from the discarded list.
            _initialized = false;
            EnsureInitialized();
        }

        /// <summary>
        /// The order of the Add calls becomes the order of _templates and therefore of every filter
        /// result.
        /// </summary>
        private List<AbilityTemplate> CreateAllDefaultTemplates()
        {
            var templates = new List<AbilityTemplate>();
            
            templates.Add(CreateRiverDash());
            templates.Add(CreateMoonStrike());
            templates.Add(CreateEmberDash());
            templates.Add(CreateFireworkBurst());
            templates.Add(CreateCharge());
            templates.Add(CreateMountainCharge());
            templates.Add(CreateBladeStorm());
            templates.Add(CreatePerfectStrike());
            templates.Add(CreateShadowStrike());
            templates.Add(CreateShadowDance());
            templates.Add(CreateBloodHunt());
            templates.Add(CreateCleansingAura());
            templates.Add(CreateLunarCircle());
            templates.Add(CreateNaturesGift());
            templates.Add(CreateVineBind());
            templates.Add(CreateStoneSkin());
            templates.Add(CreateEarthquake());
            templates.Add(CreateTitansGrip());
            templates.Add(CreateSpiritPull());
            templates.Add(CreateAbyssalDrain());
            templates.Add(CreateDreamingTide());
            templates.Add(CreateTidalWave());
            templates.Add(CreateWaterSerpents());
            templates.Add(CreateMirrorImage());
            templates.Add(CreatePhoenixRebirth());
            templates.Add(CreateInferno());
            templates.Add(CreateTidalGrowth());
            templates.Add(CreateOvergrowth());
            
            return templates;
        }
        
        private AbilityTemplate CreateRiverDash()
        {
            // Only this template and moon_strike set DefaultTargetTeam and DefaultTargetSelection;
            // the others keep AbilityTemplate's initial values. The dash is listed before the
            // damage effect, which adds FlatLifesteal 50 to BaseDamage 120.
            return new AbilityTemplate
            {
                TemplateId = "river_dash",
                Category = "Damage",
                DefaultTargetTeam = TargetTeam.Enemies,
                DefaultTargetSelection = TargetSelection.CurrentTarget,
                SuggestedRole = CombatRole.Assassin,
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect
                    { Type = MovementActionType.Dash, Destination = MovementDestination.ToTarget, Duration = 0.25f },
                    new DamageActionEffect
                    { BaseDamage = 120f, AttackScaling = 1.0f, FlatLifesteal = 50f }
                }
            };
        }
        
        private AbilityTemplate CreateMoonStrike()
        {
            // Pairs a teleport to MovementDestination.BehindTarget with a damage effect that sets
            // ForceCritical and a CustomCritMultiplier of 2, but leaves BaseDamage unset.
            return new AbilityTemplate
            {
                TemplateId = "moon_strike",
                Category = "Damage",
                DefaultTargetTeam = TargetTeam.Enemies,
                DefaultTargetSelection = TargetSelection.CurrentTarget,
                SuggestedRole = CombatRole.Assassin,
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect
                    { Type = MovementActionType.Teleport, Destination = MovementDestination.BehindTarget },
                    new DamageActionEffect { ForceCritical = true, CustomCritMultiplier = 2f, AttackScaling = 1.0f }
                }
            };
        }
        
        private AbilityTemplate CreateEmberDash()
        {
            // All of this template's numbers sit on one MovementActionEffect: the dash, its trail
            // settings and ImpactDamage 80. There is no separate damage effect.
            return new AbilityTemplate
            {
                TemplateId = "ember_dash",
                Category = "Damage",
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect
                    { Type = MovementActionType.Dash, Destination = MovementDestination.ToTarget, Duration = 0.3f, LeaveTrail = true, TrailDPS = 30f, TrailDuration = 3f, ImpactDamage = 80f }
                }
            };
        }
        
        private AbilityTemplate CreateFireworkBurst()
        {
            // One RandomEffectEffect configured with Count 5 and HitRadius 2 inside TotalRadius 5.
            return new AbilityTemplate
            {
                TemplateId = "firework_burst",
                Category = "Damage",
                DefaultEffects = new List<AbilityEffect>
                {
                    new RandomEffectEffect { Count = 5, DamagePerHit = 100f, HitRadius = 2f, TotalRadius = 5f }
                }
            };
        }
        
        private AbilityTemplate CreateCharge()
        {
            // Both movement effects carry ImpactDamage 100: the single-target dash and an area
            // knockback with AOERadius 2 and Distance 3.
            return new AbilityTemplate
            {
                TemplateId = "charge",
                Category = "Damage",
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect { Type = MovementActionType.Dash, Destination = MovementDestination.ToTarget, Duration = 0.3f, ImpactDamage = 100f },
                    new MovementActionEffect { Type = MovementActionType.Knockback, Distance = 3f, Duration = 0.25f, ImpactDamage = 100f, IsAOE = true, AOERadius = 2f }
                }
            };
        }
        
        private AbilityTemplate CreateMountainCharge()
        {
            // Filed under Ultimate. Its stun sets ApplyChance to 1 explicitly, while earthquake's
            // stun leaves ApplyChance at the effect's own default.
            return new AbilityTemplate
            {
                TemplateId = "mountain_charge",
                Category = "Ultimate",
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect { Type = MovementActionType.Dash, Destination = MovementDestination.ToTarget, Duration = 0.4f, ImpactDamage = 200f },
                    new DamageActionEffect { IsAOE = true, BaseDamage = 200f, AttackScaling = 1.0f, Radius = 3f },
                    new ApplyStatusEffect { EffectType = StatusType.Stun, Duration = 3f, ApplyChance = 1f }
                }
            };
        }
        
        private AbilityTemplate CreateBladeStorm()
        {
            // A single damage effect that uses HitCount 5 and HitInterval 0.15 instead of listing
            // five separate effect entries.
            return new AbilityTemplate
            {
                TemplateId = "blade_storm",
                Category = "Damage",
                DefaultEffects = new List<AbilityEffect>
                {
                    new DamageActionEffect { HitCount = 5, BaseDamage = 40f, HitInterval = 0.15f, AttackScaling = 0.4f }
                }
            };
        }
        
        private AbilityTemplate CreatePerfectStrike()
        {
            // Sets CanCrit instead of ForceCritical, so unlike moon_strike the critical is not
            // forced by this configuration.
            return new AbilityTemplate
            {
                TemplateId = "perfect_strike",
                Category = "Damage",
                DefaultEffects = new List<AbilityEffect>
                {
                    new DamageActionEffect { BaseDamage = 200f, AttackScaling = 2.0f, CanCrit = true }
                }
            };
        }
        
        private AbilityTemplate CreateShadowStrike()
        {
            // Filed under Assassin, yet it holds only an AttackBoost status with Value 3 and
            // Duration 2, with no damage or movement.
            return new AbilityTemplate
            {
                TemplateId = "shadow_strike",
                Category = "Assassin",
                DefaultEffects = new List<AbilityEffect>
                {
                    new ApplyStatusEffect { EffectType = StatusType.AttackBoost, Value = 3f, Duration = 2f }
                }
            };
        }
        
        private AbilityTemplate CreateShadowDance()
        {
            // The Intangible status and the five-hit damage effect both appear here, with
            // HitInterval 0.4 against the status Duration of 3.
            return new AbilityTemplate
            {
                TemplateId = "shadow_dance",
                Category = "Ultimate",
                DefaultEffects = new List<AbilityEffect>
                {
                    new ApplyStatusEffect { EffectType = StatusType.Intangible, Duration = 3f },
                    new DamageActionEffect { HitCount = 5, BaseDamage = 180f, HitInterval = 0.4f, AttackScaling = 0.8f }
                }
            };
        }
        
        private AbilityTemplate CreateBloodHunt()
        {
            // A dash, then a damage effect flagged IsExecute with ExecuteThreshold 0.2, BaseDamage
            // 150 and MissingHPScaling 0.5.
            return new AbilityTemplate
            {
                TemplateId = "blood_hunt",
                Category = "Assassin",
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect { Type = MovementActionType.Dash, Destination = MovementDestination.ToTarget, Duration = 0.3f },
                    new DamageActionEffect { IsExecute = true, ExecuteThreshold = 0.2f, BaseDamage = 150f, MissingHPScaling = 0.5f }
                }
            };
        }
        
        private AbilityTemplate CreateCleansingAura()
        {
            // A single CleanseEffect carries both the removal (RemoveAllDebuffs) and the healing
            // (HealPerDebuff 50) over AOERadius 4.
            return new AbilityTemplate
            {
                TemplateId = "cleansing_aura",
                Category = "Support",
                DefaultEffects = new List<AbilityEffect>
                {
                    new CleanseEffect { RemoveAllDebuffs = true, HealPerDebuff = 50f, IsAOE = true, AOERadius = 4f }
                }
            };
        }
        
        private AbilityTemplate CreateLunarCircle()
        {
            return new AbilityTemplate
            {
                TemplateId = "lunar_circle",
                Category = "Support",
                DefaultEffects = new List<AbilityEffect>
                {
                    new CreateZoneEffect
                    {
                        // The zone lasts 8 while each tick status lasts 0.6. ValidTargets splits
                        // the ticks, giving allies a SpeedBoost of 0.3 and enemies a Slow of 0.2
                        // from the same zone.
                        Duration = 8f,
                        Radius = 5f,
                        TickEffects = new List<ApplyStatusEffect>
                        {
                            new ApplyStatusEffect { ValidTargets = TargetTeam.Allies, EffectType = StatusType.SpeedBoost, Value = 0.3f, Duration = 0.6f },
                            new ApplyStatusEffect { ValidTargets = TargetTeam.Enemies, EffectType = StatusType.Slow, Value = 0.2f, Duration = 0.6f }
                        },
                        Position = ZonePosition.AtCaster
                    }
                }
            };
        }
        
        private AbilityTemplate CreateNaturesGift()
        {
            // Sets only TargetMaxHPScaling 0.25, while phoenix_rebirth heals through
            // CasterMaxHPScaling instead.
            return new AbilityTemplate
            {
                TemplateId = "natures_gift",
                Category = "Support",
                DefaultEffects = new List<AbilityEffect>
                {
                    new HealActionEffect { TargetMaxHPScaling = 0.25f }
                }
            };
        }
        
        private AbilityTemplate CreateVineBind()
        {
            // Two statuses with the same Duration of 2: a Slow with Value 1 and a Poison with
            // Value 30.
            return new AbilityTemplate
            {
                TemplateId = "vine_bind",
                Category = "Control",
                DefaultEffects = new List<AbilityEffect>
                {
                    new ApplyStatusEffect { EffectType = StatusType.Slow, Value = 1f, Duration = 2f },
                    new ApplyStatusEffect { EffectType = StatusType.Poison, Value = 30f, Duration = 2f }
                }
            };
        }
        
        private AbilityTemplate CreateStoneSkin()
        {
            // ApplyChance 0.3 is set on the shield, whereas overgrowth's shield leaves ApplyChance
            // unset.
            return new AbilityTemplate
            {
                TemplateId = "stone_skin",
                Category = "Tank",
                DefaultEffects = new List<AbilityEffect>
                {
                    new ApplyStatusEffect { EffectType = StatusType.Shield, Value = 100f, Duration = 5f, ApplyChance = 0.3f }
                }
            };
        }
        
        private AbilityTemplate CreateEarthquake()
        {
            // The area damage uses Radius 4, and the stun that follows sets no radius or chance of
            // its own.
            return new AbilityTemplate
            {
                TemplateId = "earthquake",
                Category = "Tank",
                DefaultEffects = new List<AbilityEffect>
                {
                    new DamageActionEffect { IsAOE = true, BaseDamage = 100f, AttackScaling = 0.8f, Radius = 4f },
                    new ApplyStatusEffect { EffectType = StatusType.Stun, Duration = 1.5f }
                }
            };
        }
        
        private AbilityTemplate CreateTitansGrip()
        {
            // A single Taunt status of Duration 3 with no Value.
            return new AbilityTemplate
            {
                TemplateId = "titans_grip",
                Category = "Tank",
                DefaultEffects = new List<AbilityEffect>
                {
                    new ApplyStatusEffect { EffectType = StatusType.Taunt, Duration = 3f }
                }
            };
        }
        
        private AbilityTemplate CreateSpiritPull()
        {
            // Only spirit_pull sets MaxStacks, at 3, on its StatStealEffect; abyssal_drain's steal
            // uses IsAOE instead.
            return new AbilityTemplate
            {
                TemplateId = "spirit_pull",
                Category = "Control",
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect { Type = MovementActionType.Pull, Distance = 1.5f, Duration = 0.3f },
                    new StatStealEffect { AttackStealPercent = 0.15f, DefenseStealPercent = 0.15f, Duration = 10f, MaxStacks = 3 }
                }
            };
        }
        
        private AbilityTemplate CreateAbyssalDrain()
        {
            // The pull and the stat steal share AOERadius 8, while the damaging zone uses the
            // smaller Radius 5 at the caster.
            return new AbilityTemplate
            {
                TemplateId = "abyssal_drain",
                Category = "Ultimate",
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect { Type = MovementActionType.Pull, Distance = 2f, Duration = 0.4f, IsAOE = true, AOERadius = 8f },
                    new StatStealEffect { AttackStealPercent = 0.2f, DefenseStealPercent = 0.2f, Duration = 15f, IsAOE = true, AOERadius = 8f },
                    new CreateZoneEffect { Duration = 8f, Radius = 5f, ZoneDamage = 80f, Position = ZonePosition.AtCaster }
                }
            };
        }
        
        private AbilityTemplate CreateDreamingTide()
        {
            // Three statuses with no ValidTargets or ApplyChance overrides: Stun 4, AttackBoost
            // 0.4 and Regeneration 0.1, the last two lasting 10.
            return new AbilityTemplate
            {
                TemplateId = "dreaming_tide",
                Category = "Ultimate",
                DefaultEffects = new List<AbilityEffect>
                {
                    new ApplyStatusEffect { EffectType = StatusType.Stun, Duration = 4f },
                    new ApplyStatusEffect { EffectType = StatusType.AttackBoost, Value = 0.4f, Duration = 10f },
                    new ApplyStatusEffect { EffectType = StatusType.Regeneration, Value = 0.1f, Duration = 10f }
                }
            };
        }
        
        private AbilityTemplate CreateTidalWave()
        {
            // Unlike charge's knockback, this one sets no Duration. Its AOERadius of 6 is the
            // widest knockback among the defaults.
            return new AbilityTemplate
            {
                TemplateId = "tidal_wave",
                Category = "Control",
                DefaultEffects = new List<AbilityEffect>
                {
                    new MovementActionEffect { Type = MovementActionType.Knockback, Distance = 4f, ImpactDamage = 80f, IsAOE = true, AOERadius = 6f },
                    new ApplyStatusEffect { EffectType = StatusType.Slow, Value = 0.3f, Duration = 2f }
                }
            };
        }
        
        private AbilityTemplate CreateWaterSerpents()
        {
            // Three summons with StatInheritance 0.4, lasting 15 and spread over SpawnRadius 2.
            return new AbilityTemplate
            {
                TemplateId = "water_serpents",
                Category = "Summoner",
                DefaultEffects = new List<AbilityEffect>
                {
                    new SummonEffect { Count = 3, Duration = 15f, StatInheritance = 0.4f, SpawnRadius = 2f }
                }
            };
        }
        
        private AbilityTemplate CreateMirrorImage()
        {
            // One summon with higher StatInheritance (0.7) than water_serpents but a shorter
            // Duration of 5.
            return new AbilityTemplate
            {
                TemplateId = "mirror_image",
                Category = "Summoner",
                DefaultEffects = new List<AbilityEffect>
                {
                    new SummonEffect { Count = 1, Duration = 5f, StatInheritance = 0.7f, SpawnRadius = 1.5f }
                }
            };
        }
        
        private AbilityTemplate CreatePhoenixRebirth()
        {
            // BaseHeal is set to 0 explicitly, so the heal's configured amount comes from
            // CasterMaxHPScaling 0.3.
            return new AbilityTemplate
            {
                TemplateId = "phoenix_rebirth",
                Category = "Ultimate",
                DefaultEffects = new List<AbilityEffect>
                {
                    new HealActionEffect { BaseHeal = 0f, CasterMaxHPScaling = 0.3f },
                    new DamageActionEffect { IsAOE = true, BaseDamage = 150f, Radius = 4f }
                }
            };
        }
        
        private AbilityTemplate CreateInferno()
        {
            // Position AtTarget, whereas the lunar_circle and abyssal_drain zones use AtCaster.
            return new AbilityTemplate
            {
                TemplateId = "inferno",
                Category = "Ultimate",
                DefaultEffects = new List<AbilityEffect>
                {
                    new CreateZoneEffect { Duration = 6f, Radius = 4f, ZoneDamage = 50f, Position = ZonePosition.AtTarget }
                }
            };
        }
        
        private AbilityTemplate CreateTidalGrowth()
        {
            // "Passive" is not among the default _categories, so Categories does not list it;
            // GetTemplatesByCategory("Passive") still finds this template. MaxTotalBonus 0.5 is
            // five times BonusPercent 0.1.
            return new AbilityTemplate
            {
                TemplateId = "tidal_growth",
                Category = "Passive",
                DefaultEffects = new List<AbilityEffect>
                {
                    new PermanentStatBonusEffect { StatType = PermanentStatType.MaxHP, BonusPercent = 0.1f, MaxTotalBonus = 0.5f, RequireNearbyDeath = true, NearbyRange = 3f }
                }
            };
        }
        
        private AbilityTemplate CreateOvergrowth()
        {
            // Also Passive. Its Shield of Value 50 uses Duration -1, the only negative duration
            // among the defaults.
            return new AbilityTemplate
            {
                TemplateId = "overgrowth",
                Category = "Passive",
                DefaultEffects = new List<AbilityEffect>
                {
                    new ApplyStatusEffect { EffectType = StatusType.Shield, Value = 50f, Duration = -1f }
                }
            };
        }
    }
}
