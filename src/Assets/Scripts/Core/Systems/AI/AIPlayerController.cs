/*
 * Runs the CPU players' turns in the lobby and places their units. ExecuteAllAITurns resolves the
 * shop roster once and drops brains of players who left the lobby. For each alive CPU it then
 * applies difficulty handouts and runs its AIBrain, and afterwards it validates every army and
 * recomputes the formations that validation changed. Brains are cached per PlayerData and created
 * lazily, each with its own AIShopManager and AIEvolutionHandler. RebuildArmiesAfterRestore
 * replays rounds to regenerate empty CPU armies after a restore. The static Instance is set in
 * Awake and cleared in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Data.AI;
using Forge.Core.Enums;
using Forge.Core.Infrastructure.Demo;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Combat.Formation;
using Forge.Core.Systems.Lobby;

namespace Forge.Core.Systems.AI
{
    /// <summary>
    /// Executa os turnos das CPUs do lobby: cada CPU viva tem um AIBrain (loja própria,
    /// evolução, estratégia pela personalidade/dificuldade) que compra, funde e monta o
    /// exército a cada round. Também calcula as posições de formação dos exércitos das CPUs.
    /// </summary>
    public class AIPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Resources paths are tried in this order when no roster is assigned; the units folder is
        /// the last resort.
        /// </summary>
        private const string ROSTER_RESOURCE_PATH = "Config/ShopRoster";
        private const string ROSTER_RESOURCE_FALLBACK = "ShopRoster";
        private const string UNITS_RESOURCE_FOLDER = "Units";

        [Header("═══ LOJA DAS CPUs ═══")]
        [Tooltip("Roster de onde as lojas das CPUs sorteiam (o mesmo da loja do jogador)")]
        [SerializeField] private ShopRosterSO _shopRoster;

        /// <summary>
        /// The difficulty's BonusShopSlots is added when a brain is created. Brains are cached, so
        /// a change here only reaches brains created afterwards.
        /// </summary>
        [Tooltip("Slots da loja de cada CPU (+ BonusShopSlots da dificuldade)")]
        [SerializeField, Range(1, 8)] private int _aiShopSlots = 5;

        [Header("═══ TAMANHO DO EXÉRCITO ═══")]
        [Tooltip("Usa o número de slots desbloqueados do jogador como limite de unidades das CPUs")]
        [SerializeField] private bool _matchHumanBoardSize = true;

        /// <summary>
        /// Each shop level above 1 adds one unit: with 3 here, level 3 allows 5.
        /// </summary>
        [Tooltip("Limite de unidades no nível 1 da loja (sem SlotManager)")]
        [SerializeField, Range(1, 8)] private int _baseMaxUnits = 3;

        [Tooltip("Limite absoluto de unidades por CPU")]
        [SerializeField, Range(1, 12)] private int _absoluteMaxUnits = 8;

        [Header("═══ FORMAÇÃO ═══")]
        [SerializeField] private float _horizontalSpacing = FormationSolver.DEFAULT_HORIZONTAL_SPACING;
        [SerializeField] private float _rowSpacing = 1.2f;
        /// <summary>
        /// Both formation methods treat a value below 1 as 1.
        /// </summary>
        [SerializeField, Range(1, 6)] private int _unitsPerRow = 4;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        public static AIPlayerController Instance { get; private set; }

        /// <summary>
        /// Keyed by the PlayerData reference, so a CPU keeps the same brain across rounds. Entries
        /// for players who left the lobby are pruned at the start of each turn and each restore.
        /// </summary>
        private readonly Dictionary<PlayerData, AIBrain> _brains = new Dictionary<PlayerData, AIBrain>();
        /// <summary>
        /// Set before the lookup, so EnsureRoster resolves only once, even when nothing is found.
        /// </summary>
        private bool _rosterResolved;

        /// <summary>Roster das lojas das CPUs (unidades bloqueadas na demo já filtradas).</summary>
        public ShopRosterSO ShopRoster
        {
            get
            {
                EnsureRoster();
                return _shopRoster;
            }
        }

        // ==================== LIFECYCLE ====================

        private void Awake()
        {
            // A second controller destroys its whole GameObject, not just this component.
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

        private void EnsureRoster()
        {
            if (_rosterResolved) return;
            _rosterResolved = true;

            if (_shopRoster == null)
                _shopRoster = Resources.Load<ShopRosterSO>(ROSTER_RESOURCE_PATH);
            if (_shopRoster == null)
                _shopRoster = Resources.Load<ShopRosterSO>(ROSTER_RESOURCE_FALLBACK);

            List<UnitStatsSO> units;
            if (_shopRoster != null)
            {
                // A null AvailableUnits list is treated as empty, and null entries are dropped.
                units = _shopRoster.AvailableUnits?.Where(u => u != null).ToList() ?? new List<UnitStatsSO>();
            }
            else
            {
                // Sem roster: todas as unidades em Resources/Units
                units = Resources.LoadAll<UnitStatsSO>(UNITS_RESOURCE_FOLDER).Where(u => u != null).ToList();
                if (units.Count == 0)
                {
                    Debug.LogError($"<color=red>[AIController]</color> Nenhum ShopRosterSO (Resources/{ROSTER_RESOURCE_PATH}) nem unidades em Resources/{UNITS_RESOURCE_FOLDER}. As CPUs não terão loja!");
                    // Returns with _shopRoster still null. Because _rosterResolved is already
                    // true, the lookup is not retried, and InjectUnit gives nothing.
                    return;
                }
                Debug.LogWarning($"<color=orange>[AIController]</color> ShopRosterSO não atribuído. Usando {units.Count} unidades de Resources/{UNITS_RESOURCE_FOLDER}.");
            }

            // Edição demo: CPUs também não usam unidades bloqueadas
            var allowed = units.Where(u => !DemoRestrictionService.IsUnitBlocked(u)).ToList();
            // A runtime copy is made only when the units came from the folder or when the demo
            // filter removed some. Otherwise the assigned asset is used as it is.
            if (_shopRoster == null || allowed.Count != units.Count)
            {
                var runtimeRoster = ScriptableObject.CreateInstance<ShopRosterSO>();
                runtimeRoster.name = _shopRoster != null ? _shopRoster.name + " (AI)" : "AIShopRoster (Runtime)";
                runtimeRoster.AvailableUnits = allowed;
                // A copy keeps the asset's reroll cost, shiny chance and minimum-unit setting; a
                // folder-built roster keeps the defaults of a new instance.
                if (_shopRoster != null)
                {
                    runtimeRoster.RerollCost = _shopRoster.RerollCost;
                    runtimeRoster.ShinyChance = _shopRoster.ShinyChance;
                    runtimeRoster.MinUnitsRequired = _shopRoster.MinUnitsRequired;
                }
                _shopRoster = runtimeRoster;
            }
        }

        // ==================== TURNS ====================

        /// <summary>
        /// Turno de todas as CPUs vivas: handicaps/bônus da dificuldade, AIBrain.ExecuteTurn,
        /// validação dos exércitos e formação.
        /// </summary>
        public void ExecuteAllAITurns(int wave)
        {
            var lobby = LobbyManager.Instance;
            if (lobby == null || !lobby.IsMatchActive) return;

            EnsureRoster();
            // Pruning happens before brains are looked up, so a player from an earlier match never
            // reuses a stale brain.
            PruneBrains(lobby);

            int round = Mathf.Max(1, wave);
            // Computed once and shared by every CPU this round.
            int maxUnits = GetMaxUnitsForRound(round);
            var cpus = lobby.GetAliveCPUs();

            foreach (var cpu in cpus)
            {
                RunTurn(lobby, cpu, round, maxUnits);
            }

            // Runs after every CPU has acted. Only players whose army validation changed get their
            // formation recomputed a second time.
            var validation = AIArmyValidator.ValidateAll(ShopRoster, round);
            foreach (var fixedPlayer in validation.FixedPlayers)
            {
                RecalculateFormation(fixedPlayer);
            }

            Log($"Round {round}: {cpus.Count} CPUs jogaram (máx. {maxUnits} unidades)");
            foreach (var cpu in cpus)
            {
                Log($"  {cpu.PlayerName} [{GetBrain(cpu)?.StrategyName ?? "-"}] Gold {cpu.Gold} | Army {cpu.ArmySize} | Força {cpu.GetTotalArmyStrength():F0}");
            }
        }

        private void RunTurn(LobbyManager lobby, PlayerData cpu, int round, int maxUnits)
        {
            // Created before the difficulty handouts, so on a CPU's first round the starting bonus
            // units are added before its first turn.
            var brain = GetOrCreateBrain(lobby, cpu, round);
            var difficulty = lobby.GetAIDifficulty(cpu);

            // An exception in one CPU's turn is logged and the other CPUs still play. The
            // formation is still recalculated for whatever army is left.
            try
            {
                ApplyDifficultyInjections(cpu, difficulty, round);
                brain.ExecuteTurn(round, maxUnits);
            }
            catch (Exception e)
            {
                Debug.LogError($"<color=red>[AIController]</color> Erro no turno de {cpu.PlayerName} (round {round}): {e}");
            }

            RecalculateFormation(cpu);
        }

        /// <summary>
        /// Limite de unidades das CPUs no round: os slots desbloqueados do jogador (paridade);
        /// sem SlotManager, cresce com o nível da loja (ShopProgressionConfigSO).
        /// </summary>
        public int GetMaxUnitsForRound(int round)
        {
            int absoluteMax = Mathf.Max(1, _absoluteMaxUnits);

            if (_matchHumanBoardSize && SlotManager.Instance != null)
            {
                int slots = SlotManager.Instance.UnlockedSlotCount;
                // Zero unlocked slots falls through to the level-based limit.
                if (slots > 0) return Mathf.Clamp(slots, 1, absoluteMax);
            }

            int level;
            var progression = ShopProgressionSystem.Instance?.Config;
            if (progression != null && progression.Levels != null && progression.Levels.Count > 0)
                level = progression.GetLevelForWave(round)?.Level ?? 1;
            else
                level = Mathf.Clamp(1 + round / 4, 1, 5);

            return Mathf.Clamp(_baseMaxUnits + level - 1, 1, absoluteMax);
        }

        // ==================== BRAINS ====================

        private AIBrain GetBrain(PlayerData cpu)
        {
            // Null-safe lookup that never creates a brain; used for logging.
            return cpu != null && _brains.TryGetValue(cpu, out var brain) ? brain : null;
        }

        private AIBrain GetOrCreateBrain(LobbyManager lobby, PlayerData cpu, int round)
        {
            if (_brains.TryGetValue(cpu, out var existing)) return existing;

            var personality = lobby.GetAIPersonality(cpu);
            var difficulty = lobby.GetAIDifficulty(cpu);
            var roster = ShopRoster;

            int shopSlots = _aiShopSlots + (difficulty != null ? difficulty.BonusShopSlots : 0);
            // With no roster, the CPU shop uses a reroll cost of 2.
            int rerollCost = roster != null ? roster.RerollCost : 2;
            float efficiency = personality != null ? personality.EfficiencyMultiplier : 1f;

            var shopManager = new AIShopManager(roster, shopSlots, rerollCost);
            var evolutionHandler = new AIEvolutionHandler(cpu, efficiency);
            var brain = new AIBrain(cpu, personality, shopManager, evolutionHandler, difficulty)
            {
                // Dificuldades com unidades grátis também compram a mais barata sem ouro
                AllowCheats = difficulty != null && difficulty.FreeUnitChance > 0f
            };

            // Stored before the starting units are injected, so the injected units are part of
            // this brain's CPU from its first turn.
            _brains[cpu] = brain;

            // Unidades iniciais extras da dificuldade (só no começo da partida)
            if (round <= 1 && difficulty != null)
            {
                for (int i = 0; i < difficulty.BonusStartingUnits; i++)
                    InjectUnit(cpu, EvolutionStage.Baby, EvolutionStage.Baby, difficulty, round, "inicial");
            }

            Log($"Cérebro criado para {cpu.PlayerName}: estratégia {brain.StrategyName} | " +
                $"personalidade {personality?.PersonalityName ?? "Default"} | dificuldade {difficulty?.DifficultyName ?? "Challenger"}");
            return brain;
        }

        /// <summary>Descarta cérebros de jogadores que não estão mais na partida (nova partida/restauração).</summary>
        private void PruneBrains(LobbyManager lobby)
        {
            // Materialised with ToList because the dictionary cannot be modified while its keys
            // are being enumerated.
            var stale = _brains.Keys.Where(p => !lobby.Players.Contains(p)).ToList();
            foreach (var player in stale) _brains.Remove(player);
        }

        // ==================== DIFFICULTY ====================

        /// <summary>
        /// Ritmo de evolução (rubberband) e unidades grátis definidos pela AIDifficultySO.
        /// </summary>
        private void ApplyDifficultyInjections(PlayerData cpu, AIDifficultySO difficulty, int round)
        {
            if (difficulty == null) return;

            // Rubberband: a partir do round configurado, garante 1 unidade do estágio mínimo
            EvolutionStage pacingStage = difficulty.GetInjectionStageForRound(round);
            // Nothing is given when the pacing stage is Baby or the army already has a unit at or
            // above it.
            if (pacingStage > EvolutionStage.Baby && !cpu.Army.Any(u => u.Stage >= pacingStage))
            {
                // Só estágios acima do melhor que a CPU já tem (nunca um Baby de graça por round)
                EvolutionStage best = cpu.ArmySize > 0 ? cpu.Army.Max(u => u.Stage) : EvolutionStage.Baby;
                // The floor is one stage above the CPU's best unit, capped at Mega, so the gift
                // always beats what it owns. If the best unit is Baby and the pacing stage is two
                // steps higher, the search covers the pacing stage and the one below it, but not
                // Baby. If neither is in the roster, nothing is given.
                EvolutionStage minStage = best < EvolutionStage.Mega ? best + 1 : EvolutionStage.Mega;
                InjectUnit(cpu, pacingStage, minStage, difficulty, round, "ritmo");
            }

            // Unidade grátis periódica ou por sorte
            bool periodic = difficulty.FreeUnitEveryNRounds > 0 && round > 1 && round % difficulty.FreeUnitEveryNRounds == 0;
            if (periodic || difficulty.ShouldGetFreeUnit())
            {
                // The Baby floor lets the search walk down from the pacing stage to any stage the
                // roster has.
                InjectUnit(cpu, pacingStage, EvolutionStage.Baby, difficulty, round, periodic ? "periódica" : "sorte");
            }
        }

        /// <summary>
        /// Adiciona uma unidade grátis do estágio pedido (ou o mais alto disponível entre minStage e ele),
        /// preferindo o elemento dominante da CPU. O AIBrain vende o excedente no turno.
        /// </summary>
        private void InjectUnit(PlayerData cpu, EvolutionStage stage, EvolutionStage minStage, AIDifficultySO difficulty, int round, string reason)
        {
            var roster = ShopRoster;
            if (roster?.AvailableUnits == null || roster.AvailableUnits.Count == 0) return;

            List<UnitStatsSO> candidates = null;
            // Takes the first non-empty stage going downward from the requested one. The break at
            // Baby ends the search there whatever minStage is.
            for (var s = stage; s >= minStage; s--)
            {
                candidates = roster.AvailableUnits.Where(u => u != null && u.EvolutionStage == s).ToList();
                if (candidates.Count > 0 || s == EvolutionStage.Baby) break;
            }
            if (candidates == null || candidates.Count == 0) return;

            // Used only when the CPU has a dominant element and the roster has candidates of it;
            // otherwise every candidate at that stage is eligible.
            var sameElement = candidates.Where(u => u.Element == cpu.DominantElement && cpu.DominantElement != ElementType.None).ToList();
            var pool = sameElement.Count > 0 ? sameElement : candidates;
            var unit = pool[UnityEngine.Random.Range(0, pool.Count)];

            // Uses the army size before AddUnit as the index, so the unit takes the next free slot
            // until RecalculateFormation reorganises the army.
            var data = new PlayerUnitData(unit, CalculateFormationPosition(cpu.ArmySize, unit.Role));
            if (difficulty != null && difficulty.EvolutionBoostOnInjection)
            {
                // Começa com um empurrão de pontos elementais rumo à próxima evolução
                data.AccumulatedPoints += unit.InitialElementalPoints;
            }

            cpu.AddUnit(data);
            Log($"{cpu.PlayerName} recebeu {unit.UnitName} ({unit.EvolutionStage}) grátis [{reason}, round {round}]");
        }

        // ==================== RESTORE ====================

        /// <summary>
        /// Exércitos das CPUs não são salvos: após restaurar uma run, cada CPU viva joga de novo
        /// os rounds 1..round com a renda do lobby e depois volta ao ouro salvo.
        /// </summary>
        public void RebuildArmiesAfterRestore(int round)
        {
            var lobby = LobbyManager.Instance;
            if (lobby == null) return;

            EnsureRoster();
            PruneBrains(lobby);

            int targetRound = Mathf.Max(1, round);
            int startingGold = lobby.Config != null ? lobby.Config.StartingGold : 10;

            foreach (var cpu in lobby.GetAliveCPUs())
            {
                // CPUs that already have units are left untouched; only empty armies are replayed.
                if (cpu.ArmySize > 0) continue;

                // The replay spends and earns gold freely. The saved amount is put back
                // afterwards, so the restored gold is not changed.
                int savedGold = cpu.Gold;
                var difficulty = lobby.GetAIDifficulty(cpu);
                // Falls back to 10 starting gold without a lobby config, plus the difficulty
                // bonus.
                cpu.SetGold(startingGold + (difficulty != null ? difficulty.BonusStartingGold : 0));

                // Passing round 1 makes a newly created brain add the difficulty's starting units.
                var brain = GetOrCreateBrain(lobby, cpu, 1);
                for (int r = 1; r <= targetRound; r++)
                {
                    // Income is added only from round 2, because round 1 plays with the starting
                    // gold.
                    if (r > 1) cpu.AddGold(lobby.CalculateRoundIncome(cpu));
                    try
                    {
                        ApplyDifficultyInjections(cpu, difficulty, r);
                        brain.ExecuteTurn(r, GetMaxUnitsForRound(r));
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"<color=red>[AIController]</color> Erro ao refazer exército de {cpu.PlayerName} (round {r}): {e}");
                        // An error stops this CPU's replay, but its gold is still restored and its
                        // army is still validated and laid out.
                        break;
                    }
                }

                cpu.SetGold(savedGold);
                AIArmyValidator.ValidateAndFix(cpu, ShopRoster, targetRound);
                RecalculateFormation(cpu);

                Log($"Exército de {cpu.PlayerName} refeito até o round {targetRound}: {cpu.ArmySize} unidades");
            }
        }

        // ==================== FORMATION ====================

        /// <summary>
        /// Posição local de uma unidade na formação da CPU: profundidade pelo papel de combate
        /// (linha 0 = frente, z cresce para trás), colunas centradas pelo índice.
        /// </summary>
        public Vector3 CalculateFormationPosition(int index, CombatRole role)
        {
            int perRow = Mathf.Max(1, _unitsPerRow);
            int safeIndex = Mathf.Max(0, index);
            int col = safeIndex % perRow;
            int row = safeIndex / perRow;

            // With 4 per row, columns 0..3 give x = -1.5, -0.5, 0.5 and 1.5 times the spacing.
            // Index 5 lands in column 1 of row 1.
            float x = (col - (perRow - 1) * 0.5f) * _horizontalSpacing;
            if (role == CombatRole.Assassin)
            {
                float side = col % 2 == 0 ? -1f : 1f;
                // Assassins in even columns go left and those in odd columns go right, pushed
                // outward by the lateral offset.
                x = side * (Mathf.Abs(x) + FormationSolver.DEFAULT_ASSASSIN_LATERAL_OFFSET);
            }

            float z = GetRoleDepth(role) + row * _rowSpacing;
            return new Vector3(x, 0f, z);
        }

        /// <summary>
        /// Reorganiza o exército da CPU por papel: frente, meio e retaguarda em linhas,
        /// assassinos nos flancos; unidades mais fortes no centro de cada linha.
        /// </summary>
        public void RecalculateFormation(PlayerData player)
        {
            if (player?.Army == null || player.ArmySize == 0) return;

            // Units without Stats are grouped as Frontline.
            var byRole = player.Army
                .Where(u => u != null)
                .GroupBy(u => u.Stats != null ? u.Stats.Role : CombatRole.Frontline);

            int perRow = Mathf.Max(1, _unitsPerRow);

            foreach (var group in byRole)
            {
                var role = group.Key;
                // Strongest first, so CenterOutColumn gives the strongest unit of each row the
                // middle column.
                var units = group.OrderByDescending(u => u.GetStrength()).ToList();

                for (int i = 0; i < units.Count; i++)
                {
                    int row = i / perRow;
                    // A short last row is centred on its own count: 6 units with 4 per row leave 2
                    // in row 1, at x = -0.5 and 0.5 times the spacing.
                    int inRow = Mathf.Min(perRow, units.Count - row * perRow);
                    int col = CenterOutColumn(i % perRow, inRow);

                    float x = (col - (inRow - 1) * 0.5f) * _horizontalSpacing;
                    if (role == CombatRole.Assassin)
                    {
                        float side = i % 2 == 0 ? -1f : 1f;
                        // Assassins alternate sides and move outward by half a spacing every two
                        // units, starting beyond the edge of a full row. With spacing 1 and 4 per
                        // row, units 0 and 1 sit at ±(1.5 + offset) and units 2 and 3 at ±(2 +
                        // offset).
                        x = side * ((i / 2) * _horizontalSpacing * 0.5f + (perRow - 1) * 0.5f * _horizontalSpacing + FormationSolver.DEFAULT_ASSASSIN_LATERAL_OFFSET);
                    }

                    float z = GetRoleDepth(role) + row * _rowSpacing;
                    units[i].Position = new Vector3(x, 0f, z);
                }
            }
        }

        /// <summary>Ordem centro → bordas: a ordem 0 fica na coluna central, as seguintes alternam para os lados.</summary>
        private static int CenterOutColumn(int order, int count)
        {
            if (count <= 1) return 0;
            float center = (count - 1) * 0.5f;
            // Sorts columns by distance from the centre, with ties going to the lower index. For 4
            // columns (centre 1.5) the order is 1, 2, 0, 3; for 3 columns it is 1, 0, 2.
            var columns = Enumerable.Range(0, count)
                .OrderBy(c => Mathf.Abs(c - center))
                .ThenBy(c => c)
                .ToList();
            return columns[Mathf.Clamp(order, 0, count - 1)];
        }

        private static float GetRoleDepth(CombatRole role)
        {
            switch (role)
            {
                case CombatRole.Frontline: return FormationSolver.DEFAULT_FRONTLINE_DISTANCE;
                case CombatRole.Midline: return FormationSolver.DEFAULT_MIDLINE_DISTANCE;
                case CombatRole.Backline: return FormationSolver.DEFAULT_BACKLINE_DISTANCE;
                // Assassins share the frontline depth and are kept apart from it by their flank x.
                case CombatRole.Assassin: return FormationSolver.DEFAULT_FRONTLINE_DISTANCE;
                default: return FormationSolver.DEFAULT_MIDLINE_DISTANCE;
            }
        }

        private void Log(string msg)
        {
            if (_showDebugLogs)
            {
                Debug.Log($"<color=#FF8C00>[AIController]</color> {msg}");
            }
        }
    }
}
