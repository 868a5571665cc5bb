/*
 * Turns the local player's current army and profile into a Firestore-serializable snapshot,
 * uploads it to the online service, and later rebuilds a fetched opponent snapshot as a non-human
 * PlayerData for battle. CaptureCurrentTeam reads advisor, rank tier, wave and saved profile data,
 * and gathers units through CollectCurrentUnits. ScheduleBatchUpload filters out special waves
 * before UploadAsync sends the snapshot. FetchOpponentAsPlayerDataAsync queries by rank tier and
 * round, records an opponent id, and passes the result to ConvertSnapshotToPlayerData, which
 * rebuilds each unit through ResolveUnitStats. Network calls return early when offline and log
 * failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Forge.Core.Data;
using Forge.Core.Data.Online;
using Forge.Core.Systems.Economy;
using Forge.Core.Enums;
using Forge.Core.Systems.Lobby;
using Forge.Core.Localization;
using UnityEngine;

namespace Forge.Core.Systems.Online
{
    /// <summary>
    /// Firestore document shape for one player's team at a given round; each persisted property
    /// needs FirestoreProperty, and Units starts as an empty list so a new instance can be
    /// enumerated without a null check.
    /// </summary>
    [Serializable]
    [Firebase.Firestore.FirestoreData]
    public class TeamSnapshot
    {
        [Firebase.Firestore.FirestoreProperty]
        public string PlayerId { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public string PlayerName { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public string PlayerIconId { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public string AdvisorId { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int Round { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int RankTier { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public string SeasonId { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public long TimestampUtc { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public List<SnapshotUnit> Units { get; set; } = new List<SnapshotUnit>();
    }

    /// <summary>
    /// Flat copy of one unit that is easy to store: position is split into three floats, and Stage
    /// and Element are stored as ints. If the numeric values of those enums change, stored
    /// snapshots decode differently. Both multipliers start at 1, so an unset instance scales
    /// neutrally.
    /// </summary>
    [Serializable]
    [Firebase.Firestore.FirestoreData]
    public class SnapshotUnit
    {
        [Firebase.Firestore.FirestoreProperty]
        public string UnitStatsId { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public string SpeciesId { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public float PosX { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public float PosY { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public float PosZ { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int Stage { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int TotalAbsorptions { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int Element { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int PtsFire { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int PtsWater { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int PtsWood { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int PtsMetal { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public int PtsEarth { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public bool IsShiny { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public bool IsBoss { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public string EquippedCosmeticId { get; set; }
        [Firebase.Firestore.FirestoreProperty]
        public float CustomStatMultiplier { get; set; } = 1f;
        [Firebase.Firestore.FirestoreProperty]
        public float CustomScaleMultiplier { get; set; } = 1f;
    }

    public class TeamSnapshotSystem : MonoBehaviour
    {
        public static TeamSnapshotSystem Instance { get; private set; }

        [Header("Debug / Testing")]
        [Tooltip("Se ativado, permite encontrar e jogar contra seus proprios snapshots salvos no Firebase (util para testes com 1 unico jogador/PC).")]
        [SerializeField] private bool _allowSelfMatchForTesting = false;

        private TeamSnapshot _lastCapturedSnapshot;
        /// <summary>
        /// Built as PlayerId + "_" + Round when an opponent is fetched, so player "abc" at round 7
        /// gives "abc_7". It is null before the first successful fetch and after ResetForNewRun.
        /// </summary>
        private string _currentOpponentSnapshotId;
        public string CurrentOpponentSnapshotId => _currentOpponentSnapshotId;

        public bool AllowSelfMatchForTesting
        {
            get => _allowSelfMatchForTesting;
            set => _allowSelfMatchForTesting = value;
        }

        /// <summary>
        /// Keeps the first instance as the singleton; a later duplicate destroys its whole
        /// GameObject and returns before it can overwrite Instance.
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

        /// <summary>
        /// Each missing source has a fallback: an empty advisor id, tier 0, round 1, season "S1",
        /// icon "icon_default", and the online service's display name when the saved profile has
        /// none.
        /// </summary>
        public TeamSnapshot CaptureCurrentTeam()
        {
            string advisorId = string.Empty;
            if (AdvisorManager.Instance?.CurrentAdvisor != null)
            {
                // The advisor is stored by asset name, and ConvertSnapshotToPlayerData matches
                // that name back against AdvisorManager's list.
                advisorId = AdvisorManager.Instance.CurrentAdvisor.name;
            }

            RankedProgressionSystem progression = RankedProgressionSystem.Instance;
            int rankTier = progression != null ? (int)progression.CurrentTier : 0;
            int round = GameLoopManager.Instance?.CurrentWave ?? 1;

            List<SnapshotUnit> units = CollectCurrentUnits();

            // Recupera PlayerIconId e PlayerName do perfil global salvo
            RankedGlobalSaveData globalData = SaveManager.Instance != null ? SaveManager.Instance.LoadGlobalRankedData() : null;
            string iconId = globalData != null && !string.IsNullOrEmpty(globalData.GlobalProfileIconId) ? globalData.GlobalProfileIconId : "icon_default";
            string displayName = globalData != null && !string.IsNullOrEmpty(globalData.GlobalDisplayName) ? globalData.GlobalDisplayName : OnlineServiceLocator.PlayerDisplayName;

            // The result is also cached in _lastCapturedSnapshot until ResetForNewRun;
            // TimestampUtc is whole Unix seconds in UTC.
            _lastCapturedSnapshot = new TeamSnapshot
            {
                PlayerId = OnlineServiceLocator.PlayerId,
                PlayerName = displayName,
                PlayerIconId = iconId,
                AdvisorId = advisorId,
                Round = round,
                RankTier = rankTier,
                SeasonId = progression?.CurrentSeasonId ?? "S1",
                TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Units = units
            };

            Debug.Log($"<color=cyan>[TeamSnapshotSystem]</color> Snapshot capturado — Round {round}, {units.Count} unidades");
            return _lastCapturedSnapshot;
        }

        /// <summary>
        /// Fire-and-forget entry point. Boss and horde waves, as HonorEventSystem judges the
        /// snapshot's round, are not uploaded, and if HonorEventSystem is absent every round
        /// passes. Control returns to the caller at the first await, and UploadAsync handles its
        /// own errors.
        /// </summary>
        public async void ScheduleBatchUpload(TeamSnapshot snapshot)
        {
            if (Forge.Core.Systems.Events.HonorEventSystem.Instance != null)
            {
                if (Forge.Core.Systems.Events.HonorEventSystem.Instance.IsBossWave(snapshot.Round) || 
                    Forge.Core.Systems.Events.HonorEventSystem.Instance.IsHordeWave(snapshot.Round))
                {
                    Debug.Log($"<color=cyan>[TeamSnapshotSystem]</color> Skipping upload for special wave {snapshot.Round}.");
                    return;
                }
            }
            await UploadAsync(snapshot);
        }

        private async Task UploadAsync(TeamSnapshot snapshot)
        {
            // When offline, nothing is sent, nothing is logged and nothing is retried.
            if (!OnlineServiceLocator.IsOnline) return;

            try
            {
                // A result with Success false is logged as a warning, and a thrown exception is
                // caught below; neither reaches the caller.
                SnapshotSubmitResult result = await OnlineServiceLocator.Current.SubmitSnapshotAsync(snapshot);
                if (!result.Success)
                    Debug.LogWarning($"<color=yellow>[TeamSnapshotSystem]</color> Upload falhou: {result.ErrorMessage}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"<color=yellow>[TeamSnapshotSystem]</color> Erro ao enviar snapshot: {e.Message}");
            }
        }

        /// <summary>
        /// Returns null when offline, when the service finds no opponent, when conversion yields no
        /// usable units, or on any exception, so a single null check covers every failure.
        /// </summary>
        public async Task<PlayerData> FetchOpponentAsPlayerDataAsync(int round)
        {
            if (!OnlineServiceLocator.IsOnline) return null;

            try
            {
                RankedProgressionSystem progression = RankedProgressionSystem.Instance;
                int rankTier = progression != null ? (int)progression.CurrentTier : 0;
                // Normally the local PlayerId is sent as the id to exclude; with the testing flag
                // on, an empty string is sent in its place.
                string excludeId = _allowSelfMatchForTesting ? string.Empty : OnlineServiceLocator.PlayerId;
                TeamSnapshot opponent = await OnlineServiceLocator.Current.FetchOpponentSnapshotAsync(rankTier, round, excludeId);

                if (opponent == null) return null;

                // Assigned only after a non-null opponent arrives, so a failed fetch leaves the
                // previous id in place.
                _currentOpponentSnapshotId = opponent.PlayerId + "_" + opponent.Round.ToString();
                return ConvertSnapshotToPlayerData(opponent);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"<color=yellow>[TeamSnapshotSystem]</color> Erro ao buscar oponente: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds a non-human PlayerData with 10 health and 0 gold, named after the snapshot or the
        /// localized opponent label. Returns null for a null snapshot or when no unit survives
        /// stats resolution.
        /// </summary>
        public PlayerData ConvertSnapshotToPlayerData(TeamSnapshot snapshot, bool isEnemy = true)
        {
            if (snapshot == null) return null;

            PlayerData opponentData = new PlayerData(999, snapshot.PlayerName ?? "ui_online_opponent".Loc(), isHuman: false, startingHealth: 10, startingGold: 0);
            
            // Resolve AdvisorSO by SO name
            if (!string.IsNullOrEmpty(snapshot.AdvisorId) && AdvisorManager.Instance != null)
            {
                // Matches by asset name and skips null entries. The first match wins if names
                // repeat, and an unmatched name leaves the opponent without an advisor instead of
                // failing.
                AdvisorSO advisor = AdvisorManager.Instance.GetAllAdvisors().Find(a => a != null && a.name == snapshot.AdvisorId);
                if (advisor != null)
                {
                    opponentData.SetAdvisor(advisor);
                }
                else
                {
                    Debug.LogWarning($"<color=yellow>[TeamSnapshotSystem]</color> AdvisorSO '{snapshot.AdvisorId}' nao encontrado no AdvisorDatabase. Sem advisor para o oponente.");
                }
            }

            foreach (SnapshotUnit unit in snapshot.Units)
            {
                UnitStatsSO stats = ResolveUnitStats(unit.UnitStatsId);
                // A unit whose stats id can't be resolved is dropped on its own; the rest of the
                // army is still built.
                if (stats == null) continue;

                // Ints are cast straight back to enums. SpeciesId falls back to the stats asset's
                // species and the cosmetic to empty, and a non-positive multiplier becomes 1 (a
                // stored 0 reads as 1). IsBoss is set false, matching CollectCurrentUnits, which
                // never captures bosses.
                PlayerUnitData unitData = new PlayerUnitData(stats, new Vector3(unit.PosX, unit.PosY, unit.PosZ))
                {
                    Stage = (EvolutionStage)unit.Stage,
                    Element = (ElementType)unit.Element,
                    SpeciesId = unit.SpeciesId ?? stats.SpeciesId,
                    IsShiny = unit.IsShiny,
                    IsBoss = false,
                    EquippedCosmeticId = unit.EquippedCosmeticId ?? string.Empty,
                    CustomStatMultiplier = unit.CustomStatMultiplier > 0f ? unit.CustomStatMultiplier : 1f,
                    CustomScaleMultiplier = unit.CustomScaleMultiplier > 0f ? unit.CustomScaleMultiplier : 1f,
                    AbsorptionCount = unit.TotalAbsorptions,
                    AccumulatedPoints = new ElementalPoints
                    {
                        Fire = unit.PtsFire,
                        Water = unit.PtsWater,
                        Wood = unit.PtsWood,
                        Metal = unit.PtsMetal,
                        Earth = unit.PtsEarth
                    }
                };

                opponentData.AddUnit(unitData);
            }

            // An army with no units returns null instead of an empty PlayerData, matching the
            // other null results callers already handle.
            if (opponentData.ArmySize == 0)
            {
                Debug.LogWarning($"<color=yellow>[TeamSnapshotSystem]</color> Snapshot '{snapshot.PlayerName}' nao possui unidades validas. Retornando null para acionar fallback IA.");
                return null;
            }

            Debug.Log($"<color=cyan>[TeamSnapshotSystem]</color> Snapshot '{snapshot.PlayerName}' convertido — {opponentData.ArmySize} unidades, Advisor={snapshot.AdvisorId ?? "nenhum"}");
            return opponentData;
        }

        /// <summary>
        /// Looks up a stats asset through RunRestoreManager using the name stored at capture.
        /// Returns null when the id is empty (without a warning), when the manager is absent, or
        /// when it finds nothing.
        /// </summary>
        private UnitStatsSO ResolveUnitStats(string unitStatsId)
        {
            if (string.IsNullOrEmpty(unitStatsId)) return null;

            if (RunRestoreManager.Instance != null)
            {
                UnitStatsSO fromRoster = RunRestoreManager.Instance.ResolveUnitStats(unitStatsId);
                if (fromRoster != null) return fromRoster;
            }

            Debug.LogWarning($"<color=yellow>[TeamSnapshotSystem]</color> Nao foi possivel resolver UnitStatsSO '{unitStatsId}'. Unidade sera ignorada no snapshot.");
            return null;
        }

        /// <summary>
        /// Returns an empty list, never null, when UnitResetManager is missing or gives no army.
        /// Entries without stats and boss units are skipped.
        /// </summary>
        private List<SnapshotUnit> CollectCurrentUnits()
        {
            List<SnapshotUnit> result = new List<SnapshotUnit>();

            List<PlayerUnitData> army = UnitResetManager.Instance?.CollectPlayerArmy();
            if (army == null) return result;

            foreach (PlayerUnitData unit in army)
            {
                if (unit?.Stats == null) continue;
                if (unit.IsBoss) continue;

                result.Add(new SnapshotUnit
                {
                    UnitStatsId = unit.Stats.name,
                    SpeciesId = unit.SpeciesId,
                    PosX = unit.Position.x,
                    PosY = unit.Position.y,
                    PosZ = unit.Position.z,
                    Stage = (int)unit.Stage,
                    Element = (int)unit.Element,
                    TotalAbsorptions = unit.AbsorptionCount,
                    PtsFire = unit.AccumulatedPoints.Fire,
                    PtsWater = unit.AccumulatedPoints.Water,
                    PtsWood = unit.AccumulatedPoints.Wood,
                    PtsMetal = unit.AccumulatedPoints.Metal,
                    PtsEarth = unit.AccumulatedPoints.Earth,
                    IsShiny = unit.IsShiny,
                    IsBoss = false,
                    EquippedCosmeticId = unit.EquippedCosmeticId,
                    CustomStatMultiplier = unit.CustomStatMultiplier > 0f ? unit.CustomStatMultiplier : 1f,
                    CustomScaleMultiplier = unit.CustomScaleMultiplier > 0f ? unit.CustomScaleMultiplier : 1f
                });
            }

            return result;
        }

        /// <summary>
        /// Call this between runs so an opponent id from the previous run isn't still reported
        /// through CurrentOpponentSnapshotId.
        /// </summary>
        public void ResetForNewRun()
        {
            _lastCapturedSnapshot = null;
            _currentOpponentSnapshotId = null;
        }
    }
}
