/*
 * Tracks one lobby player's state: identity, health as lives, per-round gold, win and loss
 * streaks, elimination order, and an army of units with a cached dominant element. Mutators reject
 * or clamp bad input and raise events for health, gold, streak, elimination and profile changes so
 * listeners can react without polling. Elimination happens only inside TakeDamage when health
 * reaches zero, and fires OnEliminated once until Reset clears the flag. SetArmy, AddUnit and
 * RemoveUnit recompute the dominant element, while ClearArmy and Reset set it to None directly.
 * The strength helpers score units as MaxHealth plus five times AttackDamage, scaled by evolution
 * stage.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Data;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Fields are private but marked SerializeField so Unity serializes them, while outside code
    /// reads through getters and changes state only through the methods below.
    /// </summary>
    [Serializable]
    public class PlayerData
    {
        // ==================== IDENTIFICATION ====================

        [SerializeField] private int _playerId;
        [SerializeField] private string _playerName;
        [SerializeField] private bool _isHuman;
        [SerializeField] private bool _isEliminated;

        public int PlayerId => _playerId;
        public string PlayerName => _playerName;
        public bool IsHuman => _isHuman;
        public bool IsEliminated => _isEliminated;
        /// <summary>
        /// SetHealth(0) leaves health at zero without setting the eliminated flag, so IsAlive can
        /// be false while IsEliminated is still false.
        /// </summary>
        public bool IsAlive => !_isEliminated && _currentHealth > 0;

        // ==================== HEALTH (Lives) ====================

        [SerializeField] private int _currentHealth;
        [SerializeField] private int _maxHealth;

        public int CurrentHealth => _currentHealth;
        public int MaxHealth => _maxHealth;
        /// <summary>
        /// A max of zero returns 0 instead of dividing by zero; 30 of 40 gives 0.75.
        /// </summary>
        public float HealthPercentage => _maxHealth > 0 ? (float)_currentHealth / _maxHealth : 0;

        // --- Profile & Advisor ---
        [SerializeField] private Sprite _profileIcon;
        public Sprite ProfileIcon
        {
            get => _profileIcon;
            // Fires OnProfileChanged on every assignment, even of the same sprite; ClearArmy and
            // Reset write the field directly and raise nothing.
            set
            {
                _profileIcon = value;
                OnProfileChanged?.Invoke();
            }
        }

        /// <summary>
        /// Neither Reset nor ClearArmy touches the advisor, and assigning it raises no event.
        /// </summary>
        public AdvisorSO ActiveAdvisor { get; private set; }

        public event Action OnProfileChanged;

        public void SetDisplayName(string name)
        {
            // Null, empty or whitespace names are ignored without an event, keeping the old name.
            if (string.IsNullOrWhiteSpace(name)) return;
            _playerName = name;
            OnProfileChanged?.Invoke();
        }

        public void SetAdvisor(AdvisorSO advisor)
        {
            ActiveAdvisor = advisor;
        }

        // ==================== GOLD (Per Round) ====================

        [SerializeField] private int _gold;

        public int Gold => _gold;

        // ==================== STREAKS ====================

        [SerializeField] private int _winStreak;
        [SerializeField] private int _lossStreak;
        [SerializeField] private int _totalWins;
        [SerializeField] private int _totalLosses;

        public int WinStreak => _winStreak;
        public int LossStreak => _lossStreak;
        public int TotalWins => _totalWins;
        public int TotalLosses => _totalLosses;

        // ==================== ELIMINATION ====================

        [SerializeField] private int _eliminationOrder; // 0 = not eliminated

        /// <summary>
        /// Eliminate does not assign this; it changes only through SetEliminationOrder and Reset.
        /// </summary>
        public int EliminationOrder => _eliminationOrder;

        // ==================== ARMY ====================

        [SerializeField] private List<PlayerUnitData> _army = new List<PlayerUnitData>();

        /// <summary>
        /// Read-only view of the live list; going through AddUnit and RemoveUnit keeps
        /// DominantElement in step with it.
        /// </summary>
        public IReadOnlyList<PlayerUnitData> Army => _army;
        public int ArmySize => _army.Count;

        [SerializeField] private ElementType _dominantElement;
        public ElementType DominantElement => _dominantElement;

        // ==================== EVENTS ====================

        public event Action<int, int> OnHealthChanged;  // current, max
        public event Action<int> OnGoldChanged;         // current
        public event Action OnEliminated;
        public event Action<int> OnStreakChanged;       // positive = win streak, negative = loss streak

        // ==================== CONSTRUCTOR ====================

        public PlayerData(int id, string name, bool isHuman, int startingHealth, int startingGold)
        {
            _playerId = id;
            _playerName = name;
            _isHuman = isHuman;
            // Current and max both start at startingHealth, so HealthPercentage starts at 1 when
            // it is positive.
            _maxHealth = startingHealth;
            _currentHealth = startingHealth;
            _gold = startingGold;
            _isEliminated = false;
            _eliminationOrder = 0;
        }

        // ==================== HEALTH METHODS ====================

        public void TakeDamage(int amount)
        {
            // Eliminated players and non-positive amounts are ignored, so negative damage cannot
            // heal.
            if (_isEliminated || amount <= 0) return;

            // Floors at zero: 3 health taking 5 damage ends at 0, fires the health event, then
            // eliminates.
            _currentHealth = Mathf.Max(0, _currentHealth - amount);
            OnHealthChanged?.Invoke(_currentHealth, _maxHealth);

            // Runs after the health event, so listeners see zero health before OnEliminated.
            if (_currentHealth <= 0)
            {
                Eliminate();
            }
        }

        public void Heal(int amount)
        {
            if (_isEliminated || amount <= 0) return;

            int oldHealth = _currentHealth;
            _currentHealth = Mathf.Min(_maxHealth, _currentHealth + amount);

            // Healing at full health changes nothing and stays silent.
            if (_currentHealth != oldHealth)
            {
                OnHealthChanged?.Invoke(_currentHealth, _maxHealth);
            }
        }

        public void SetHealth(int health)
        {
            // Unlike TakeDamage, this skips the eliminated guard and never eliminates; 15 with max
            // 10 becomes 10, and the event always fires.
            _currentHealth = Mathf.Clamp(health, 0, _maxHealth);
            OnHealthChanged?.Invoke(_currentHealth, _maxHealth);
        }

        private void Eliminate()
        {
            // Keeps OnEliminated to a single firing per elimination.
            if (_isEliminated) return;

            _isEliminated = true;
            OnEliminated?.Invoke();
        }

        public void SetEliminationOrder(int order)
        {
            _eliminationOrder = order;
        }

        // ==================== GOLD METHODS ====================

        public void AddGold(int amount)
        {
            // Non-positive amounts are ignored without an event.
            if (amount <= 0) return;

            _gold += amount;
            OnGoldChanged?.Invoke(_gold);
        }

        public bool SpendGold(int amount)
        {
            // Returns false with no change for non-positive amounts or too little gold; 5 gold
            // spending 7 fails.
            if (amount <= 0 || _gold < amount) return false;

            _gold -= amount;
            OnGoldChanged?.Invoke(_gold);
            return true;
        }

        public void SetGold(int amount)
        {
            // Negative input becomes 0, and the event fires even when the value is unchanged.
            _gold = Mathf.Max(0, amount);
            OnGoldChanged?.Invoke(_gold);
        }

        public bool HasGold(int amount)
        {
            // No validation: zero or negative amounts always return true.
            return _gold >= amount;
        }

        // ==================== STREAK METHODS ====================

        public void RegisterWin()
        {
            _totalWins++;
            _winStreak++;
            _lossStreak = 0;
            OnStreakChanged?.Invoke(_winStreak);
        }

        public void RegisterLoss()
        {
            _totalLosses++;
            _lossStreak++;
            _winStreak = 0;
            // Sent negative so one event carries both kinds; a third straight loss sends -3.
            OnStreakChanged?.Invoke(-_lossStreak);
        }

        public void ResetStreaks()
        {
            // Totals are kept and no OnStreakChanged is raised.
            _winStreak = 0;
            _lossStreak = 0;
        }

        // ==================== ARMY METHODS ====================

        public void SetArmy(List<PlayerUnitData> army)
        {
            // Null becomes an empty list; the given list is stored by reference, so outside edits
            // to it skip the dominant-element update.
            _army = army ?? new List<PlayerUnitData>();
            UpdateDominantElement();
        }

        public void AddUnit(PlayerUnitData unit)
        {
            if (unit == null) return;
            // Duplicates are allowed, and each copy counts toward element and strength totals.
            _army.Add(unit);
            UpdateDominantElement();
        }

        public void RemoveUnit(PlayerUnitData unit)
        {
            if (unit == null) return;
            // Removes only the first equal entry; a unit not in the army is a no-op apart from the
            // recompute.
            _army.Remove(unit);
            UpdateDominantElement();
        }

        public void ClearArmy()
        {
            _army.Clear();
            _dominantElement = ElementType.None;
            // Writes the field rather than the property, so OnProfileChanged is not raised.
            _profileIcon = null;
        }

        private void UpdateDominantElement()
        {
            if (_army.Count == 0)
            {
                _dominantElement = ElementType.None;
                return;
            }

            // Count elements
            var elementCounts = new Dictionary<ElementType, int>();

            foreach (var unit in _army)
            {
                // Units with element None are not counted, so an army of only None units yields
                // None.
                if (unit.Element != ElementType.None)
                {
                    if (!elementCounts.ContainsKey(unit.Element))
                        elementCounts[unit.Element] = 0;
                    elementCounts[unit.Element]++;
                }
            }

            // Find most common
            ElementType mostCommon = ElementType.None;
            int max = 0;

            foreach (var kvp in elementCounts)
            {
                // Strict comparison means a tie goes to whichever element the dictionary
                // enumerates first.
                if (kvp.Value > max)
                {
                    max = kvp.Value;
                    mostCommon = kvp.Key;
                }
            }

            _dominantElement = mostCommon;
        }

        /// <summary>
        /// Gets total army strength.
        /// </summary>
        public float GetTotalArmyStrength()
        {
            float strength = 0;

            foreach (var unit in _army)
            {
                // Units without stats add nothing.
                if (unit.Stats == null) continue;

                // Base strength from stats
                float unitStrength = unit.Stats.MaxHealth + (unit.Stats.AttackDamage * 5f);

                // Stage multiplier
                float stageMultiplier = unit.Stage switch
                {
                    EvolutionStage.Baby => 1f,
                    EvolutionStage.Child => 1.4f,
                    EvolutionStage.Adult => 1.8f,
                    EvolutionStage.Ultimate => 2.3f,
                    EvolutionStage.Mega => 3f,
                    _ => 1f
                };

                // MaxHealth 100 and AttackDamage 10 give 150; at Adult that becomes 270.
                strength += unitStrength * stageMultiplier;
            }

            return strength;
        }

        /// <summary>
        /// Builds a fresh dictionary each call, skipping None; an empty army gives an empty
        /// dictionary.
        /// </summary>
        public Dictionary<ElementType, int> GetElementCounts()
        {
            var counts = new Dictionary<ElementType, int>();

            foreach (var unit in _army)
            {
                if (unit.Element != ElementType.None)
                {
                    if (!counts.ContainsKey(unit.Element))
                        counts[unit.Element] = 0;
                    counts[unit.Element]++;
                }
            }
            return counts;
        }

        /// <summary>
        /// Check for elemental synergy (2+ same element)
        /// </summary>
        public bool HasActiveSynergy()
        {
            // Recounted on every call; true as soon as any element has two or more units.
            var counts = GetElementCounts();
            foreach (var count in counts.Values)
            {
                if (count >= 2) return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the strongest unit in army (by effective stats).
        /// </summary>
        public PlayerUnitData GetStrongestUnit()
        {
            PlayerUnitData strongest = null;
            // With a start of 0 and a strict comparison, units scoring zero or less are never
            // chosen, and null is returned when no unit has stats.
            float maxPower = 0;

            foreach (var unit in _army)
            {
                if (unit.Stats == null) continue;

                float power = unit.Stats.MaxHealth + (unit.Stats.AttackDamage * 5f);
                // Scales by the numeric Stage value rather than the table in GetTotalArmyStrength:
                // an underlying value of 2 gives 1.6x.
                power *= (1f + (int)unit.Stage * 0.3f);

                if (power > maxPower)
                {
                    maxPower = power;
                    strongest = unit;
                }
            }

            return strongest;
        }

        /// <summary>
        /// Gets weakest unit in army.
        /// </summary>
        public PlayerUnitData GetWeakestUnit()
        {
            PlayerUnitData weakest = null;
            // Starting at MaxValue lets any unit with stats be chosen; on ties the earliest unit
            // wins.
            float minPower = float.MaxValue;

            foreach (var unit in _army)
            {
                if (unit.Stats == null) continue;

                float power = unit.Stats.MaxHealth + (unit.Stats.AttackDamage * 5f);
                power *= (1f + (int)unit.Stage * 0.3f);

                if (power < minPower)
                {
                    minPower = power;
                    weakest = unit;
                }
            }

            return weakest;
        }

        public PlayerUnitData FindUnit(UnitStatsSO stats)
        {
            // Returns the first unit whose Stats equals the argument, or null if none do.
            return _army.FirstOrDefault(u => u.Stats == stats);
        }

        public List<PlayerUnitData> GetUnitsByElement(ElementType element)
        {
            // Returns a new list; unlike the counting methods, None is a valid filter here.
            return _army.Where(u => u.Element == element).ToList();
        }

        public bool HasUnit(PlayerUnitData unit)
        {
            return _army.Contains(unit);
        }

        // ==================== RESET ====================

        public void Reset(int startingHealth, int startingGold)
        {
            // Restores counters and max health but raises no events and keeps id, name, human flag
            // and advisor.
            _currentHealth = startingHealth;
            _maxHealth = startingHealth;
            _gold = startingGold;
            _isEliminated = false;
            _eliminationOrder = 0;
            _winStreak = 0;
            _lossStreak = 0;
            _totalWins = 0;
            _totalLosses = 0;
            // Clears in place, so a list earlier passed to SetArmy is emptied as well.
            _army.Clear();
            _dominantElement = ElementType.None;
            _profileIcon = null;
        }

        // ==================== DEBUG ====================

        public override string ToString()
        {
            return $"[Player {_playerId}] {_playerName} | HP: {_currentHealth}/{_maxHealth} | Gold: {_gold} | Army: {_army.Count}";
        }
    }
}
