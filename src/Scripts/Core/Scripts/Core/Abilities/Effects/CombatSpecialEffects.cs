/*
 * Builds the combat ability effects: projectiles, a chain of lightning hits, and status-based
 * buffs and debuffs such as reflect, counterstrike, corruption and an absorb shield. Each effect
 * derives from AbilityEffect and receives an AbilityContext plus a target through Apply. The
 * projectile effect works out its damage once per cast, spawns objects and hands each one an
 * AbilityProjectileConfig, so the AbilityProjectile component does the moving and hitting while a
 * closure adds the on-hit extras. The chain effect hops between enemies in a coroutine running on
 * the caster. Both read the unit list from BattleManager.Instance, while the other effects build a
 * status effect and pass it to StatusEffectSystem.Instance.
 */
using UnityEngine;
using System.Collections.Generic;
using Forge.Core.Abilities.VFX;
using Forge.Core.VFX.Abilities;
using Forge.Core.Logic;
using Forge.Core.Enums;
using Forge.Core.StatusEffects;
using Forge.Core.Systems.Combat;

namespace Forge.Core.Abilities
{
    /// <summary>
    /// ★ PROJECTILE EFFECT - Fires projectiles at targets ★
    /// </summary>
    [System.Serializable]
    public class ProjectileEffect : AbilityEffect
    {
        [Header("═══ PROJECTILE SETTINGS ═══")]
        [Tooltip("Prefab do projétil (opcional - usa sistema VFX se null)")]
        public GameObject ProjectilePrefab;
        /// <summary>
        /// Count works together with SpreadAngle: with a spread above zero the projectiles fan out
        /// evenly and each one may pick its own nearby enemy.
        /// </summary>
        [Tooltip("Número de projéteis")]
        [Min(1)]
        public int Count = 1;
        [Tooltip("Ângulo de espalhamento entre projéteis (graus)")]
        [Range(0f, 180f)]
        public float SpreadAngle = 0f;
        
        [Header("═══ MOVEMENT ═══")]
        [Tooltip("Velocidade dos projéteis")]
        public float Speed = 15f;
        [Tooltip("Projétil segue o alvo (homing)")]
        public bool HomingProjectile = true;
        [Tooltip("Força do homing (quanto maior, mais agressivo)")]
        [Range(0f, 20f)]
        public float HomingStrength = 10f;
        /// <summary>
        /// Only has an effect when Count is above 1; in that case Apply fires the projectiles one
        /// by one from a coroutine instead of all in the same frame.
        /// </summary>
        [Tooltip("Delay entre cada projétil (para rajadas)")]
        public float DelayBetweenProjectiles = 0f;
        [Tooltip("Escala visual do projétil")]
        public float ScaleOverride = 1f;
        
        /// <summary>
        /// Damage and AttackScaling are combined once per Apply through CalculateDamageWithScaling,
        /// while both HP scalings are passed as raw fractions in the projectile config.
        /// </summary>
        [Header("★★★ DAMAGE / HEAL ★★★")]
        [Tooltip("Se marcado, o projétil cura o alvo ao invés de causar dano")]
        public bool IsHeal = false;
        [Tooltip("Dano ou Cura base por projétil")]
        public float Damage = 40f;
        [Tooltip("Scaling com ataque total")]
        [Range(0f, 3f)]
        public float AttackScaling = 1f;
        [Tooltip("Dano ou Cura baseado no HP máximo do alvo (%)")]
        [Range(0f, 1f)]
        public float TargetMaxHPScaling = 0f;
        [Tooltip("Dano ou Cura baseado no HP máximo do conjurador (%)")]
        [Range(0f, 1f)]
        public float CasterMaxHPScaling = 0f;
        [Tooltip("Pode causar crítico")]
        public bool CanCrit = true;
        [Tooltip("Aplica dano elemental")]
        public bool ApplyElementalDamage = true;
        
        /// <summary>
        /// Piercing values go into AbilityProjectileConfig unchanged, and the projectile component
        /// applies them when it hits.
        /// </summary>
        [Header("═══ PIERCING ═══")]
        [Tooltip("Projétil atravessa inimigos")]
        public bool Piercing = false;
        [Tooltip("Máximo de alvos atravessados")]
        [Min(1)]
        public int MaxPierceTargets = 3;
        [Tooltip("Redução de dano por alvo atravessado (%)")]
        [Range(0f, 0.5f)]
        public float PierceDamageReduction = 0.15f;
        
        [Header("═══ AOE ON IMPACT ═══")]
        [Tooltip("Explode ao atingir")]
        public bool ExplodeOnImpact = false;
        [Tooltip("Raio da explosão")]
        public float ExplosionRadius = 2f;
        [Tooltip("Dano da explosão (% do dano do projétil)")]
        [Range(0f, 1f)]
        public float ExplosionDamagePercent = 0.5f;

        /// <summary>
        /// A single instance is shared by every hit of this effect, and its Position is overwritten
        /// with AtTarget each time a zone spawns, replacing any value set in the inspector.
        /// </summary>
        [Header("═══ ZONE ON IMPACT ═══")]
        [Tooltip("Configurações da Zona")]
        public Forge.Core.Abilities.CreateZoneEffect ZoneToSpawn = new Forge.Core.Abilities.CreateZoneEffect();
        [Tooltip("Gera uma zona persistente (ex: poça de água) ao atingir o alvo")]
        public bool SpawnZoneOnImpact = false;
        
        [Header("═══ STATUS EFFECTS ═══")]
        [Tooltip("Aplica status effect ao atingir")]
        public bool ApplyStatusOnHit = false;
        [Tooltip("Tipo de status effect")]
        public StatusType StatusToApply = StatusType.Slow;
        [Tooltip("Valor do status effect")]
        public float StatusValue = 0.3f;
        [Tooltip("Duração do status effect")]
        public float StatusDuration = 2f;
        [Tooltip("Chance de aplicar (0-1)")]
        [Range(0f, 1f)]
        public float StatusChance = 1f;

        /// <summary>
        /// One StatusChance roll gates the whole list, so on a successful roll every entry is
        /// applied together, and only when ApplyStatusOnHit is set.
        /// </summary>
        public List<ApplyStatusEffect> StatusEffectsOnHit = new List<ApplyStatusEffect>();
        
        // Cached library
        private static Forge.Core.VFX.VFXLibrary _cachedLibrary;

        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null) return;
            
            // Posições
            Vector3 casterPos = context.Caster.transform.position + Vector3.up;
            // Points at the primary target when there is one, otherwise along the caster's forward
            // axis.
            Vector3 baseDir = GetBaseDirection(context, target);
            
            // Cálculo de dano
            float damage = CalculateDamageWithScaling(Damage, AttackScaling, context);
            
            // Se tem delay entre projéteis, usa coroutine
            if (DelayBetweenProjectiles > 0 && Count > 1)
            {
                // The coroutine host is whichever MonoBehaviour GetComponent finds first on the
                // caster's object, and it must be active for StartCoroutine to run.
                var mono = context.Caster.GetComponent<MonoBehaviour>();
                if (mono != null && mono.isActiveAndEnabled)
                {
                    mono.StartCoroutine(FireProjectileBurst(context, casterPos, baseDir, damage, target));
                    return;
                }
            }
            else
            {
                // Dispara todos de uma vez
                for (int i = 0; i < Count; i++)
                {
                    Vector3 dir = GetProjectileDirection(baseDir, i);
                    
                    // Múltiplos alvos se spread > 0
                    UnitEntity projectileTarget = GetTargetForProjectile(context, target, i);
                    
                    SpawnProjectile(context, casterPos, dir, damage, projectileTarget);
                }
            }
        }
        
        /// <summary>
        /// spawnPos and baseDir are fixed at cast time, so later shots still leave from where the
        /// caster stood when the ability started, even if it has moved since.
        /// </summary>
        private System.Collections.IEnumerator FireProjectileBurst(
            AbilityContext context, 
            Vector3 spawnPos, 
            Vector3 baseDir, 
            float baseDamage, 
            UnitEntity primaryTarget)
        {
            for (int i = 0; i < Count; i++)
            {
                // Stops the remaining shots as soon as the caster is gone or has died.
                if (context.Caster == null || context.Caster.IsDead) yield break;
                
                Vector3 dir = GetProjectileDirection(baseDir, i);
                UnitEntity projectileTarget = GetTargetForProjectile(context, primaryTarget, i);
                
                SpawnProjectile(context, spawnPos, dir, baseDamage, projectileTarget);
                
                // Skipping the wait after the last shot means, for example, that Count 3 with a
                // 0.2s delay fires at 0, 0.2 and 0.4 seconds.
                if (i < Count - 1)
                    yield return new WaitForSeconds(DelayBetweenProjectiles);
            }
        }
        
        /// <summary>
        /// The direction keeps its vertical component, so a target standing higher or lower tilts
        /// the shot.
        /// </summary>
        private Vector3 GetBaseDirection(AbilityContext context, UnitEntity target)
        {
            if (target != null)
            {
                Vector3 dir = (target.transform.position - context.Caster.transform.position);
                // The small threshold avoids normalizing a near-zero vector when the target stands
                // on the caster; that case falls back to the caster's forward axis.
                if (dir.sqrMagnitude > 0.001f)
                    return dir.normalized;
            }
            
            if (context.Caster != null)
                return context.Caster.transform.forward;
            
            return Vector3.forward;
        }
        
        /// <summary>
        /// Spreads the shots evenly across SpreadAngle around baseDir. Example: Count 3 and
        /// SpreadAngle 30 give angleStep 15, so the angles are -15, 0 and 15 degrees.
        /// </summary>
        private Vector3 GetProjectileDirection(Vector3 baseDir, int index)
        {
            if (Count <= 1 || SpreadAngle <= 0f)
                return baseDir;
            
            // Calcula ângulo para este projétil (distribuído uniformemente)
            float angleStep = SpreadAngle / (Count - 1);
            float angle = -SpreadAngle / 2f + (angleStep * index);
            
            // Rotaciona em torno do eixo Y
            return Quaternion.Euler(0, angle, 0) * baseDir;
        }
        
        /// <summary>
        /// With a spread, projectile i goes to the i-th entry of NearbyEnemies, so the list's order
        /// decides the pairing; indexes past the end of the list fall back to the primary target.
        /// </summary>
        private UnitEntity GetTargetForProjectile(AbilityContext context, UnitEntity primaryTarget, int index)
        {
            // Se spread, distribui alvos entre inimigos próximos
            if (SpreadAngle > 0f && context.NearbyEnemies.Count > index)
                return context.NearbyEnemies[index];
            
            return primaryTarget;
        }

        /// <summary>
        /// If the asset is missing, Resources.Load gives null, the cache stays empty and the load
        /// is tried again on the next call.
        /// </summary>
        private static Forge.Core.VFX.VFXLibrary GetLibrary()
        {
            if (_cachedLibrary == null)
                _cachedLibrary = Resources.Load<Forge.Core.VFX.VFXLibrary>("Config/VFXLibrary");
            return _cachedLibrary;
        }
        
        private void SpawnProjectile(AbilityContext context, Vector3 pos, Vector3 dir, float damage, UnitEntity target)
        {
            // Quaternion.LookRotation needs a non-zero vector, so a degenerate direction is
            // swapped for the caster's forward axis before any rotation is built.
            if (dir.sqrMagnitude < 0.001f) 
                dir = context.Caster != null 
                    ? context.Caster.transform.forward 
                    : Vector3.forward;
            
            // Instanciar prefab
            GameObject projGo = null;
            
            // Priority order is the explicit prefab, then the VFXLibrary projectile for the
            // ability's element, then a bare GameObject.
            if (ProjectilePrefab != null)
            {
                projGo = Object.Instantiate(ProjectilePrefab, pos, Quaternion.LookRotation(dir));
            }
            else
            {
                // Tentar VFXLibrary
                var library = GetLibrary();
                // Falls back to the Physical element when the context has no ability.
                var vfxDef = library?.Get(context.Ability?.Element ?? Enums.ElementType.Physical, Forge.Core.VFX.VFXCategory.Projectile);
                
                if (vfxDef != null && vfxDef.MainPrefab != null)
                {
                    projGo = Object.Instantiate(vfxDef.MainPrefab, pos, Quaternion.LookRotation(dir));
                }
            }
            
            // Fallback: objeto vazio
            if (projGo == null)
            {
                // The bare object has no visuals, but it still carries the AbilityProjectile
                // component added below, so movement and hits keep working.
                projGo = new GameObject("[Projectile] " + (context.Ability?.name ?? "Ability"));
                projGo.transform.position = pos;
                projGo.transform.rotation = Quaternion.LookRotation(dir);
            }
            
            // A value of exactly 1 keeps the prefab's own scale; any other value replaces it with
            // a uniform scale.
            if (ScaleOverride != 1f)
                projGo.transform.localScale = Vector3.one * ScaleOverride;
            
            // Reuses an AbilityProjectile already on the prefab and adds one only when it is
            // missing.
            var ap = projGo.GetComponent<AbilityProjectile>();
            if (ap == null) ap = projGo.AddComponent<AbilityProjectile>();
            
            // Aims half a unit above the target's pivot; without a target the aim point is 15
            // units ahead along the firing direction.
            Vector3 targetPos = target != null
                ? target.transform.position + Vector3.up * 0.5f
                : pos + dir * 15f;
            
            // Crit chance and crit multiplier are read from the caster at spawn time, so later
            // stat changes do not affect a projectile already in flight.
            var config = new AbilityProjectileConfig
            {
                Caster = context.Caster,
                Target = target,
                TargetPosition = targetPos,
                Direction = dir,
                Speed = Speed,
                IsHeal = IsHeal,
                Damage = damage,
                Element = context.Ability?.Element ?? ElementType.Physical,
                IsHoming = HomingProjectile,
                HomingStrength = HomingStrength,
                CanCrit = CanCrit,
                CritChance = context.GetCasterCritChance(),
                CritMultiplier = context.GetCasterCritMultiplier(),
                TargetMaxHPScaling = TargetMaxHPScaling,
                CasterMaxHPScaling = CasterMaxHPScaling,
                IsPiercing = Piercing,
                MaxPierceTargets = MaxPierceTargets,
                PierceDamageReduction = PierceDamageReduction,
                ExplodeOnImpact = ExplodeOnImpact,
                ExplosionRadius = ExplosionRadius,
                ExplosionDamagePercent = ExplosionDamagePercent,
                ApplyStatus = ApplyStatusOnHit,
                StatusType = StatusToApply,
                StatusValue = StatusValue,
                StatusDuration = StatusDuration,
                StatusChance = StatusChance,
                ApplyElementalDamage = ApplyElementalDamage,
                
                // Callback para VFX ao acertar
                OnHitCallback = () => 
                {
                    // The closure captures the target this projectile was launched at, so VFX,
                    // statuses and zones land on that unit even if the projectile strikes others
                    // while piercing.
                    PlayEffectVFX(context, target);
                    if (ApplyStatusOnHit && target != null && Random.value < StatusChance && StatusEffectsOnHit != null)
                    {
                        foreach (var applyEffect in StatusEffectsOnHit)
                        {
                            applyEffect?.Apply(context, target);
                        }
                    }
                    // Runs on every hit callback, so a piercing or repeated hit can spawn more
                    // than one zone.
                    if (SpawnZoneOnImpact && ZoneToSpawn != null)
                    {
                        ZoneToSpawn.Position = Abilities.ZonePosition.AtTarget;
                        ZoneToSpawn.Apply(context, target);
                    }
                }
            };
            
            // Initialize receives the finished config; the projectile's later behaviour depends
            // only on these copied values and the callback.
            ap.Initialize(config);
        }
        
        /// <summary>
        /// Order of steps: elemental adjustment, then HP scaling and crit, then heal or damage.
        /// Example: 40 damage left unchanged by elements, TargetMaxHPScaling 0.05 on a 1000 HP
        /// target adds 50 for 90, and a 1.5 crit gives 135.
        /// </summary>
        private void OnSimpleProjectileHit(AbilityContext context, UnitEntity target, float damage)
        {
            if (target == null || target.IsDead) return;
            
            float finalDamage = damage;
            
            // Aplica dano elemental se habilitado
            if (ApplyElementalDamage && ElementalDamageSystem.Instance != null && context.Caster != null)
            {
                // Uses the caster's and the target's elements rather than the ability's element.
                finalDamage = ElementalDamageSystem.Instance.CalculateDamage(
                    damage, 
                    context.Caster.Element, 
                    target.Element
                ).FinalDamage;
            }
            
            // Se não explode, aplica dano direto
            if (!ExplodeOnImpact)
            {
                // HP scaling
                if (TargetMaxHPScaling > 0)
                    finalDamage += target.MaxHealth * TargetMaxHPScaling;
                
                if (CasterMaxHPScaling > 0 && context.Caster != null)
                    finalDamage += context.Caster.MaxHealth * CasterMaxHPScaling;

                // Crítico
                bool isCrit = false;
                if (CanCrit)
                {
                    float critChance = context.GetCasterCritChance();
                    if (Random.value < critChance)
                    {
                        finalDamage *= context.GetCasterCritMultiplier();
                        isCrit = true;
                    }
                }
                
                if (IsHeal)
                    target.Heal(finalDamage);
                else
                    target.TakeDamage(finalDamage, context.Caster.gameObject);
            }
            
            // VFX de impacto
            PlayEffectVFX(context, target);
            
            // Status effect
            if (ApplyStatusOnHit && Random.value < StatusChance)
            {
                // The older single-status path and the StatusEffectsOnHit list both fire on the
                // same successful roll.
                ApplyStatusEffect(context, target); // Mantém lógica antiga como fallback
                
                if (StatusEffectsOnHit != null)
                {
                    foreach (var applyEffect in StatusEffectsOnHit)
                    {
                        applyEffect?.Apply(context, target);
                    }
                }
            }
            
            // Explosão
            if (ExplodeOnImpact)
            {
                // The explosion is centred on the struck target, and the target is hit again there
                // at full falloff if it is an enemy of the caster.
                Vector3 explosionCenter = target.transform.position;
                ApplyExplosion(context, explosionCenter, finalDamage * ExplosionDamagePercent);
            }
            
            // Zone spawn on impact
            if (SpawnZoneOnImpact && ZoneToSpawn != null)
            {
                ZoneToSpawn.Position = Abilities.ZonePosition.AtTarget;
                ZoneToSpawn.Apply(context, target);
            }
        }
        
        /// <summary>
        /// Builds one status effect from StatusToApply. The damage-over-time types take StatusValue
        /// as given, while Slow and Weakness negate it into a stat penalty, so 0.3 becomes -0.3
        /// Speed or Attack. Types not listed give null, and nothing is applied.
        /// </summary>
        private void ApplyStatusEffect(AbilityContext context, UnitEntity target)
        {
            var statusSystem = StatusEffectSystem.Instance;
            if (statusSystem == null) return;
            
            IStatusEffect effectInstance = StatusToApply switch
            {
                StatusType.Burn => new DamageOverTimeStatusEffect("debuff_burn", "debuff_burn", StatusDuration, StatusValue, context.Caster.gameObject, false),
                StatusType.Poison => new DamageOverTimeStatusEffect("debuff_poison", "debuff_poison", StatusDuration, StatusValue, context.Caster.gameObject, false),
                StatusType.Bleed => new DamageOverTimeStatusEffect("debuff_bleed", "debuff_bleed", StatusDuration, StatusValue, context.Caster.gameObject, false),
                StatusType.Slow => new StatModifierStatusEffect("debuff_slow", "debuff_slow", StatusDuration, false, new[] { new StatModData { Stat = StatType.Speed, Value = -StatusValue } }),
                StatusType.Stun => new CrowdControlStatusEffect("debuff_stun", "debuff_stun", StatusDuration, CCType.Stun),
                StatusType.Root => new CrowdControlStatusEffect("debuff_root", "debuff_root", StatusDuration, CCType.Root),
                StatusType.Weakness => new StatModifierStatusEffect("debuff_weakness", "debuff_weakness", StatusDuration, false, new[] { new StatModData { Stat = StatType.Attack, Value = -StatusValue } }),
                _ => null
            };
            
            if (effectInstance != null)
            {
                // The type is set on the instance explicitly after construction, so the system
                // sees the same StatusType that was configured.
                effectInstance.StatusType = StatusToApply; 
                statusSystem.ApplyEffect(target, effectInstance);
            }
        }
        
        /// <summary>
        /// Scans every unit known to BattleManager and hits each living unit of another team within
        /// ExplosionRadius, with damage that falls off linearly with distance.
        /// </summary>
        private void ApplyExplosion(AbilityContext context, Vector3 center, float damage)
        {
            var allEnemies = BattleManager.Instance?.GetAllUnits();
            if (allEnemies == null) return;
            
            // VFX de explosão
            PlayAOEVFX(context, center, ExplosionRadius);
            
            foreach (var enemy in allEnemies)
            {
                if (enemy == null || enemy.IsDead || enemy.Team == context.Caster.Team)
                    continue;
                
                float dist = Vector3.Distance(center, enemy.transform.position);
                if (dist <= ExplosionRadius)
                {
                    // Falloff runs from 1 at the centre to 0.5 at the edge. Example: radius 2 and
                    // distance 1 give 1 - 0.5 * 0.5 = 0.75.
                    float dmgMult = 1f - (dist / ExplosionRadius) * 0.5f;
                    enemy.TakeDamage(damage * dmgMult, context.Caster.gameObject);
                }
            }
            
            // Camera shake
            if (Forge.View.CameraSystems.CameraJuice.Instance != null)
                Forge.View.CameraSystems.CameraJuice.Instance.AddTrauma(0.3f);
        }
        
        /// <summary>
        /// Reports the unscaled base Damage; AttackScaling 1 is shown as "+100% ATK".
        /// </summary>
        public override string GetDescription()
        {
            string desc = $"Fires {Count} projectile(s) dealing {Damage} damage";
            if (AttackScaling > 0) desc += $" (+{AttackScaling * 100}% ATK)";
            if (Piercing) desc += $" (pierces {MaxPierceTargets} targets)";
            if (ExplodeOnImpact) desc += $" (explodes for {ExplosionDamagePercent * 100}% in {ExplosionRadius}m)";
            if (ApplyStatusOnHit) desc += $" (applies {StatusToApply})";
            return desc;
        }
    }
    
    /// <summary>
    /// ★ CHAIN LIGHTNING EFFECT ★
    /// </summary>
    [System.Serializable]
    public class ChainLightningEffect : AbilityEffect
    {
        [Header("Chain Lightning")]
        [Min(1)]
        public int MaxChains = 4;
        public float ChainRadius = 5f;
        public float BaseDamage = 80f;
        [Range(0f, 1f)]
        public float DamageReductionPerChain = 0.25f;
        
        [Range(0f, 1f)]
        public float StunChance = 0.3f;
        public float StunDuration = 0.5f;
        
        /// <summary>
        /// Uses a fixed attack scaling of 0.6 that is not exposed as a field.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (context.Caster == null || target == null) return;
            
            float damage = CalculateDamageWithScaling(BaseDamage, 0.6f, context);
            // The chain runs as a coroutine on the caster, so Unity stops it if the caster's
            // object is deactivated or destroyed.
            context.Caster.StartCoroutine(ChainRoutine(context, target, damage));
        }
        
        /// <summary>
        /// Hits the first target, then keeps hopping to the nearest unhit enemy of the caster,
        /// cutting damage after each hop, and draws the lightning once the chain ends.
        /// </summary>
        private System.Collections.IEnumerator ChainRoutine(AbilityContext context, UnitEntity firstTarget, float damage)
        {
            var hitTargets = new HashSet<UnitEntity>();
            var chain = new List<UnitEntity> { context.Caster };
            var chainPositions = new List<Vector3> { context.Caster.transform.position };
            
            UnitEntity current = firstTarget;
            float currentDamage = damage;
            
            // The loop can make up to MaxChains + 1 hits (the first target plus MaxChains hops)
            // and ends early when FindNextTarget finds nobody.
            for (int i = 0; i <= MaxChains && current != null; i++)
            {
                // Adding to hitTargets before searching stops the chain from jumping back to a
                // unit it has already hit.
                hitTargets.Add(current);
                chainPositions.Add(current.transform.position + Vector3.up * 0.5f);
                chain.Add(current);
                
                current.TakeDamage(currentDamage, context.Caster?.gameObject);
                
                // Each unit in the chain gets its own independent stun roll.
                if (Random.value < StunChance)
                {
                    var stun = new CrowdControlStatusEffect("debuff_stun", "Stun", StunDuration, CCType.Stun);
                    StatusEffectSystem.Instance?.ApplyEffect(current, stun);
                }
                
                // Damage falls off geometrically. Example: 100 with a 0.25 reduction gives 100,
                // then 75, then 56.25.
                currentDamage *= (1f - DamageReductionPerChain);
                // The search starts from the unit just hit, not from the caster, so the chain can
                // travel far from where it began.
                current = FindNextTarget(context, current, hitTargets, ChainRadius);
                
                // The short wait staggers the hits so they land in sequence rather than all at
                // once.
                yield return new WaitForSeconds(0.08f);
            }
            
            // VFX lightning
            Color lightningColor = new Color(0.8f, 0.9f, 1f, 0.95f);
            
            // The position list starts with the caster, so at least one hit is needed to reach two
            // points for a bolt.
            if (AbilityVFXSystem.Instance != null && chainPositions.Count >= 2)
            {
                context.Caster.StartCoroutine(ChainLightningVFX.Play(
                    context.Caster,
                    chainPositions.ToArray(),
                    lightningColor,
                    null
                ));
            }
        }
        
        /// <summary>
        /// Picks the closest living enemy of the caster within radius that is not excluded; the
        /// distance test is strict, and when two units tie the one found first stays.
        /// </summary>
        private UnitEntity FindNextTarget(AbilityContext context, UnitEntity from, HashSet<UnitEntity> excluded, float radius)
        {
            var allUnits = BattleManager.Instance?.GetAllUnits();
            if (allUnits == null) return null;
            
            UnitEntity best = null;
            float bestDist = float.MaxValue;
            
            foreach (var unit in allUnits)
            {
                if (unit == null || unit.IsDead || unit.Team == context.Caster?.Team || excluded.Contains(unit))
                    continue;
                
                float dist = Vector3.Distance(from.transform.position, unit.transform.position);
                if (dist < radius && dist < bestDist)
                {
                    bestDist = dist;
                    best = unit;
                }
            }
            
            return best;
        }
        
        public override string GetDescription()
        {
            // Shows the base damage and the per-jump reduction as a whole percentage, so 0.25
            // appears as 25.
            return $"Raio que encadeia em {MaxChains} alvos, {BaseDamage} de dano base (-{DamageReductionPerChain*100:0}% por salto).";
        }
    }
    
    /// <summary>
    /// ★ REFLECT DAMAGE EFFECT ★
    /// </summary>
    [System.Serializable]
    public class ReflectEffect : AbilityEffect
    {
        [Header("Reflect")]
        public float Duration = 3f;
        [Range(0f, 2f)]
        public float ReflectPercent = 1f;
        [Min(1)]
        public int MaxReflects = 1;
        
        /// <summary>
        /// The duration goes through GetScaledDuration, while ReflectPercent and MaxReflects pass
        /// into the status effect unchanged.
        /// </summary>
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (target == null) return;
            
            float duration = GetScaledDuration(Duration, context);
            
            var reflectEffect = new ReflectStatusEffect("buff_reflect", "Reflect", duration, ReflectPercent, MaxReflects);
            StatusEffectSystem.Instance?.ApplyEffect(target, reflectEffect);
        }
        
        public override string GetDescription()
        {
            // Shows the unscaled Duration, not the value worked out in Apply.
            return $"Reflete {ReflectPercent * 100:0}% do dano recebido por {Duration}s ({MaxReflects} vez/es).";
        }
    }
    
    /// <summary>
    /// ★ COUNTERSTRIKE EFFECT ★
    /// </summary>
    [System.Serializable]
    public class CounterstrikeEffect : AbilityEffect
    {
        [Header("Counterstrike")]
        public float Duration = 5f;
        [Range(0f, 3f)]
        public float CounterDamagePercent = 0.8f;
        [Min(1)]
        public int MaxCounters = 3;
        public bool CounterHasCrit = true;
        
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (target == null) return;
            
            float duration = GetScaledDuration(Duration, context);
            // With a base of 0, the counter damage comes only from attack scaling, and it is fixed
            // at cast time rather than when a counter fires.
            float counterDamage = CalculateDamageWithScaling(0f, CounterDamagePercent, context);
            
            var counterEffect = new CounterstrikeStatusEffect("buff_counterstrike", "Counterstrike", duration, counterDamage, MaxCounters, CounterHasCrit);
            StatusEffectSystem.Instance?.ApplyEffect(target, counterEffect);
        }
        
        public override string GetDescription()
        {
            return $"Contra-ataca ao receber dano por {Duration}s (máx {MaxCounters} vezes).";
        }
    }
    
    /// <summary>
    /// ★ CORRUPTION EFFECT ★
    /// </summary>
    [System.Serializable]
    public class CorruptionEffect : AbilityEffect
    {
        [Header("Corruption")]
        public float Duration = 4f;
        public bool ConvertBuffsToDebuffs = true;
        [Min(1)]
        public int MaxBuffsToConvert = 3;
        
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (target == null || StatusEffectSystem.Instance == null) return;
            
            var buffs = StatusEffectSystem.Instance.GetEffects(target);
            if (buffs == null) return;
            
            int converted = 0;
            var toRemove = new List<IStatusEffect>();
            
            // Only effects flagged as buffs count, and collection stops once MaxBuffsToConvert
            // have been gathered.
            foreach (var buff in buffs)
            {
                if (buff.IsBuff)
                {
                    if (converted >= MaxBuffsToConvert) break;
                    toRemove.Add(buff);
                    converted++;
                }
            }
            
            // Removal runs in a second pass, so it never changes the collection from GetEffects
            // while that collection is being enumerated.
            foreach (var b in toRemove)
            {
                StatusEffectSystem.Instance.RemoveEffect(target, b.EffectId);
                // With conversion off, the effect only strips buffs.
                if (!ConvertBuffsToDebuffs) continue;
                
                // Apply as debuff instead (Attack -30%)
                var corruptedDebuff = new StatModifierStatusEffect("debuff_corruption", "Corruption", Duration, false, 
                    new[] { new StatModData { Stat = StatType.Attack, Value = -0.3f } });
                    
                StatusEffectSystem.Instance.ApplyEffect(target, corruptedDebuff);
            }
        }
        
        public override string GetDescription()
        {
            return $"Corrompe até {MaxBuffsToConvert} buffs do alvo em debuffs por {Duration}s.";
        }
    }
    
    /// <summary>
    /// ★ ABSORB SHIELD EFFECT ★
    /// </summary>
    [System.Serializable]
    public class AbsorbShieldEffect : AbilityEffect
    {
        [Header("Absorb Shield")]
        public float InitialShield = 50f;
        [Range(0f, 1f)]
        public float AbsorbPercent = 0.5f;
        public float MaxShield = 500f;
        
        public bool ExplodeOnBreak = true;
        public float ExplosionRadius = 3f;
        
        public override void Apply(AbilityContext context, UnitEntity target)
        {
            if (target == null) return;
            
            // Both the starting and the maximum shield amounts go through GetScaledValue, while
            // AbsorbPercent and the explosion settings are passed as set.
            float scaledInitial = GetScaledValue(InitialShield, context);
            float scaledMax = GetScaledValue(MaxShield, context);
            
            var shieldEffect = new AbsorbShieldStatusEffect("buff_absorb_shield", "Absorb Shield", -1f, scaledInitial, AbsorbPercent, scaledMax, ExplodeOnBreak, ExplosionRadius, context);
            StatusEffectSystem.Instance?.ApplyEffect(target, shieldEffect);
            
            Color shieldColor = new Color(0.3f, 0.7f, 1f, 0.7f);
            if (AbilityVFXSystem.Instance != null && context.Ability != null)
            {
                shieldColor = AbilityVFXSystem.Instance.GetEffectiveColor(context.Ability);
                shieldColor.a = 0.7f;
            }
        }
        
        public override string GetDescription()
        {
            // Shows the unscaled MaxShield, and adds the explosion radius only when ExplodeOnBreak
            // is set.
            return $"Escudo absorve {AbsorbPercent * 100:0}% do dano recebido (máx {MaxShield})" + 
                   (ExplodeOnBreak ? $", explode ao quebrar em {ExplosionRadius}m." : ".");
        }
    }
}
