/*
 * Tracks player units in the Mega evolution stage and runs their round-limited lifetime. A lazily
 * created singleton keeps a list of active Megas, fed by RegisterMega and refreshed by
 * SyncActiveMegasFromBoard, which scans bench slots and battle units. At each setup phase
 * ProcessMegaTimersOnSetupPhase re-syncs, then shows a countdown for each Mega or starts a
 * coroutine that breaks an expired Mega back into its stored constituent snapshots. The first
 * constituent takes over the Mega's own body or slot, and the rest go to free bench slots or,
 * failing that, to the hand. CanEvolveMega and CanAIEvolveMega apply the per-team cap from the
 * config asset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Interaction;
using Forge.Core.Systems.Bench;
using Forge.Core.Enums;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Execution order -50 runs this Awake before default-order scripts, so the singleton is
    /// claimed before they use Instance.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class MegaTimerSystem : MonoBehaviour
    {
        /// <summary>
        /// Shared by Instance, Awake and OnDestroy; only Awake and the getter set it to a live
        /// component.
        /// </summary>
        private static MegaTimerSystem _instance;

        [Header("🔧 CONFIGURAÇÃO")]
        [Tooltip("Arraste o MegaEvolutionConfigSO aqui.")]
        [SerializeField] private MegaEvolutionConfigSO _config;
        
        /// <summary>
        /// Returns the cached instance, else the first one found in the scene, else a new
        /// GameObject carrying the component, so callers never get null while a scene is loaded.
        /// </summary>
        public static MegaTimerSystem Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<MegaTimerSystem>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("MegaTimerSystem");
                        _instance = go.AddComponent<MegaTimerSystem>();
                    }
                }
                return _instance;
            }
            private set => _instance = value;
        }

        /// <summary>
        /// An empty serialized field falls back to two Resources paths in turn; it can still end up
        /// null, so callers default the Mega cap to 1.
        /// </summary>
        public MegaEvolutionConfigSO Config
        {
            get
            {
                if (_config == null)
                {
                    _config = Resources.Load<MegaEvolutionConfigSO>("MegaEvolutionConfig");
                    if (_config == null)
                    {
                        _config = Resources.Load<MegaEvolutionConfigSO>("Config/MegaEvolutionConfig");
                    }
                }
                return _config;
            }
            set => _config = value;
        }

        /// <summary>
        /// Can hold stale entries (destroyed, absorbed or no longer Mega) until
        /// SyncActiveMegasFromBoard prunes them.
        /// </summary>
        private readonly List<UnitEntity> _activeMegas = new List<UnitEntity>();
        
        public event Action<UnitEntity> OnMegaRegistered;
        public event Action<UnitEntity> OnMegaExpired;
        public event Action<UnitEntity, int> OnMegaCountdownTick;
        public event Action<Team> OnMegaLimitReached;
        
        /// <summary>
        /// A second instance destroys its whole GameObject, so the first registered instance wins.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
        }

        /// <summary>
        /// The check stops a destroyed duplicate from clearing the live instance's reference.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
        
        /// <summary>
        /// Varre o tabuleiro de Boards e o campo de batalha em busca de TODOS os Megas ativos não registrados.
        /// Garante sincronização fiel da quantidade, cooldown e contadores, mesmo se a dana lógica não emitiu o evento.
        /// </summary>
        public void SyncActiveMegasFromBoard()
        {
            // Unity's overloaded null check also drops destroyed entities here, not only true
            // nulls.
            _activeMegas.RemoveAll(m => m == null || m.WasAbsorbed || m.CurrentStage != EvolutionStage.Mega);

            // With no GameLoopManager the round falls back to 0 for any timer started below.
            int currentRound = GameLoopManager.Instance?.CurrentWave ?? 0;

            SlotManager sm = SlotManager.Instance;
            if (sm != null)
            {
                foreach (BenchSlot slot in sm.GetAllSlots())
                {
                    if (slot == null || !slot.IsOccupied || slot.Occupant == null) continue;
                    UnitEntity entity = slot.Occupant.UnitEntity;
                    if (entity != null && !entity.WasAbsorbed && entity.CurrentStage == EvolutionStage.Mega)
                    {
                        // A negative activation round means the timer was never started; starting
                        // it here with an empty constituent list leaves nothing to restore when
                        // this Mega expires.
                        if (entity.EvolutionData != null && entity.EvolutionData.MegaActivatedAtRound < 0)
                        {
                            entity.EvolutionData.InitializeMegaTimer(currentRound, new List<MegaConstituentSnapshot>());
                        }
                        // Discovered Megas are added silently: unlike RegisterMega, no
                        // OnMegaRegistered event or music call is raised.
                        if (!_activeMegas.Contains(entity))
                        {
                            _activeMegas.Add(entity);
                            Log($"SyncActiveMegasFromBoard: Mega descoberto e sincronizado no slot {slot.SlotId}: {entity.name}");
                        }
                    }
                }
            }

            // Battle units are filtered to Team.Player; the bench scan above does not filter by
            // team.
            if (BattleManager.Instance != null)
            {
                foreach (UnitEntity entity in BattleManager.Instance.GetAllUnits())
                {
                    if (entity == null || entity.Team != Team.Player || entity.WasAbsorbed) continue;
                    if (entity.CurrentStage == EvolutionStage.Mega)
                    {
                        if (entity.EvolutionData != null && entity.EvolutionData.MegaActivatedAtRound < 0)
                        {
                            entity.EvolutionData.InitializeMegaTimer(currentRound, new List<MegaConstituentSnapshot>());
                        }
                        if (!_activeMegas.Contains(entity))
                        {
                            _activeMegas.Add(entity);
                            Log($"SyncActiveMegasFromBoard: Mega descoberto e sincronizado no campo: {entity.name}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null and duplicate registrations are ignored, so the event and music call fire once per
        /// tracked Mega.
        /// </summary>
        public void RegisterMega(UnitEntity mega)
        {
            if (mega == null || _activeMegas.Contains(mega)) return;
            
            _activeMegas.Add(mega);
            OnMegaRegistered?.Invoke(mega);
            
            MegaMusicController.Instance?.OnMegaActivated();
            
            Log($"Mega registrado: {mega.name} (total ativos: {_activeMegas.Count})");
        }

        /// <summary>
        /// The music stop call fires only when a removal actually happened and left the list empty.
        /// </summary>
        public void UnregisterMega(UnitEntity mega)
        {
            if (mega == null) return;
            
            if (_activeMegas.Remove(mega))
            {
                Log($"Mega removido do rastreamento: {mega.name}");
                
                if (_activeMegas.Count == 0)
                {
                    MegaMusicController.Instance?.OnLastMegaRemoved();
                }
            }
        }

        /// <summary>
        /// Counts across bench, battle and the tracked list, and fires OnMegaLimitReached on every
        /// failed check. Example: cap 1 with one Mega on the bench gives 1 &lt; 1, false, and the
        /// event fires.
        /// </summary>
        public bool CanEvolveMega(Team team)
        {
            int maxMegas = Config != null ? Config.MaxMegasPerTeam : 1;
            int currentCount = CountActiveMegasForTeam(team);
            bool canEvolve = currentCount < maxMegas;
            
            if (!canEvolve)
            {
                OnMegaLimitReached?.Invoke(team);
                Log($"CanEvolveMega({team}): Limite de Megas atingido! (Atuais: {currentCount}, Máx: {maxMegas})");
            }
            
            return canEvolve;
        }
        
        /// <summary>
        /// A null player is allowed to evolve; the count comes from the player's Army data, and a
        /// failed check reports Team.Enemy.
        /// </summary>
        public bool CanAIEvolveMega(Forge.Core.Systems.Lobby.PlayerData player)
        {
            if (player == null) return true;
            
            int maxMegas = Config != null ? Config.MaxMegasPerTeam : 1;
            int currentCount = player.Army.Count((Forge.Core.Systems.Lobby.PlayerUnitData u) => u.Stage == EvolutionStage.Mega);
            
            bool canEvolve = currentCount < maxMegas;
            if (!canEvolve) OnMegaLimitReached?.Invoke(Team.Enemy);
            return canEvolve;
        }

        /// <summary>
        /// Runs once per setup phase with the round number that the timers compare against.
        /// </summary>
        public void ProcessMegaTimersOnSetupPhase(int currentRound)
        {
            SyncActiveMegasFromBoard();
            
            Log($"Processando {_activeMegas.Count} Megas ativos no Round {currentRound}");
            
            // The copy is required: StartCoroutine runs ExpireMegaSequence up to its first yield
            // at once, and that part removes the Mega from _activeMegas, which would break a
            // foreach over the live list.
            List<UnitEntity> megasToProcess = new List<UnitEntity>(_activeMegas);
            
            foreach (UnitEntity mega in megasToProcess)
            {
                if (mega == null || mega.EvolutionData == null) continue;

                int roundsRemaining = mega.EvolutionData.MegaRoundsRemaining(currentRound);

                if (mega.EvolutionData.IsMegaExpired(currentRound))
                {
                    StartCoroutine(ExpireMegaSequence(mega));
                }
                else
                {
                    EmitCountdownFeedback(mega, roundsRemaining);
                    OnMegaCountdownTick?.Invoke(mega, roundsRemaining);
                }
            }
        }
        
        /// <summary>
        /// Removes the Mega from tracking, plays the regression, waits, then restores the primary
        /// constituent and places the others.
        /// </summary>
        private IEnumerator ExpireMegaSequence(UnitEntity mega)
        {
            if (mega == null) yield break;

            Log($"Expirando Mega: {mega.name}");

            // Removed directly rather than through UnregisterMega, so the last-Mega music call is
            // not raised on expiry.
            _activeMegas.Remove(mega);

            // Copied before the wait so the loop below works on the constituents the Mega held
            // when it expired.
            List<MegaConstituentSnapshot> constituents = new List<MegaConstituentSnapshot>(mega.EvolutionData.MegaConstituents);

            Vector3 megaPos = mega.transform.position;
            // The slot is resolved before the wait: first the bench slot that holds the unit,
            // otherwise the slot closest to the Mega's position.
            UnitInteractionController interaction = mega.GetComponent<UnitInteractionController>();
            BenchSlot megaSlot = null;
            
            if (interaction != null && BenchManager.Instance != null)
                megaSlot = BenchManager.Instance.GetSlotForUnit(interaction);
            
            if (megaSlot == null && SlotManager.Instance != null)
                megaSlot = SlotManager.Instance.GetClosestSlot(megaPos);

            Forge.View.UI.FloatingTextManager.Instance?.SpawnMegaExpiredText(megaPos + Vector3.up * 2.5f);

            // Index 0 is the primary constituent; its stats drive the regression animation,
            // falling back to the Mega's own stats when there are no constituents.
            MegaConstituentSnapshot constituent0 = constituents.Count > 0 ? constituents[0] : null;
            UnitStatsSO displayStats = constituent0?.Stats != null ? constituent0.Stats : mega.Stats;

            mega.EvolutionHandler?.PlayRegressionAnimation(displayStats);

            // 1.4 seconds gives the regression animation time to play before the entity is
            // changed.
            yield return new WaitForSeconds(1.4f);

            // If the Mega survived the wait it is turned back into the primary in place; if it
            // died or was destroyed, the primary is spawned fresh on the Mega's slot instead.
            if (mega != null && !mega.IsDead)
            {
                mega.EvolutionData?.ClearMegaTimer();
                mega.EvolutionData.HasPendingDeathPenalty = false; // Limpa pending penalty do estado transitório
                
                if (constituent0 != null)
                {
                    ApplySnapshotToEntity(mega, constituent0);
                    Log($"Constituinte primário regressado com perfeição no slot do Mega: {constituent0.Stats.UnitName}");
                }
            }
            else
            {
                if (constituent0 != null && megaSlot != null)
                {
                    SpawnConstituentOnSlot(constituent0, megaSlot);
                }
            }

            // Seeding the set with the Mega's slot keeps secondary constituents off it. Example:
            // with three constituents and one free slot, index 1 takes that slot and index 2 goes
            // to the hand.
            HashSet<BenchSlot> assignedSlots = new HashSet<BenchSlot>();
            if (megaSlot != null) assignedSlots.Add(megaSlot);

            for (int i = 1; i < constituents.Count; i++)
            {
                MegaConstituentSnapshot snapshot = constituents[i];
                if (snapshot?.Stats == null) continue;

                BenchSlot targetSlot = FindAvailableSlotExcluding(assignedSlots);
                if (targetSlot != null)
                {
                    assignedSlots.Add(targetSlot);
                    SpawnConstituentOnSlot(snapshot, targetSlot);
                }
                else
                {
                    ReturnConstituentToHand(snapshot);
                }
            }

            // Raised even when the Mega was destroyed during the wait, so handlers can receive a
            // destroyed reference.
            OnMegaExpired?.Invoke(mega);
            Log($"Mega expirado. {constituents.Count} constituinte(s) processados.");
        }
        
        /// <summary>
        /// Copies a snapshot onto an entity. Gold, shiny, cosmetic and traits are only written when
        /// the snapshot holds a positive, true or non-empty value, so the entity otherwise keeps
        /// its current ones.
        /// </summary>
        private void ApplySnapshotToEntity(UnitEntity entity, MegaConstituentSnapshot snapshot)
        {
            if (entity == null || snapshot == null) return;

            if (snapshot.GoldInvested > 0)
            {
                entity.SetGoldInvested(snapshot.GoldInvested);
            }
            
            if (entity.EvolutionData != null)
            {
                entity.EvolutionData.BondLevel = snapshot.BondLevel;
                entity.EvolutionData.LastBondIncrementWave = snapshot.LastBondIncrementWave;
                // SpeciesId precisa ser copiado antes do restore de estado para que
                // acumule pontos no campo certo (rota de dois estágios).
                entity.EvolutionData.SpeciesId = snapshot.SpeciesId;
                if (snapshot.EvolutionHistoryStatsIds != null)
                {
                    entity.EvolutionData.EvolutionHistoryStatsIds =
                        new List<string>(snapshot.EvolutionHistoryStatsIds);
                }
            }
            
            // Scale and stat multipliers are always overwritten, and the visual scale refresh at
            // the end picks up the new scale at once.
            entity.CustomScaleMultiplier = snapshot.CustomScaleMultiplier;
            entity.CustomStatMultiplier = snapshot.CustomStatMultiplier;
            
            if (snapshot.IsShiny)
            {
                entity.SetShiny(true);
            }
            
            if (!string.IsNullOrEmpty(snapshot.EquippedCosmeticId))
            {
                entity.SetCosmeticId(snapshot.EquippedCosmeticId);
            }
            
            // Points and absorptions are restored after SpeciesId and the history are set,
            // matching the ordering rule noted above.
            entity.RestoreEvolutionState(snapshot.AccumulatedPoints, snapshot.TotalAbsorptions);
            
            if (snapshot.TraitIds != null && snapshot.TraitIds.Count > 0)
            {
                entity.SetTraitsById(snapshot.TraitIds);
            }

            var visualController = entity.GetComponentInChildren<Forge.View.Animation.UnitVisualController>();
            if (visualController != null)
            {
                visualController.RefreshVisualScaleImmediate();
            }
        }
        
        /// <summary>
        /// Spawns the constituent's stats on a slot and applies the snapshot twice: once now and
        /// once when the entity reports initialization, so the values set here are applied again
        /// after initialization runs.
        /// </summary>
        private void SpawnConstituentOnSlot(MegaConstituentSnapshot snapshot, BenchSlot slot)
        {
            if (snapshot?.Stats == null || slot == null) return;

            UnitSpawner spawner = UnitSpawner.Instance;
            // Without a UnitSpawner the constituent is dropped silently, and it is not sent to the
            // hand either.
            if (spawner == null) return;

            UnitInteractionController unit = spawner.SpawnUnitOnSlot(snapshot.Stats, slot);
            if (unit != null)
            {
                UnitEntity entity = unit.GetComponent<UnitEntity>();
                if (entity != null)
                {
                    ApplySnapshotToEntity(entity, snapshot);
                    
                    // Declared as null first so the lambda can refer to itself and unsubscribe,
                    // making the second apply run exactly once.
                    System.Action onInit = null;
                    onInit = () =>
                    {
                        entity.OnInitialized -= onInit;
                        ApplySnapshotToEntity(entity, snapshot);
                    };
                    entity.OnInitialized += onInit;
                }
                Log($"Constituinte reconstitído no slot {slot.SlotId}: {snapshot.Stats.UnitName}");
            }
        }
        
        /// <summary>
        /// Used when no bench slot is free; the constituent becomes a hand card carrying its full
        /// saved state.
        /// </summary>
        private void ReturnConstituentToHand(MegaConstituentSnapshot snapshot)
        {
            if (snapshot?.Stats == null) return;
            
            Forge.View.UI.PlayerHandController handController = Forge.View.UI.PlayerHandController.Instance;
            if (handController == null) return;

            // Stats are identified by asset name, and the list fields are copied so the card does
            // not share lists with the snapshot.
            SavedUnit savedUnit = new SavedUnit
            {
                UnitStatsId = snapshot.Stats.name,
                EvolutionStage = (int)snapshot.Stats.EvolutionStage,
                ElementType = (int)snapshot.Stats.Element,
                SpeciesId = snapshot.SpeciesId,
                IsShiny = snapshot.IsShiny,
                GoldInvested = snapshot.GoldInvested,
                PointsFire = snapshot.AccumulatedPoints.Fire,
                PointsWater = snapshot.AccumulatedPoints.Water,
                PointsWood = snapshot.AccumulatedPoints.Wood,
                PointsMetal = snapshot.AccumulatedPoints.Metal,
                PointsEarth = snapshot.AccumulatedPoints.Earth,
                TotalAbsorptions = snapshot.TotalAbsorptions,
                BondLevel = snapshot.BondLevel,
                LastBondIncrementWave = snapshot.LastBondIncrementWave,
                EvolutionHistoryStatsIds = snapshot.EvolutionHistoryStatsIds != null ? new List<string>(snapshot.EvolutionHistoryStatsIds) : new List<string>(),
                TraitIds = snapshot.TraitIds != null ? new List<string>(snapshot.TraitIds) : new List<string>()
            };

            // On success the hand-changed event carries the new card count; on failure the error
            // is logged whatever the debug setting.
            if (handController.AddCardToHand(
                snapshot.Stats, 
                snapshot.IsShiny, 
                savedUnit, 
                true,
                true,   // bypass hand limit
                false,
                ElementType.None
            ))
            {
                Forge.Core.Systems.Events.BattleEventBus.Instance?.TriggerPlayerHandChanged(handController.CardCount);
                Log($"Constituinte devolvido à mão com perfeição (bypass hand limit): {snapshot.Stats.UnitName}");
            }
            else
            {
                LogError($"Falha ao adicionar constituinte à mão: {snapshot.Stats.UnitName}");
            }
        }
        
        /// <summary>
        /// Returns the first entry, in GetUnlockedSlots order, that is unoccupied, unlocked,
        /// available and not excluded, or null when there is none or no SlotManager.
        /// </summary>
        private BenchSlot FindAvailableSlotExcluding(HashSet<BenchSlot> excludedSlots)
        {
            SlotManager sm = SlotManager.Instance;
            if (sm == null) return null;

            return sm.GetUnlockedSlots().FirstOrDefault(s =>
                s != null && !s.IsOccupied && !s.IsLocked && s.IsAvailable(null) && 
                (excludedSlots == null || !excludedSlots.Contains(s))
            );
        }

        /// <summary>
        /// Only the player team is counted; every other team returns 0.
        /// </summary>
        public int CountActiveMegasForTeam(Team team)
        {
            switch (team)
            {
                case Team.Player:
                    int count = 0;
                    // The set removes duplicates across the three sources. Example: a Mega on the
                    // bench that is also in _activeMegas counts once.
                    HashSet<UnitEntity> countedMegas = new HashSet<UnitEntity>();
                    
                    if (SlotManager.Instance != null)
                    {
                        List<UnitInteractionController> slotUnits = SlotManager.Instance.GetAllUnits();
                        if (slotUnits != null)
                        {
                            foreach (UnitInteractionController uic in slotUnits)
                            {
                                if (uic == null) continue;
                                UnitEntity entity = uic.GetComponent<UnitEntity>();
                                // Unlike the sync scan, dead units are excluded here, so a dead
                                // Mega does not use up the cap.
                                if (entity != null && !entity.IsDead && !entity.WasAbsorbed && 
                                    entity.CurrentStage == EvolutionStage.Mega)
                                {
                                    if (countedMegas.Add(entity)) count++;
                                }
                            }
                        }
                    }

                    if (BattleManager.Instance != null)
                    {
                        List<UnitEntity> battleUnits = BattleManager.Instance.GetAllUnits();
                        if (battleUnits != null)
                        {
                            foreach (UnitEntity unit in battleUnits)
                            {
                                if (unit == null || unit.Team != Team.Player) continue;
                                if (!unit.IsDead && !unit.WasAbsorbed && 
                                    unit.CurrentStage == EvolutionStage.Mega)
                                {
                                    if (countedMegas.Add(unit)) count++;
                                }
                            }
                        }
                    }
                    
                    // Tracked Megas that are on no slot and in no battle list are still counted if
                    // they are alive and still Mega.
                    foreach (UnitEntity mega in _activeMegas)
                    {
                        if (mega == null || mega.IsDead || mega.WasAbsorbed) continue;
                        if (mega.Team == Team.Player && 
                            mega.CurrentStage == EvolutionStage.Mega)
                        {
                            if (countedMegas.Add(mega)) count++;
                        }
                    }
                    
                    return count;
                default:
                    return 0;
            }
        }

        private void EmitCountdownFeedback(UnitEntity mega, int roundsRemaining)
        {
            if (mega == null) return;

            // The countdown text sits 2.5 units above the Mega, the same offset as the expiry
            // text.
            Vector3 alertPos = mega.transform.position + Vector3.up * 2.5f;
            Forge.View.UI.FloatingTextManager.Instance?.SpawnMegaCountdownText(alertPos, roundsRemaining);
        }
        
        /// <summary>
        /// Reads the field rather than Config, so logging never triggers a Resources load and stays
        /// silent while no config is assigned.
        /// </summary>
        private void Log(string msg)
        {
            if (_config != null && _config.ShowDebugLogs)
            {
                Debug.Log($"<color=#FF9900>[MegaTimerSystem]</color> {msg}");
            }
        }
        
        /// <summary>
        /// Errors are always logged, with no debug flag check.
        /// </summary>
        private void LogError(string msg) => Debug.LogError($"<color=#FF3300>[MegaTimerSystem]</color> {msg}");
    }
}
