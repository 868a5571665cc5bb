/*
 * Holds a unit's base stats asset, team and evolution stage, and exposes read-only stats derived
 * from them. Setters only raise the dirty flag, and RecalculateIfNeeded refreshes the cached stage
 * multiplier from the stage. MaxHealth, AttackDamage and MoveSpeed go through GetCalculatedStat,
 * which recalculates on each read before scaling. AttackSpeed multiplies by the cached value as it
 * stands. Every other property passes the base value through unscaled and falls back to a fixed
 * default when no stats asset is set.
 */
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Abilities;

namespace Forge.Core.Logic.Components
{
    /// <summary>
    /// Controlador de stats reativo. Recalcula apenas quando dirty.
    /// </summary>
    public class UnitStatsController : MonoBehaviour
    {
        private UnitStatsSO _baseStats;
        private Team _team;
        
        // Cache otimizado para fusao/evolucao
        private EvolutionStage _currentStage = EvolutionStage.Baby;
        /// <summary>
        /// This is the stage multiplier from the last recalculation. It starts at 1, so scaled
        /// stats equal their base values until the first refresh.
        /// </summary>
        private float _cachedStatMultiplier = 1f;
        
        // Flags para recalculo lazy
        private bool _isDirty = true;
        
        /// <summary>
        /// Only Initialize sets this, and nothing in this class reads it.
        /// </summary>
        public bool IsInitialized { get; private set; }
        
        // Wrappers de leitura OTIMIZADOS
        public float MaxHealth => GetCalculatedStat(_baseStats?.MaxHealth ?? 100f, 0f);
        public float AttackDamage => GetCalculatedStat(_baseStats?.AttackDamage ?? 10f, 0f);
        /// <summary>
        /// This reads the cached multiplier without calling RecalculateIfNeeded. After
        /// SetEvolutionStage it reflects the new stage only once another scaled getter or
        /// RecalculateIfNeeded has run.
        /// </summary>
        public float AttackSpeed => (_baseStats?.AttackSpeed ?? 1f) * _cachedStatMultiplier;
        public float MoveSpeed => GetCalculatedStat(_baseStats?.MoveSpeed ?? 3f, 0f);
        // AttackRange, Defense, etc mantem nao-multiplicado pois sao mecanicos de jogo puros
        public float AttackRange => _baseStats?.AttackRange ?? 1.5f;
        public float Defense => _baseStats?.Defense ?? 0f;
        public float CritChance => _baseStats?.CriticalChance ?? 0.1f;
        public float CritMultiplier => _baseStats?.CriticalMultiplier ?? 1.5f;
        public float DodgeChance => _baseStats?.DodgeChance ?? 0.05f;
        public float KnockbackResistance => _baseStats?.KnockbackResistance ?? 0f;
        public ElementType Element => _baseStats?.Element ?? ElementType.None;
        public bool IsRanged => _baseStats?.IsRanged ?? false;
        public GameObject ProjectilePrefab => _baseStats?.ProjectilePrefab;
        public float ProjectileSpeed => _baseStats?.ProjectileSpeed ?? 10f;
        public AbilitySO SpecialAbility => _baseStats?.SpecialAbility;
        /// <summary>
        /// With no stats asset this is an empty string, never null.
        /// </summary>
        public string SpeciesId => _baseStats?.SpeciesId ?? string.Empty;
        public int GoldDrop => _baseStats?.GoldDrop ?? 0;
        public UnitStatsSO BaseStats => _baseStats;
        
        /// <summary>
        /// Inicializa o controlador. 
        /// </summary>
        public void Initialize(UnitStatsSO stats, Team team, EvolutionStage stage)
        {
            _baseStats = stats;
            _team = team;
            _currentStage = stage;
            
            IsInitialized = true;
            // The refresh runs right away, so AttackSpeed is correct from the start even though it
            // never recalculates on its own.
            MarkDirty();
            RecalculateIfNeeded();
        }
        
        /// <summary>
        /// Altera estagio de evolucao sem recalcular outras stats.
        /// </summary>
        public void SetEvolutionStage(EvolutionStage stage)
        {
            // Setting the same stage again leaves the dirty flag and the cached multiplier
            // untouched.
            if (_currentStage == stage) return;
            
            _currentStage = stage;
            MarkDirty();
        }
        
        /// <summary>
        /// Troca base stats (usado em fusoes).
        /// </summary>
        public void SetBaseStats(UnitStatsSO newStats)
        {
            // The getters read _baseStats on each call, so the new values show at once. The
            // multiplier depends only on the stage.
            _baseStats = newStats;
            MarkDirty();
        }
        
        public void MarkDirty()
        {
            _isDirty = true;
        }
        
        public void RecalculateIfNeeded()
        {
            // Clean state returns at once, so repeated getter calls cost only this check.
            if (!_isDirty) return;
            
            // Apenas o multiplicador de evolução base afeta os stats
            _cachedStatMultiplier = _currentStage.GetStatMultiplier();
            
            _isDirty = false;
        }
        
        private float GetCalculatedStat(float baseStat, float synergyBonus)
        {
            RecalculateIfNeeded();
            // Every caller passes a synergyBonus of 0, so the result is base times multiplier. For
            // example, a base of 100 with a multiplier of 1.5 gives 150.
            return baseStat * _cachedStatMultiplier * (1f + synergyBonus);
        }
    }
}
