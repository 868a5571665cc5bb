/*
 * Checks each living CPU player's army before battle and repairs it in place. Empty armies get
 * filler units from the roster, positions that are not finite or lie too far away are reset to a
 * grid, and units with null Stats are removed. ValidateAll gets the living CPUs from LobbyManager,
 * runs ValidateAndFix on each one, and collects the ones it changed. IsArmyValid runs the same
 * three checks but changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Systems.Lobby;
using Forge.Core.Data;

namespace Forge.Core.Systems.AI
{
    /// <summary>
    /// Sistema de validação e auto-correção de exércitos de IAs.
    /// Garante que nenhuma IA entre em batalha sem unidades válidas.
    /// </summary>
    public static class AIArmyValidator
    {
        // Mínimo de unidades para uma IA valida
        private const int MINIMUM_UNITS = 1;
        
        // Safety net: se army vazio, garantir pelo menos isso
        private const int SAFETY_NET_UNITS = 2;
        
        private const bool SHOW_DEBUG_LOGS = true;

        /// <summary>
        /// HasErrors is true when at least one AI was changed, or when LobbyManager is missing;
        /// Errors is only filled in that second case.
        /// </summary>
        public class ValidationResult
        {
            public bool HasErrors = false;
            public List<string> Errors = new List<string>();
            public List<PlayerData> FixedPlayers = new List<PlayerData>();
            
            public override string ToString()
            {
                return $"ValidationResult: Errors={HasErrors}, FixedCount={FixedPlayers.Count}";
            }
        }

        /// <summary>
        /// Valida e auto-corrige o exército de uma IA viva.
        /// Retorna true se tudo for válido; false se alguma correção foi aplicada.
        /// </summary>
        public static bool ValidateAndFix(PlayerData player, ShopRosterSO roster, int currentRound)
        {
            // Null, human and eliminated players count as valid and are never changed.
            if (player == null || player.IsHuman || player.IsEliminated)
            {
                return true;
            }

            // The return value means "nothing was changed", not "the army is now valid": if the
            // roster is empty the safety net adds nothing, and the method still returns false with
            // an empty army.
            bool wasValid = true;

            // 1. Verificar se tem unidades suficientes
            if (player.ArmySize < MINIMUM_UNITS)
            {
                Log($"{player.PlayerName} sem unidades! Aplicando safety net.");
                // The safety net fills up to SAFETY_NET_UNITS (2), more than the minimum of 1.
                ApplySafetyNet(player, roster, currentRound);
                wasValid = false;
            }

            // 2. Verificar posições válidas (não NaN, não fora dos limites)
            if (!ValidatePositions(player))
            {
                Log($"{player.PlayerName} com posições inválidas! Corrigindo.");
                // FixPositions moves every unit to the grid, not only the ones that failed the
                // check.
                FixPositions(player);
                wasValid = false;
            }

            // 3. Verificar se stats são válidos (sem null)
            if (!ValidateStats(player))
            {
                Log($"{player.PlayerName} com unidades inválidas! Removendo.");
                // Removing units can empty the army, so the size check is repeated afterwards and
                // the safety net is applied again.
                RemoveInvalidUnits(player);
                
                // Se ficou sem unidades, aplicar safety net
                if (player.ArmySize < MINIMUM_UNITS)
                {
                    ApplySafetyNet(player, roster, currentRound);
                }
                wasValid = false;
            }

            return wasValid;
        }

        /// <summary>
        /// Valida todos os exércitos de IAs vivas.
        /// </summary>
        public static ValidationResult ValidateAll(ShopRosterSO roster, int currentRound)
        {
            ValidationResult result = new ValidationResult();
            
            if (LobbyManager.Instance == null)
            {
                result.HasErrors = true;
                result.Errors.Add("LobbyManager não encontrado!");
                return result;
            }
            
            var cpus = LobbyManager.Instance.GetAliveCPUs();

            foreach (var cpu in cpus)
            {
                // A false result from ValidateAndFix means the CPU was changed, so it is reported
                // in FixedPlayers.
                if (!ValidateAndFix(cpu, roster, currentRound))
                {
                    result.FixedPlayers.Add(cpu);
                }
            }

            result.HasErrors = result.FixedPlayers.Count > 0;
            if (result.FixedPlayers.Count > 0)
            {
                Log($"Validação corrigiu {result.FixedPlayers.Count} IAs");
            }

            return result;
        }

        /// <summary>
        /// Verifica se um exército é válido para batalha.
        /// </summary>
        public static bool IsArmyValid(PlayerData player)
        {
            if (player == null) return false;
            if (player.ArmySize < MINIMUM_UNITS) return false;
            if (!ValidatePositions(player)) return false;
            if (!ValidateStats(player)) return false;
            return true;
        }

        #region Private Methods

        /// <summary>
        /// Does nothing, apart from logging an error, when the roster is missing or holds no
        /// non-null units.
        /// </summary>
        private static void ApplySafetyNet(PlayerData player, ShopRosterSO roster, int currentRound)
        {
            // Verificar se roster é válido
            if (roster == null || roster.AvailableUnits == null || roster.AvailableUnits.Count == 0)
            {
                Debug.LogError($"[AIValidator] Roster vazio! Safety net impossível para {player.PlayerName}.");
                return;
            }
            
            // Takes only units allowed by this round; with currentRound 3, a unit with
            // MinRoundAppearance 5 is left out.
            var validUnits = roster.AvailableUnits
                .Where(u => u != null && u.MinRoundAppearance <= currentRound)
                .ToList();

            if (validUnits.Count == 0)
            {
                // Fallback: usar qualquer unidade se não tiver em rounds válidos
                validUnits = roster.AvailableUnits.Where(u => u != null).ToList();
            }
            
            if (validUnits.Count == 0)
            {
                Debug.LogError($"[AIValidator] Nenhuma unidade disponível para safety net!");
                return;
            }

            // For an empty army, 2 - 0 gives 2 units; if ArmySize is already 2 or more, the loop
            // does not run.
            int unitsToAdd = SAFETY_NET_UNITS - player.ArmySize;
            for (int i = 0; i < unitsToAdd && validUnits.Count > 0; i++)
            {
                // Prefers units with ShopCost of 3 or less and uses the whole pool only when none
                // are that cheap; the random pick can choose the same unit twice.
                var affordable = validUnits.Where(u => u.ShopCost <= 3).ToList();
                var unitPool = affordable.Count > 0 ? affordable : validUnits;
                
                var unit = unitPool[Random.Range(0, unitPool.Count)];
                // ArmySize is read again before each AddUnit, so it picks the grid cell for the
                // new unit.
                var newUnit = new PlayerUnitData(unit, GetSafetyNetPosition(player.ArmySize));
                player.AddUnit(newUnit);
                Log($"Safety net: Criou {unit.UnitName} para {player.PlayerName}");
            }
        }

        /// <summary>
        /// Lays units out in rows of 3, 1.5 apart: index 0 gives x -2.25, z 0; index 4 gives row 1,
        /// col 1, so x (1 - 1.5) * 1.5 = -0.75 and z 1.5.
        /// </summary>
        private static Vector3 GetSafetyNetPosition(int index)
        {
            int cols = 3;
            int row = index / cols;
            int col = index % cols;
            float spacing = 1.5f;
            return new Vector3((col - cols / 2f) * spacing, 0, row * spacing);
        }

        /// <summary>
        /// Returns false at the first unit with any NaN or infinite component, or one more than 100
        /// units from the origin.
        /// </summary>
        private static bool ValidatePositions(PlayerData player)
        {
            foreach (var unit in player.Army)
            {
                // Verificar NaN em qualquer componente
                if (float.IsNaN(unit.Position.x) || float.IsInfinity(unit.Position.x) ||
                    float.IsNaN(unit.Position.y) || float.IsInfinity(unit.Position.y) ||
                    float.IsNaN(unit.Position.z) || float.IsInfinity(unit.Position.z))
                {
                    return false;
                }

                // Verificar se está em uma área razoável (não longe demais)
                if (unit.Position.magnitude > 100)
                {
                    return false;
                }
            }
            return true;
        }

        private static void FixPositions(PlayerData player)
        {
            // Each unit gets the grid cell for its index in the army order.
            var units = player.Army.ToList();
            for (int i = 0; i < units.Count; i++)
            {
                units[i].Position = GetSafetyNetPosition(i);
            }
        }

        /// <summary>
        /// One unit with null Stats is enough to fail the whole army.
        /// </summary>
        private static bool ValidateStats(PlayerData player)
        {
            foreach (var unit in player.Army)
            {
                if (unit.Stats == null)
                {
                    return false;
                }
            }
            return true;
        }

        private static void RemoveInvalidUnits(PlayerData player)
        {
            // Criar cópia da lista para iterar com segurança
            var invalidUnits = player.Army.Where(u => u.Stats == null).ToList();
            
            foreach (var unit in invalidUnits)
            {
                player.RemoveUnit(unit);
            }
            
            if (invalidUnits.Count > 0)
            {
                Log($"Removidas {invalidUnits.Count} unidades inválidas de {player.PlayerName}");
            }
        }

        private static void Log(string msg)
        {
            // Always logs; the color tag tints the prefix in the Unity console.
            Debug.Log($"<color=#FF6347>[AIValidator]</color> {msg}");
        }

        #endregion
    }
}
