/*
 * Pairs the living lobby players for each round and resolves the pairings that do not involve the
 * human. GeneratePairings reads the living players from LobbyManager, tries many shuffled orders
 * and keeps the one with the lowest repeat cost. It then records that choice in a short history,
 * which feeds the next round's costs through _lastOpponent. With an odd count, the last player in
 * the chosen order faces a ghost copy of another living player. SimulateCPUCombats later scores
 * each unresolved CPU pairing by army strength and hands the outcome to LobbyManager, which calls
 * back GetGhostSide and MarkResolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Enums;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Emparelhamento dos jogadores vivos a cada round e simulação dos combates CPU x CPU.
    ///
    /// - Evita repetir o último adversário (e, se possível, os dos últimos rounds).
    /// - Número ímpar de vivos: um jogador enfrenta uma cópia fantasma de outro jogador
    ///   vivo; o fantasma não perde vida nem ganha vitória.
    /// - Combates entre CPUs são decididos pela força dos exércitos e aplicados pelo
    ///   LobbyManager (dano, streaks, eliminação).
    /// </summary>
    public class MatchmakingSystem : MonoBehaviour
    {
        /// <summary>
        /// Um confronto do round. PlayerA é sempre um participante real.
        /// Em IsGhostMatch, PlayerB é a cópia fantasma de um jogador que luta de verdade em outro confronto.
        /// </summary>
        [Serializable]
        public class MatchPairing
        {
            /// <summary>
            /// Always a real fighter. BuildBestPairing puts the human here whenever the human is in
            /// a regular pair.
            /// </summary>
            public PlayerData PlayerA;
            /// <summary>
            /// In a ghost match, this is the player whose copy is fought; that player also fights
            /// as a real side in another pairing.
            /// </summary>
            public PlayerData PlayerB;
            public bool IsGhostMatch;
            /// <summary>
            /// Set once the outcome is applied, so the pairing is not simulated again.
            /// </summary>
            public bool IsResolved;
            public int Round;

            /// <summary>True se o jogador luta de verdade neste confronto (não como fantasma).</summary>
            public bool IsRealParticipant(PlayerData player) =>
                player != null && (PlayerA == player || (!IsGhostMatch && PlayerB == player));

            /// <summary>
            /// Sides are compared by reference. For a ghost source this returns the receiver, even
            /// though the source does not really fight here.
            /// </summary>
            public PlayerData GetOpponent(PlayerData player)
            {
                if (player == PlayerA) return PlayerB;
                if (player == PlayerB) return PlayerA;
                return null;
            }

            /// <summary>True se o humano luta de verdade neste confronto (resolvido pela batalha real).</summary>
            public bool IsHumanMatch => (PlayerA != null && PlayerA.IsHuman) ||
                                        (!IsGhostMatch && PlayerB != null && PlayerB.IsHuman);

            public override string ToString() =>
                $"{PlayerA?.PlayerName ?? "?"} x {PlayerB?.PlayerName ?? "?"}{(IsGhostMatch ? " (fantasma)" : "")}";
        }

        /// <summary>
        /// Per-round record of one pairing by player id, kept for repeat penalties.
        /// </summary>
        private struct PairRecord
        {
            public int Round;
            public int PlayerA;
            public int PlayerB;
            public bool IsGhost;
        }

        [Header("═══ EMPARELHAMENTO ═══")]
        [Tooltip("Rounds recentes em que um reencontro é penalizado (além do último adversário)")]
        [SerializeField, Range(1, 5)] private int _historyDepth = 2;

        [Tooltip("Tentativas de embaralhamento para achar o emparelhamento com menos repetições")]
        [SerializeField, Range(1, 200)] private int _shuffleAttempts = 60;

        [Header("═══ SIMULAÇÃO CPU x CPU ═══")]
        [Tooltip("Variação aleatória da força em cada combate simulado (0.15 = ±15%)")]
        [SerializeField, Range(0f, 0.5f)] private float _combatVariance = 0.15f;

        [Tooltip("Diferença relativa de força abaixo da qual o combate empata")]
        [SerializeField, Range(0f, 0.1f)] private float _drawThreshold = 0.01f;

        [Tooltip("Bônus de força por elemento dominante que destrói o do adversário (ciclo Ke)")]
        [SerializeField, Range(0f, 0.5f)] private float _elementAdvantageBonus = 0.15f;

        [Tooltip("Bônus de força por unidade extra do mesmo elemento (sinergia), por elemento com 2+")]
        [SerializeField, Range(0f, 0.2f)] private float _synergyBonusPerUnit = 0.05f;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        public static MatchmakingSystem Instance { get; private set; }

        /// <summary>
        /// Holds only the pairings of _pairingsRound and is replaced on every GeneratePairings.
        /// </summary>
        private readonly List<MatchPairing> _currentPairings = new List<MatchPairing>();
        private readonly List<PairRecord> _history = new List<PairRecord>();
        /// <summary>
        /// Maps each player id to the id of the last opponent that player faced, as rebuilt from
        /// _history.
        /// </summary>
        private readonly Dictionary<int, int> _lastOpponent = new Dictionary<int, int>();
        /// <summary>
        /// Round the current pairings belong to. -1 means none, which makes GetHumanOpponent
        /// generate them.
        /// </summary>
        private int _pairingsRound = -1;

        /// <summary>Disparado após GeneratePairings com os confrontos do round.</summary>
        public event Action<List<MatchPairing>> OnPairingsGenerated;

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

        // ==================== PAIRINGS ====================

        /// <summary>
        /// Gera os confrontos do round entre os jogadores vivos.
        /// round &lt; 1 usa o round atual do LobbyManager.
        /// </summary>
        public List<MatchPairing> GeneratePairings(int round = -1)
        {
            var lobby = LobbyManager.Instance;
            // A round below 1 takes LobbyManager's current round, with a minimum of 1.
            if (round < 1) round = Mathf.Max(1, lobby != null ? lobby.CurrentRound : 1);

            // Regenerar o mesmo round substitui o emparelhamento anterior
            _history.RemoveAll(h => h.Round == round);
            // Last opponents are rebuilt without this round's old records, so a regenerated round
            // is not penalised against its own earlier pairing.
            RebuildLastOpponents();

            _currentPairings.Clear();
            _pairingsRound = round;

            var alive = lobby != null
                ? lobby.Players.Where(p => p != null && p.IsAlive).ToList()
                : new List<PlayerData>();

            // Fewer than two living players produce no pairings and no history.
            if (alive.Count >= 2)
            {
                BuildBestPairing(alive, round);
                RecordHistory(round);
            }

            Log($"Round {round}: {_currentPairings.Count} confrontos → {string.Join(" | ", _currentPairings)}");

            // Callers and listeners get a copy of the list, but the pairing objects are shared, so
            // IsResolved set through them is seen here.
            var result = new List<MatchPairing>(_currentPairings);
            OnPairingsGenerated?.Invoke(result);
            return result;
        }

        private void BuildBestPairing(List<PlayerData> alive, int round)
        {
            List<PlayerData> bestOrder = null;
            PlayerData bestGhostSource = null;
            int bestCost = int.MaxValue;

            // Random restarts: each attempt shuffles the players, pairs neighbours and sums the
            // penalties. A zero-cost order ends the search early.
            int attempts = Mathf.Max(1, _shuffleAttempts);
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                var order = Shuffle(alive);
                int cost = 0;

                for (int i = 0; i + 1 < order.Count; i += 2)
                {
                    cost += RepeatCost(order[i], order[i + 1], round);
                }

                PlayerData ghostSource = null;
                if (order.Count % 2 == 1)
                {
                    // With an odd count, the last player in the shuffled order receives the ghost.
                    // Its ghost-history penalty and its repeat cost against the chosen source both
                    // add to the cost.
                    var lonely = order[order.Count - 1];
                    cost += GhostReceiverCost(lonely, round);
                    ghostSource = PickGhostSource(lonely, order, round);
                    if (ghostSource != null) cost += RepeatCost(lonely, ghostSource, round);
                }

                // The strict comparison keeps the first order found among equal costs.
                if (cost < bestCost)
                {
                    bestCost = cost;
                    bestOrder = order;
                    bestGhostSource = ghostSource;
                    if (cost == 0) break;
                }
            }

            if (bestOrder == null) return;

            for (int i = 0; i + 1 < bestOrder.Count; i += 2)
            {
                var a = bestOrder[i];
                var b = bestOrder[i + 1];

                // O humano fica sempre como PlayerA (lado real) para facilitar leitura/depuração
                if (b.IsHuman) { var tmp = a; a = b; b = tmp; }

                _currentPairings.Add(new MatchPairing { PlayerA = a, PlayerB = b, Round = round });
            }

            // The ghost pairing uses the source picked for the winning order.
            if (bestOrder.Count % 2 == 1 && bestGhostSource != null)
            {
                _currentPairings.Add(new MatchPairing
                {
                    PlayerA = bestOrder[bestOrder.Count - 1],
                    PlayerB = bestGhostSource,
                    IsGhostMatch = true,
                    Round = round
                });
            }
        }

        /// <summary>Custo de repetir um confronto: último adversário pesa muito, rounds recentes pouco.</summary>
        private int RepeatCost(PlayerData a, PlayerData b, int round)
        {
            int cost = 0;
            // Being the last opponent costs 100 in each direction, and every history record within
            // _historyDepth rounds adds 10. If A and B fought each other last round, the cost is
            // 100 + 100 + 10 = 210.
            if (_lastOpponent.TryGetValue(a.PlayerId, out int lastA) && lastA == b.PlayerId) cost += 100;
            if (_lastOpponent.TryGetValue(b.PlayerId, out int lastB) && lastB == a.PlayerId) cost += 100;

            foreach (var record in _history)
            {
                // Older records are skipped: with depth 2 in round 7, records from rounds 5 to 7
                // count.
                if (round - record.Round > _historyDepth) continue;
                bool same = (record.PlayerA == a.PlayerId && record.PlayerB == b.PlayerId) ||
                            (record.PlayerA == b.PlayerId && record.PlayerB == a.PlayerId);
                if (same) cost += 10;
            }
            return cost;
        }

        /// <summary>Evita que o mesmo jogador enfrente fantasmas em rounds seguidos.</summary>
        private int GhostReceiverCost(PlayerData player, int round)
        {
            int cost = 0;
            foreach (var record in _history)
            {
                // Only ghost matches where this player was the receiver count: 30 for the previous
                // round, 5 for older rounds within _historyDepth.
                if (!record.IsGhost || record.PlayerA != player.PlayerId) continue;
                if (round - record.Round <= 1) cost += 30;
                else if (round - record.Round <= _historyDepth) cost += 5;
            }
            return cost;
        }

        private PlayerData PickGhostSource(PlayerData receiver, List<PlayerData> candidates, int round)
        {
            // Players with units are preferred as ghost sources. Players without an army are used
            // only when no candidate has units.
            var options = candidates.Where(p => p != receiver && p.ArmySize > 0).ToList();
            if (options.Count == 0) options = candidates.Where(p => p != receiver).ToList();
            if (options.Count == 0) return null;

            // Among sources tied at the lowest repeat cost, one is picked at random.
            int minCost = options.Min(p => RepeatCost(receiver, p, round));
            var best = options.Where(p => RepeatCost(receiver, p, round) == minCost).ToList();
            return best[UnityEngine.Random.Range(0, best.Count)];
        }

        private void RecordHistory(int round)
        {
            foreach (var pairing in _currentPairings)
            {
                _history.Add(new PairRecord
                {
                    Round = round,
                    PlayerA = pairing.PlayerA.PlayerId,
                    PlayerB = pairing.PlayerB.PlayerId,
                    IsGhost = pairing.IsGhostMatch
                });
            }

            // Mantém só o necessário para as penalidades
            int oldest = round - Mathf.Max(_historyDepth, 1) - 1;
            // With depth 2 in round 7, oldest is 4, so records of round 4 and later stay.
            _history.RemoveAll(h => h.Round < oldest);

            RebuildLastOpponents();
        }

        private void RebuildLastOpponents()
        {
            _lastOpponent.Clear();
            // Records are processed in round order so the latest one wins. A ghost match updates
            // only the receiver, since the ghost source did not fight in it.
            foreach (var record in _history.OrderBy(h => h.Round))
            {
                _lastOpponent[record.PlayerA] = record.PlayerB;
                if (!record.IsGhost) _lastOpponent[record.PlayerB] = record.PlayerA;
            }
        }

        // ==================== QUERIES ====================

        /// <summary>
        /// Adversário do humano neste round (jogador real ou fonte do fantasma).
        /// Gera os confrontos se ainda não existirem para o round atual (ex.: run restaurada).
        /// </summary>
        public PlayerData GetHumanOpponent()
        {
            var lobby = LobbyManager.Instance;
            var human = lobby?.HumanPlayer;
            // A missing or eliminated human has no opponent.
            if (human == null || !human.IsAlive) return null;

            // Pairings are generated on demand when the stored round differs from the lobby's
            // current round.
            if (lobby.IsMatchActive && _pairingsRound != lobby.CurrentRound)
            {
                GeneratePairings(lobby.CurrentRound);
            }

            // For a ghost match, this returns the player whose copy is fought.
            return GetPairingFor(human)?.GetOpponent(human);
        }

        /// <summary>Confronto em que o jogador luta de verdade neste round.</summary>
        public MatchPairing GetPairingFor(PlayerData player)
        {
            if (player == null) return null;
            // Only real participation counts, so a ghost source finds its own real pairing rather
            // than the one where its copy appears.
            return _currentPairings.FirstOrDefault(p => p.IsRealParticipant(player));
        }

        /// <summary>
        /// Se os dois jogadores estão num confronto contra fantasma, retorna o lado fantasma; senão null.
        /// </summary>
        public PlayerData GetGhostSide(PlayerData a, PlayerData b)
        {
            if (a == null || b == null) return null;
            var pairing = _currentPairings.FirstOrDefault(p =>
                p.IsGhostMatch && ((p.PlayerA == a && p.PlayerB == b) || (p.PlayerA == b && p.PlayerB == a)));
            // The ghost is always PlayerB of a ghost pairing.
            return pairing?.PlayerB;
        }

        /// <summary>Marca o confronto entre os dois como resolvido (não será simulado de novo).</summary>
        public void MarkResolved(PlayerData a, PlayerData b)
        {
            if (a == null || b == null) return;
            // The pair is matched in either order.
            var pairing = _currentPairings.FirstOrDefault(p =>
                (p.PlayerA == a && p.PlayerB == b) || (p.PlayerA == b && p.PlayerB == a));
            if (pairing != null) pairing.IsResolved = true;
        }

        // ==================== CPU x CPU ====================

        /// <summary>
        /// Resolve todos os confrontos do round que não envolvem o humano, pela força dos exércitos.
        /// </summary>
        public void SimulateCPUCombats()
        {
            var lobby = LobbyManager.Instance;
            if (lobby == null || _currentPairings.Count == 0) return;

            int simulated = 0;
            // Iterates a copy, so the loop does not depend on _currentPairings staying unchanged
            // while results are applied.
            foreach (var pairing in _currentPairings.ToList())
            {
                if (pairing.IsResolved) continue;
                if (pairing.PlayerA == null || pairing.PlayerB == null) continue;

                // Confronto do humano é resolvido pela batalha real (RoundOrchestrator)
                if (pairing.IsHumanMatch) continue;

                // If a real side is already eliminated, the pairing is closed without a fight. The
                // ghost source's elimination does not stop a ghost match.
                if (pairing.PlayerA.IsEliminated || (!pairing.IsGhostMatch && pairing.PlayerB.IsEliminated))
                {
                    pairing.IsResolved = true;
                    continue;
                }

                SimulateCombat(lobby, pairing);
                simulated++;
            }

            Log($"Round {_pairingsRound}: {simulated} combates CPU simulados | Vivos: {lobby.AlivePlayerCount}");
        }

        private void SimulateCombat(LobbyManager lobby, MatchPairing pairing)
        {
            var a = pairing.PlayerA;
            var b = pairing.PlayerB;

            float strengthA = EvaluateStrength(lobby, a, b);
            float strengthB = EvaluateStrength(lobby, b, a);

            // Two empty armies draw without a roll.
            if (strengthA <= 0f && strengthB <= 0f)
            {
                lobby.ProcessDraw(a, b);
                pairing.IsResolved = true;
                return;
            }

            // Each side's strength is multiplied by its own random factor between 1 − variance and
            // 1 + variance.
            float rollA = strengthA * UnityEngine.Random.Range(1f - _combatVariance, 1f + _combatVariance);
            float rollB = strengthB * UnityEngine.Random.Range(1f - _combatVariance, 1f + _combatVariance);
            float highest = Mathf.Max(rollA, rollB);

            // Close rolls draw. With threshold 0.01, rolls of 100 and 99.5 differ by 0.5, which is
            // within 1, so the result is a draw.
            if (highest > 0f && Mathf.Abs(rollA - rollB) <= highest * _drawThreshold)
            {
                lobby.ProcessDraw(a, b);
                pairing.IsResolved = true;
                return;
            }

            // Exact ties are already caught by the draw check above whenever the highest roll is
            // positive.
            bool aWins = rollA > rollB;
            var winner = aWins ? a : b;
            var loser = aWins ? b : a;
            int survivors = EstimateSurvivors(lobby, winner, aWins ? rollA : rollB, aWins ? rollB : rollA);

            // LobbyManager leaves the ghost side unaffected and also marks the pairing resolved
            // through MarkResolved.
            lobby.ProcessCombatResult(winner, loser, survivors);
            pairing.IsResolved = true;
        }

        /// <summary>
        /// Força efetiva: força do exército × dificuldade × sinergia de elementos × vantagem WuXing.
        /// </summary>
        private float EvaluateStrength(LobbyManager lobby, PlayerData player, PlayerData opponent)
        {
            float strength = player.GetTotalArmyStrength();
            // An army with zero strength scores 0 and gets no bonuses.
            if (strength <= 0f) return 0f;

            var difficulty = lobby.GetAIDifficulty(player);
            if (difficulty != null) strength *= difficulty.CombatStrengthMultiplier;

            float synergy = 0f;
            // Each element with 2 or more units adds _synergyBonusPerUnit for every unit beyond
            // the first, capped at 0.3 in total. At the default of 0.05, counts of 3 and 2 give (2
            // + 1) × 0.05 = 0.15, a ×1.15 factor.
            foreach (var count in player.GetElementCounts().Values)
            {
                if (count >= 2) synergy += (count - 1) * _synergyBonusPerUnit;
            }
            strength *= 1f + Mathf.Min(synergy, 0.3f);

            var element = player.DominantElement;
            // The bonus applies when the player's dominant element destroys the opponent's
            // dominant element. ElementType.None never gets it.
            if (element != ElementType.None && opponent != null &&
                element.GetDestroyedElement() == opponent.DominantElement)
            {
                strength *= 1f + _elementAdvantageBonus;
            }

            return strength;
        }

        /// <summary>Unidades vivas do vencedor: proporcional à margem de vitória.</summary>
        private int EstimateSurvivors(LobbyManager lobby, PlayerData winner, float winnerRoll, float loserRoll)
        {
            // Army size is at least 1, so even an empty winning army reports one survivor.
            int armySize = Mathf.Max(1, winner.ArmySize);
            // Margin is the share by which the winner's roll exceeds the loser's. For example, 100
            // against 60 gives 0.4, and a 6-unit army with multiplier 1 keeps ceil(2.4) = 3
            // survivors.
            float margin = winnerRoll > 0f ? Mathf.Clamp01(1f - loserRoll / winnerRoll) : 0f;
            float rate = margin;

            var difficulty = lobby.GetAIDifficulty(winner);
            if (difficulty != null) rate *= difficulty.SurvivorRateMultiplier;

            // At least one survivor, and never more than the army size.
            return Mathf.Clamp(Mathf.CeilToInt(armySize * rate), 1, armySize);
        }

        // ==================== RESET ====================

        public void ResetHistory()
        {
            // Called by LobbyManager for new, reset and restored matches. Setting _pairingsRound
            // to -1 makes GetHumanOpponent regenerate the pairings.
            _history.Clear();
            _lastOpponent.Clear();
            _currentPairings.Clear();
            _pairingsRound = -1;
            Log("Histórico de confrontos limpo");
        }

        // ==================== HELPERS ====================

        private static List<PlayerData> Shuffle(List<PlayerData> source)
        {
            // Fisher–Yates shuffle on a copy, leaving the living-player list unchanged.
            var list = new List<PlayerData>(source);
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
            return list;
        }

        private void Log(string msg)
        {
            if (_showDebugLogs)
            {
                Debug.Log($"<color=#87CEEB>[Matchmaking]</color> {msg}");
            }
        }
    }
}
