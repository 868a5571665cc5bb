/*
 * Tracks which units are attacking each target, so that melee attackers can be spread around it
 * and capped. Every registered attacker goes into the target's list of all attackers, and
 * non-ranged ones also go into a melee list; a unit with no Stats counts as melee. Lists keep dead
 * or destroyed entries until they are unregistered, so each query counts only living, non-null
 * attackers.
 */
using Forge.Core.Logic;
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Systems.Combat
{
    public class EngagementManager : MonoBehaviour
    {
        private const int MAX_MELEE_SLOTS = 6;

        public static EngagementManager Instance { get; private set; }

        // Chaves são os alvos (Target), Valores são as listas de atacantes (Attacker)
        private Dictionary<UnitEntity, List<UnitEntity>> _meleeEngagements = new Dictionary<UnitEntity, List<UnitEntity>>();
        /// <summary>
        /// Keyed by target; ranged slot positions are read from this list and melee positions from
        /// the melee list.
        /// </summary>
        private Dictionary<UnitEntity, List<UnitEntity>> _allEngagements = new Dictionary<UnitEntity, List<UnitEntity>>();

        private void Awake()
        {
           if (Instance != null && Instance != this) { Destroy(gameObject); return; }
           Instance = this;
        }

        public void ClearAll()
        {
            _meleeEngagements.Clear();
            _allEngagements.Clear();
        }

        public void RegisterEngagement(UnitEntity attacker, UnitEntity target)
        {
            if (attacker == null || target == null) return;

            // The Contains checks mean repeated calls add no duplicates.
            if (!_allEngagements.ContainsKey(target))
                _allEngagements[target] = new List<UnitEntity>();
            if (!_allEngagements[target].Contains(attacker))
                _allEngagements[target].Add(attacker);

            if (!(attacker.Stats?.IsRanged ?? false))
            {
                if (!_meleeEngagements.ContainsKey(target))
                    _meleeEngagements[target] = new List<UnitEntity>();
                if (!_meleeEngagements[target].Contains(attacker))
                    _meleeEngagements[target].Add(attacker);
            }
        }

        public void UnregisterEngagement(UnitEntity attacker, UnitEntity target)
        {
            if (attacker == null || target == null) return;

            // Emptied lists stay in both dictionaries until ClearAll.
            if (_allEngagements.ContainsKey(target))
                _allEngagements[target].Remove(attacker);
            if (_meleeEngagements.ContainsKey(target))
                _meleeEngagements[target].Remove(attacker);
        }

        /// <summary>
        /// Remove um atacante de TODOS os engajamentos (útil quando ele morre ou muda de fase forçadamente).
        /// </summary>
        public void UnregisterAttackerCompletely(UnitEntity attacker)
        {
            if (attacker == null) return;

            // Scans every target's list, so its cost grows with the number of tracked targets.
            foreach (var kvp in _allEngagements)
                kvp.Value.Remove(attacker);

            foreach (var kvp in _meleeEngagements)
                kvp.Value.Remove(attacker);
        }

        public bool IsTargetSaturatedMelee(UnitEntity target)
        {
            // A null target reports as saturated so it will not be chosen; otherwise six living
            // melee attackers fill it.
            if (target == null) return true;
            if (!_meleeEngagements.ContainsKey(target)) return false;

            int activeCount = 0;
            foreach (UnitEntity atk in _meleeEngagements[target])
            {
                if (atk != null && !atk.IsDead) activeCount++;
            }
            return activeCount >= MAX_MELEE_SLOTS;
        }

        public int GetTargetAggroCount(UnitEntity target)
        {
            // Counts ranged and melee attackers alike.
            if (target == null || !_allEngagements.ContainsKey(target)) return 0;
            
            int activeCount = 0;
            foreach (UnitEntity atk in _allEngagements[target])
            {
                if (atk != null && !atk.IsDead) activeCount++;
            }
            return activeCount;
        }

        /// <summary>
        /// Retorna o slot (0 a N-1) desse atacante no alvo e a contagem total de atacantes ativos.
        /// </summary>
        public void GetAttackerSlotInfo(UnitEntity attacker, UnitEntity target, out int index, out int total)
        {
            index = -1;
            total = 0;
            if (attacker == null || target == null) return;

            List<UnitEntity> list = null;
            bool isRanged = attacker.Stats?.IsRanged == true;
            Dictionary<UnitEntity, List<UnitEntity>> dict = isRanged ? _allEngagements : _meleeEngagements;

            if (!dict.TryGetValue(target, out list)) return;

            // The index counts only living entries ahead of this attacker: with [dead A, B, C],
            // attacker C gets index 1 and total 2. An absent or dead attacker keeps index -1.
            foreach (UnitEntity atk in list)
            {
                if (atk == null || atk.IsDead) continue;
                if (atk == attacker) index = total;
                total++;
            }
        }
    }
}
