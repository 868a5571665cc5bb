/*
 * Records when and in what place each lobby player was eliminated, and builds the final standings
 * with a permanent-gold reward per place. GenerateFinalStandings places players in three passes
 * and numbers them consecutively. The passes are living players in the lobby's ranking order, then
 * recorded eliminations, then any remaining lobby players. Recorded placements only decide order,
 * and Reset must be called between matches because records persist on the component.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Registra as eliminações da partida de lobby (round e colocação) e gera a
    /// classificação final (FinalStandings) com uma PlacementInfo por jogador.
    /// </summary>
    public class EliminationTracker : MonoBehaviour
    {
        /// <summary>
        /// The array is indexed by place minus one. Places beyond its length earn nothing.
        /// </summary>
        [Header("═══ RECOMPENSAS ═══")]
        [Tooltip("Ouro permanente por colocação. Index 0 = 1º lugar, 1 = 2º lugar...")]
        [SerializeField] private int[] _placementRewards = new int[] { 50, 35, 25, 15, 10, 5, 0, 0 };

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        public static EliminationTracker Instance { get; private set; }

        /// <summary>
        /// One record per eliminated player; RecordElimination stores the round and placement
        /// already clamped.
        /// </summary>
        private class EliminationRecord
        {
            public PlayerData Player;
            public int Round;
            public int Placement;
        }

        private readonly List<EliminationRecord> _records = new List<EliminationRecord>();

        /// <summary>
        /// A duplicate tracker destroys its whole GameObject, so anything else on that object goes
        /// with it.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>Limpa os registros para uma nova partida.</summary>
        public void Reset()
        {
            _records.Clear();
            Log("Registros de eliminação limpos");
        }

        /// <summary>
        /// Registra a eliminação de um jogador (uma vez por jogador).
        /// </summary>
        public void RecordElimination(PlayerData player, int round, int placement)
        {
            if (player == null) return;
            // Only the first elimination of a player is kept; later calls for the same player are
            // ignored.
            if (_records.Any(r => r.Player == player)) return;

            _records.Add(new EliminationRecord
            {
                Player = player,
                Round = Mathf.Max(0, round),
                Placement = Mathf.Max(1, placement)
            });

            // The log shows the values as passed in, not the clamped values that are stored.
            Log($"{player.PlayerName} eliminado no round {round} → {placement}º lugar");
        }

        /// <summary>Ouro permanente da colocação (1 = primeiro lugar).</summary>
        public int GetPlacementReward(int placement)
        {
            // Example with the default array: placement 3 reads index 2 and returns 25. Placement
            // 0 or 9 returns 0, and a negative entry also yields 0.
            if (_placementRewards == null || placement < 1 || placement > _placementRewards.Length) return 0;
            return Mathf.Max(0, _placementRewards[placement - 1]);
        }

        /// <summary>
        /// Classificação final: jogadores vivos ordenados por vida (1º, 2º...), depois os
        /// eliminados pela colocação registrada. Winner = 1º lugar.
        /// </summary>
        public FinalStandings GenerateFinalStandings()
        {
            var lobby = LobbyManager.Instance;
            var placements = new List<PlacementInfo>();
            var assigned = new HashSet<PlayerData>();
            int place = 1;

            // Vivos primeiro, pela ordem do ranking do lobby
            if (lobby != null)
            {
                // Players who are not alive are skipped here even if the ranking lists them; they
                // are placed by the later passes.
                foreach (var player in lobby.GetRankings())
                {
                    if (player == null || !player.IsAlive) continue;
                    placements.Add(new PlacementInfo
                    {
                        Player = player,
                        Placement = place,
                        Reward = GetPlacementReward(place),
                        EliminatedAtRound = 0
                    });
                    assigned.Add(player);
                    place++;
                }
            }

            // Eliminados: o último eliminado fica mais acima
            var eliminated = _records
                .Where(r => r.Player != null && !assigned.Contains(r.Player))
                .OrderBy(r => r.Placement)
                .ThenByDescending(r => r.Round)
                .ToList();

            foreach (var record in eliminated)
            {
                placements.Add(new PlacementInfo
                {
                    Player = record.Player,
                    Placement = place,
                    Reward = GetPlacementReward(place),
                    EliminatedAtRound = record.Round
                });
                assigned.Add(record.Player);
                place++;
            }

            // Jogadores eliminados sem registro (ex.: save antigo)
            if (lobby != null)
            {
                // Covers every lobby player not yet placed, whether alive or not, in descending
                // EliminationOrder; these players get EliminatedAtRound 0.
                foreach (var player in lobby.Players
                             .Where(p => p != null && !assigned.Contains(p))
                             .OrderByDescending(p => p.EliminationOrder))
                {
                    placements.Add(new PlacementInfo
                    {
                        Player = player,
                        Placement = place,
                        Reward = GetPlacementReward(place),
                        EliminatedAtRound = 0
                    });
                    place++;
                }
            }

            // Winner is null when no one was placed. TotalRounds is the lobby's current round at
            // the moment of the call.
            var standings = new FinalStandings
            {
                Winner = placements.Count > 0 ? placements[0].Player : null,
                Placements = placements,
                TotalRounds = lobby != null ? lobby.CurrentRound : 0
            };

            Log($"Classificação final gerada: {placements.Count} jogadores | Vencedor: {standings.Winner?.PlayerName ?? "-"} | Rounds: {standings.TotalRounds}");
            return standings;
        }

        private void Log(string msg)
        {
            if (_showDebugLogs)
            {
                Debug.Log($"<color=#FF6347>[EliminationTracker]</color> {msg}");
            }
        }
    }
}
