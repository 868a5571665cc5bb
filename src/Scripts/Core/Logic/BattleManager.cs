/*
 * Keeps a per-scene singleton registry of units and battle modifiers. While combat is active it
 * updates every living, active unit each frame and then checks whether either side has run out.
 * StartCombat sets the active flag, clears damage attribution and calls the battle-start hooks of
 * units, the orchestrator and modifiers, in that order. EndBattle clears the flag and reports the
 * result to modifiers, the orchestrator and the game loop. A victim-to-attacker map, filled by
 * RegisterDamageDealer, lets a death notification hand the last attacker to modifiers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Interfaces;
using Forge.View.CameraSystems;
using Forge.Core.Systems;
using Forge.Core.Systems.Combat;

namespace Forge.Core.Logic
{
    /// <summary>
    /// Manages battle state, unit registry, and win conditions.
    /// </summary>
    public class BattleManager : MonoBehaviour
    {
        #region Singleton
        /// <summary>
        /// Set by the first Awake; any later copy destroys its own GameObject, so the first
        /// instance stays.
        /// </summary>
        public static BattleManager Instance { get; private set; }
        #endregion

        #region Registry
        /// <summary>
        /// Units in registration order. RegisterUnit rejects null and duplicates, but entries can
        /// still compare equal to null once their Unity object is destroyed, so every loop checks
        /// for null.
        /// </summary>
        private readonly List<UnitEntity> _allUnits = new List<UnitEntity>();
        private readonly List<IBattleModifier> _modifiers = new List<IBattleModifier>();
        /// <summary>
        /// Each victim maps to the unit that last damaged it. A hit overwrites the entry, a death
        /// reads and removes it, and StartCombat and ClearAllUnits empty the whole map.
        /// </summary>
        private readonly Dictionary<UnitEntity, UnitEntity> _lastDamageDealer = new Dictionary<UnitEntity, UnitEntity>();
        #endregion

        #region Debug (Read-Only in Inspector)
        [Header("Debug (Read Only)")]
        [SerializeField] private bool _isCombatActive = false;
        /// <summary>
        /// CheckWinCondition recounts these each combat frame. EndBattle reads both to tell a draw
        /// from an enemy win.
        /// </summary>
        [SerializeField] private int _playerUnitsAlive;
        [SerializeField] private int _enemyUnitsAlive;
        #endregion

        #region Troop-Unit Events
        /// <summary>Fired when an allied unit dies.</summary>
        public event Action<UnitEntity> OnAllyUnitDied;
        #endregion

        #region Lifecycle
        private void Awake()
        {
            // A second BattleManager destroys itself and returns before it can overwrite Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        #endregion

        #region Combat Tick
        private void Update()
        {
            // Nothing runs before StartCombat or after EndBattle. A pause freezes both the unit
            // updates and the win check.
            if (!_isCombatActive) return;
            if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;

            // Units update before the win check, so the check sees the state left by this frame's
            // unit updates.
            UpdateAllUnits();
            CheckWinCondition();
        }
        #endregion

        #region Combat Control
        /// <summary>
        /// Starts combat.
        /// </summary>
        public void StartCombat()
        {
            _isCombatActive = true;
            // Attribution from an earlier battle is dropped, so kills are not credited to
            // attackers from a previous round.
            _lastDamageDealer.Clear();

            // Unit battle setup
            foreach (var unit in _allUnits)
            {
                // Units whose GameObject is inactive get no battle-start call.
                if (unit != null && unit.gameObject.activeSelf)
                    unit.OnBattleStart();
            }

            // Set orchestrator combat start time
            if (CombatOrchestrator.Instance != null)
                CombatOrchestrator.Instance.StartCombat();

            // Modifier hooks
            foreach (var mod in _modifiers)
                mod.OnBattleStart(this);
        }

        /// <summary>
        /// Makes player units draggable/non-draggable.
        /// </summary>
        public void SetUnitsInteractive(bool interactive)
        {
            foreach (var unit in _allUnits)
            {
                // Only player units are touched; enemies and units without a DragController are
                // skipped.
                if (unit == null || unit.Team != Team.Player) continue;
                var drag = unit.DragController;
                if (drag != null) drag.SetInteractive(interactive);
            }
        }

        /// <summary>
        /// Saves all player unit positions as combat start positions.
        /// </summary>
        public void SaveUnitPositions()
        {
            foreach (var unit in _allUnits)
            {
                if (unit == null) continue;
                // This runs for every unit that has a DragController, whatever its team; the
                // null-conditional skips units without one.
                unit.DragController?.SaveCombatStartPosition();
            }
        }

        /// <summary>
        /// Resets all units for placement phase (reactivate, restore stats).
        /// </summary>
        public void ResetUnitsForSetup()
        {
            foreach (var unit in _allUnits)
            {
                if (unit == null) continue;

                // Units deactivated during the battle are reactivated before their stats are reset
                // and they move back to their saved start position.
                if (!unit.gameObject.activeSelf)
                    unit.gameObject.SetActive(true);

                unit.ResetStats();
                unit.DragController?.ReturnToCombatStart();
            }
        }
        #endregion

        #region Combat Update
        private void UpdateAllUnits()
        {
            // An indexed loop reads Count on each pass, so a unit registered during another unit's
            // update is reached in the same frame.
            for (int i = 0; i < _allUnits.Count; i++)
            {
                var unit = _allUnits[i];
                if (unit != null && unit.gameObject.activeSelf && !unit.IsDead)
                    unit.OnUpdate();
            }
        }
        #endregion

        #region Unit Registry
        public void RegisterUnit(UnitEntity unit)
        {
            // Null and already-registered units are ignored, so registering twice is harmless.
            if (unit != null && !_allUnits.Contains(unit))
                _allUnits.Add(unit);
        }

        public void UnregisterUnit(UnitEntity unit)
        {
            // Also drops the unit's attribution entry; both removals do nothing if the unit is
            // absent.
            _allUnits.Remove(unit);
            _lastDamageDealer.Remove(unit);
        }

        /// <summary>
        /// Clears all registered units.
        /// </summary>
        public void ClearAllUnits()
        {
            // Destroy takes effect at the end of the frame, and the list is cleared right away so
            // later queries see no units.
            foreach (var unit in _allUnits)
            {
                if (unit != null && unit.gameObject != null)
                    Destroy(unit.gameObject);
            }
            _allUnits.Clear();
            _lastDamageDealer.Clear();
        }

        /// <summary>
        /// Returns the internal list itself, so changes a caller makes alter the registry.
        /// </summary>
        public List<UnitEntity> GetAllUnits() => _allUnits;

        public int GetPlayerUnitCount()
        {
            // Counts living player units whether or not their GameObject is active; the win check
            // also excludes inactive ones.
            int count = 0;
            foreach (var unit in _allUnits)
                if (unit != null && !unit.IsDead && unit.Team == Team.Player) count++;
            return count;
        }

        /// <summary>
        /// Linear scan for the closest living unit on another team by straight-line distance.
        /// Returns null for a null searcher or when no opponent is alive. On a tie the
        /// earlier-registered unit is kept, because only a strictly smaller distance replaces it.
        /// </summary>
        public UnitEntity GetNearestEnemy(UnitEntity searcher)
        {
            if (searcher == null) return null;

            UnitEntity nearest = null;
            float nearestDist = float.MaxValue;
            Vector3 searchPos = searcher.transform.position;

            foreach (var unit in _allUnits)
            {
                if (unit == null || unit == searcher) continue;
                if (unit.Team == searcher.Team) continue;
                if (unit.IsDead) continue;

                float dist = Vector3.Distance(searchPos, unit.transform.position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = unit;
                }
            }
            return nearest;
        }
        #endregion

        #region Win Condition
        /// <summary>
        /// Example: 3 player units and 0 enemies gives playerWon true; 0 and 2 is an enemy win; 0
        /// and 0 gives playerWon false, and EndBattle reports a draw. Units on any other team are
        /// not counted.
        /// </summary>
        private void CheckWinCondition()
        {
            _playerUnitsAlive = 0;
            _enemyUnitsAlive = 0;

            foreach (var unit in _allUnits)
            {
                if (unit == null || unit.IsDead || !unit.gameObject.activeSelf) continue;
                if (unit.Team == Team.Player) _playerUnitsAlive++;
                else if (unit.Team == Team.Enemy) _enemyUnitsAlive++;
            }

            if (_playerUnitsAlive == 0 || _enemyUnitsAlive == 0)
            {
                bool playerWon = _enemyUnitsAlive == 0 && _playerUnitsAlive > 0;
                EndBattle(playerWon);
            }
        }

        private void EndBattle(bool playerWon)
        {
            // Clearing the flag first stops Update from ending the battle again on later frames.
            _isCombatActive = false;

            // The text goes only to modifiers. "Draw" needs both counts to be zero, a case that
            // CheckWinCondition passes in as playerWon false.
            string result = playerWon ? "Player Wins"
                : (_playerUnitsAlive == 0 && _enemyUnitsAlive == 0) ? "Draw"
                : "Enemy Wins";

            foreach (var mod in _modifiers)
                mod.OnBattleEnd(result);

            CombatOrchestrator.Instance?.EndCombat(playerWon);

            // Delegate persistent game logic to GameLoopManager
            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.ReportBattleResult(playerWon);
        }
        #endregion

        #region Modifier System
        public void RegisterModifier(IBattleModifier modifier)
        {
            // Null and duplicates are ignored; hooks run in registration order.
            if (modifier != null && !_modifiers.Contains(modifier))
                _modifiers.Add(modifier);
        }

        public void UnregisterModifier(IBattleModifier modifier) => _modifiers.Remove(modifier);
        #endregion

        #region Performance Query (Trait System)
        /// <summary>Returns count of alive units matching team.</summary>
        public int GetAliveUnitCount(Team team)
        {
            // Counts units whose GameObject is inactive too, as long as they are not dead.
            int count = 0;
            foreach (var unit in _allUnits)
                if (unit != null && !unit.IsDead && unit.Team == team) count++;
            return count;
        }

        /// <summary>Returns list of units matching team.</summary>
        public List<UnitEntity> GetUnitsOfTeam(Team team)
        {
            // Builds a new list on each call, and it includes dead units.
            var result = new List<UnitEntity>();
            foreach (var unit in _allUnits)
                if (unit != null && unit.Team == team) result.Add(unit);
            return result;
        }
        #endregion

        #region Death Event Chain
        public void NotifyUnitDeath(UnitEntity deadUnit)
        {
            if (deadUnit == null) return;

            // The attacker is read and its entry removed before any hook runs. lastAttacker stays
            // null if nothing was registered for this unit, and it is passed on even if that
            // attacker has died since.
            _lastDamageDealer.TryGetValue(deadUnit, out UnitEntity lastAttacker);
            _lastDamageDealer.Remove(deadUnit);

            NotifyAlliesOfDeath(deadUnit);

            // Only deaths on the player team raise OnAllyUnitDied.
            if (deadUnit.Team == Team.Player)
                OnAllyUnitDied?.Invoke(deadUnit);

            foreach (var mod in _modifiers)
                mod.OnUnitDied(deadUnit, lastAttacker);

            // Every death adds the same fixed 0.3 camera trauma.
            if (CameraJuice.Instance != null)
                CameraJuice.Instance.AddTrauma(0.3f);
        }

        public void RegisterDamageDealer(UnitEntity victim, UnitEntity attacker)
        {
            // Each hit replaces the previous attacker, so only the most recent one is kept.
            if (victim != null && attacker != null)
                _lastDamageDealer[victim] = attacker;
        }

        public UnitEntity GetLastAttacker(UnitEntity victim)
        {
            if (victim == null) return null;
            _lastDamageDealer.TryGetValue(victim, out UnitEntity attacker);
            // Unlike NotifyUnitDeath, this filters out dead attackers and returns null for them.
            if (attacker != null && !attacker.IsDead) return attacker;
            return null;
        }

        private void NotifyAlliesOfDeath(UnitEntity deadUnit)
        {
        }
        #endregion
    }
}
