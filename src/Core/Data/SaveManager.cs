/*
 * Keeps one profile and its in-progress run in memory per chosen slot and mirrors them to JSON
 * files, plus one ranked cache shared by every slot. Profile calls (create, load, delete, preview)
 * set or read CurrentProfile and CurrentRun. SaveCurrentRun pulls live state from whichever scene
 * singletons exist, but only in phases where the board is at rest. Every write goes through
 * WriteJson and every read through ReadJson, which log failures and never throw. Play time
 * accumulates each frame and reaches disk on the next profile write, including one at application
 * quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Forge.Core.Data;
using Forge.Core.Enums;
using Forge.Core.Logic;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Systems.Lobby;
using Forge.View.UI;

namespace Forge.Core.Systems
{
    /// <summary>
    /// Persistência local em JSON (JsonUtility) dentro de Application.persistentDataPath/Saves:
    /// - profile_{slot}.json → ProfileSaveData (progresso permanente do perfil);
    /// - run_{slot}.json     → RunSaveData (run em andamento do perfil, para "Continuar");
    /// - ranked_global.json  → RankedGlobalSaveData (cache global da ranqueada, comum a todos os perfis).
    ///
    /// O perfil ativo é escolhido no menu (ProfilePanel → CreateNewProfile / LoadProfile).
    /// SaveCurrentRun coleta o estado da partida dos sistemas que oferecem snapshot
    /// (GameLoopManager, CurrencyManager, ShopManager, PlayerHandController, SlotManager,
    /// LobbyManager, AdvisorManager, HonorRunStats/HonorSystem, RelicManager, OracleManager).
    ///
    /// Singleton persistente (DontDestroyOnLoad): a primeira cena (menu) deve conter um.
    /// </summary>
    public class SaveManager : MonoBehaviour
    {
        public static SaveManager Instance { get; private set; }

        [Header("═══ ARQUIVOS ═══")]
        [Tooltip("Pasta dentro de Application.persistentDataPath")]
        [SerializeField] private string _saveFolder = "Saves";
        [SerializeField] private bool _prettyPrint = true;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string LOG_PREFIX = "<color=#7FFF00>[SaveManager]</color>";
        private const string RANKED_GLOBAL_FILE = "ranked_global.json";

        /// <summary>
        /// Guards _rankedCache and the ranked file write, so concurrent LoadGlobalRankedData and
        /// SaveGlobalRankedData calls agree on a single cache object.
        /// </summary>
        private readonly object _rankedLock = new object();
        private RankedGlobalSaveData _rankedCache;

        // ═══════════════════════════════════════════════════════════
        // ESTADO
        // ═══════════════════════════════════════════════════════════

        /// <summary>Perfil carregado (null até o jogador escolher um slot).</summary>
        public ProfileSaveData CurrentProfile { get; private set; }

        /// <summary>Run do perfil carregado (nunca null enquanto há perfil; IsRunActive indica run em andamento).</summary>
        public RunSaveData CurrentRun { get; private set; }

        /// <summary>Perfil criado ou carregado.</summary>
        public event Action OnProfileLoaded;

        /// <summary>Save automático/visível concluído (indicador de autosave).</summary>
        public event Action OnAutoSaveTriggered;

        // Calculado no Awake: persistentDataPath só pode ser lido na main thread
        // (LoadGlobalRankedData também é chamado pelos serviços online).
        private string _saveDirectory;

        /// <summary>
        /// Normally filled by Awake and rebuilt only if empty. The directory is created on every
        /// access, so a folder deleted at runtime is recreated before the next read or write.
        /// </summary>
        private string SaveDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(_saveDirectory))
                    _saveDirectory = Path.Combine(Application.persistentDataPath, _saveFolder);
                if (!Directory.Exists(_saveDirectory)) Directory.CreateDirectory(_saveDirectory);
                return _saveDirectory;
            }
        }

        /// <summary>
        /// The slot number is embedded in the file name: slot 2 maps to profile_2.json and
        /// run_2.json.
        /// </summary>
        private string ProfilePath(int slot) => Path.Combine(SaveDirectory, $"profile_{slot}.json");
        private string RunPath(int slot) => Path.Combine(SaveDirectory, $"run_{slot}.json");
        private string RankedGlobalPath => Path.Combine(SaveDirectory, RANKED_GLOBAL_FILE);

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            // A second SaveManager, for example from reloading the menu scene, destroys itself so
            // the persistent one keeps its loaded profile.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // DontDestroyOnLoad only works on root GameObjects, so the object is detached from any
            // parent first.
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            _saveDirectory = Path.Combine(Application.persistentDataPath, _saveFolder);
            // Removed again in OnDestroy, and only by the registered instance, so a destroyed
            // duplicate never touches the handler.
            Application.quitting += HandleApplicationQuitting;
        }

        private void Update()
        {
            // Tempo total de jogo do perfil (gravado no próximo save)
            if (CurrentProfile != null)
            {
                // Unscaled time keeps counting while timeScale is 0, for example when paused. The
                // total lives only in memory until something calls WriteProfile.
                CurrentProfile.TotalPlayTime += Time.unscaledDeltaTime;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Application.quitting -= HandleApplicationQuitting;
                Instance = null;
            }
        }

        private void HandleApplicationQuitting()
        {
            // Só o perfil (tempo de jogo); a run é salva por quem sai dela (QuitConfirmUI, autosave)
            if (CurrentProfile != null) WriteProfile();
        }

        // ═══════════════════════════════════════════════════════════
        // PERFIL
        // ═══════════════════════════════════════════════════════════

        /// <summary>Cria um perfil novo no slot (apaga perfil e run anteriores do slot) e o torna ativo.</summary>
        public void CreateNewProfile(int slot, string iconId)
        {
            // Only the run file is deleted here. The old profile file has the same path and is
            // overwritten by WriteProfile below.
            DeleteFile(RunPath(slot));

            CurrentProfile = new ProfileSaveData(slot)
            {
                ProfileIconId = iconId ?? string.Empty
            };
            // An empty run keeps CurrentRun non-null whenever a profile is loaded; HasActiveRun is
            // false because IsRunActive starts unset.
            CurrentRun = new RunSaveData();

            WriteProfile();
            Log($"Perfil novo criado no slot {slot}.");

            OnProfileLoaded?.Invoke();
        }

        /// <summary>Carrega o perfil do slot e a run salva dele (se houver) e o torna ativo. False se um perfil ilegível não pôde ser copiado: nada muda.</summary>
        public bool LoadProfile(int slot)
        {
            // ReadJson returns null both for a missing file and for one that fails to parse.
            var profile = ReadJson<ProfileSaveData>(ProfilePath(slot));
            if (profile == null)
            {
                string existingPath = ProfilePath(slot);
                // An existing but unreadable file is copied to ".corrupt" before WriteProfile
                // below overwrites it with a fresh profile. If the copy throws, loading stops with
                // no state changed, so the unreadable data is not replaced.
                if (File.Exists(existingPath))
                {
                    try
                    {
                        File.Copy(existingPath, existingPath + ".corrupt", true);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"{LOG_PREFIX} Perfil do slot {slot} ilegível e sem cópia ({e.Message}). Carregamento cancelado.");
                        return false;
                    }
                }
                Debug.LogWarning($"{LOG_PREFIX} Slot {slot} sem perfil salvo. Criando perfil novo.");
                profile = new ProfileSaveData(slot);
            }

            // The slot is forced to the one the file was read from, so later writes go back to the
            // same path even if the stored slot differs.
            profile.ProfileSlot = slot;
            Sanitize(profile);
            CurrentProfile = profile;

            // A missing or unreadable run file yields an empty, inactive run instead of failing
            // the load.
            CurrentRun = ReadJson<RunSaveData>(RunPath(slot)) ?? new RunSaveData();
            Sanitize(CurrentRun);

            // Writing right away puts a fresh profile on disk for an empty slot and stores the
            // sanitized version of an old one.
            WriteProfile();
            Log($"Perfil do slot {slot} carregado ({profile.PlayerName}). Run ativa: {CurrentRun.IsRunActive}.");

            OnProfileLoaded?.Invoke();
            return true;
        }

        /// <summary>Apaga perfil e run do slot. Se for o perfil ativo, nenhum perfil fica carregado.</summary>
        public void DeleteProfile(int slot)
        {
            DeleteFile(ProfilePath(slot));
            DeleteFile(RunPath(slot));

            // Deleting another slot leaves the active profile untouched; deleting the active one
            // leaves both CurrentProfile and CurrentRun null.
            if (CurrentProfile != null && CurrentProfile.ProfileSlot == slot)
            {
                CurrentProfile = null;
                CurrentRun = null;
            }

            Log($"Slot {slot} apagado.");
        }

        /// <summary>Dados do perfil do slot sem carregá-lo (null = slot vazio).</summary>
        public ProfileSaveData GetProfilePreview(int slot)
        {
            // For the active slot this returns the live object, which includes play time not yet
            // written and shares the same reference.
            if (CurrentProfile != null && CurrentProfile.ProfileSlot == slot)
                return CurrentProfile;

            var profile = ReadJson<ProfileSaveData>(ProfilePath(slot));
            if (profile != null) Sanitize(profile);
            return profile;
        }

        /// <summary>Run salva do slot sem carregá-la (null = nenhuma run em andamento).</summary>
        public RunSaveData GetRunPreview(int slot)
        {
            // The active slot answers from memory, so a run saved during this session is reported
            // even before its file exists.
            if (CurrentProfile != null && CurrentProfile.ProfileSlot == slot && CurrentRun != null)
                return CurrentRun.IsRunActive ? CurrentRun : null;

            // A run file whose IsRunActive is false is treated the same as no run at all.
            var run = ReadJson<RunSaveData>(RunPath(slot));
            return run != null && run.IsRunActive ? run : null;
        }

        /// <summary>Grava o perfil ativo e mostra o indicador de save.</summary>
        public void SaveProfile()
        {
            SaveProfile(true);
        }

        /// <summary>Grava o perfil ativo. <paramref name="showIndicator"/> = false: save silencioso.</summary>
        public void SaveProfile(bool showIndicator)
        {
            if (CurrentProfile == null)
            {
                Debug.LogWarning($"{LOG_PREFIX} SaveProfile sem perfil carregado. Ignorando.");
                return;
            }

            WriteProfile();

            if (showIndicator) OnAutoSaveTriggered?.Invoke();
        }

        /// <summary>Ouro permanente do perfil (recompensas de colocação, quests).</summary>
        public void AddPersistentGold(int amount)
        {
            // A zero amount returns before any write.
            if (CurrentProfile == null || amount == 0) return;

            // Clamped at zero: with 30 gold, an amount of -50 leaves 0 rather than -20.
            CurrentProfile.PersistentGold = Mathf.Max(0, CurrentProfile.PersistentGold + amount);
            WriteProfile();
            Log($"Ouro permanente {(amount > 0 ? "+" : "")}{amount} → {CurrentProfile.PersistentGold}.");
        }

        /// <summary>Registra a maior dificuldade liberada de um mapa de Honra (nunca diminui).</summary>
        public void UpdateLevelProgression(string levelId, int maxDifficultyUnlocked)
        {
            if (CurrentProfile == null || string.IsNullOrEmpty(levelId)) return;

            // Progress is looked up by level id, and null entries in the list are skipped.
            var progression = CurrentProfile.LevelProgressions.Find(p => p != null && p.LevelId == levelId);
            if (progression == null)
            {
                progression = new LevelProgressionData { LevelId = levelId, MaxDifficultyUnlocked = 0 };
                CurrentProfile.LevelProgressions.Add(progression);
            }

            // The value only rises. With 3 stored, a call with 2 keeps 3, but the profile is still
            // written.
            if (maxDifficultyUnlocked > progression.MaxDifficultyUnlocked)
            {
                progression.MaxDifficultyUnlocked = maxDifficultyUnlocked;
            }

            WriteProfile();
        }

        // ═══════════════════════════════════════════════════════════
        // RUN
        // ═══════════════════════════════════════════════════════════

        /// <summary>Há uma run em andamento salva para o perfil ativo.</summary>
        public bool HasActiveRun()
        {
            return CurrentProfile != null && CurrentRun != null && CurrentRun.IsRunActive;
        }

        /// <summary>
        /// Salva a run em andamento: coleta o estado dos sistemas presentes, marca a run como ativa
        /// e grava run + perfil. <paramref name="isAutoSave"/> = true mostra o indicador de autosave.
        /// Durante BattleIntro/Combat/Resolution o tabuleiro não está em repouso: só os dados
        /// escritos direto na run (quests, sinergias) são gravados, o resto fica do último repouso.
        /// </summary>
        public void SaveCurrentRun(bool isAutoSave)
        {
            if (CurrentProfile == null || CurrentRun == null)
            {
                Log("SaveCurrentRun sem perfil carregado. Ignorando.");
                return;
            }

            var loop = GameLoopManager.Instance;
            // Returning here leaves IsRunActive untouched, so a finished match is never marked as
            // continuable by this call.
            if (loop != null && loop.CurrentPhase == GamePhase.GameOver)
            {
                Log("Partida encerrada (GameOver): run não é salva.");
                return;
            }

            // With no GameLoopManager in the scene the phase is unknown, so state is gathered
            // anyway.
            if (loop == null || IsAtRest(loop.CurrentPhase))
            {
                GatherRunState(CurrentRun);
            }

            // Set even when gathering was skipped in a combat phase, so the file on disk is a
            // resumable run holding the last at-rest state.
            CurrentRun.IsRunActive = true;

            // The run is written before the profile, and each write logs its own failure without
            // stopping the other.
            WriteJson(RunPath(CurrentProfile.ProfileSlot), CurrentRun);
            WriteProfile();
            Log($"Run salva (wave {CurrentRun.CurrentWave}, fase {CurrentRun.CurrentPhase}){(isAutoSave ? " [autosave]" : "")}.");

            if (isAutoSave) OnAutoSaveTriggered?.Invoke();
        }

        /// <summary>Encerra/abandona a run: apaga o arquivo e começa uma run vazia.</summary>
        public void DeleteCurrentRun()
        {
            if (CurrentProfile != null)
            {
                DeleteFile(RunPath(CurrentProfile.ProfileSlot));
            }

            // With neither a profile nor a run loaded, CurrentRun stays null; otherwise an empty,
            // inactive run replaces it.
            if (CurrentRun != null || CurrentProfile != null)
            {
                CurrentRun = new RunSaveData();
            }

            Log("Run apagada.");
        }

        // ═══════════════════════════════════════════════════════════
        // RANKED (global)
        // ═══════════════════════════════════════════════════════════

        /// <summary>Dados globais da ranqueada (criados com valores padrão se ainda não existem).</summary>
        public RankedGlobalSaveData LoadGlobalRankedData()
        {
            // The file is read only once per session. Later calls return the same cached object,
            // so callers that edit it are editing the cache.
            lock (_rankedLock)
            {
                if (_rankedCache == null)
                {
                    _rankedCache = ReadJson<RankedGlobalSaveData>(RankedGlobalPath) ?? new RankedGlobalSaveData();
                    // A missing history list in an old file is replaced with an empty one, so
                    // callers can append to it without checking.
                    if (_rankedCache.RankedMatchHistory == null)
                        _rankedCache.RankedMatchHistory = new List<MatchHistoryEntry>();
                }
                return _rankedCache;
            }
        }

        public void SaveGlobalRankedData(RankedGlobalSaveData data)
        {
            if (data == null) return;

            lock (_rankedLock)
            {
                // The caller's object becomes the cache, and the write happens inside the lock so
                // no load can run between the two steps.
                _rankedCache = data;
                WriteJson(RankedGlobalPath, data);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // COLETA DO ESTADO DA RUN
        // ═══════════════════════════════════════════════════════════

        /// <summary>Fases em que tabuleiro, mão e economia estão estáveis.</summary>
        private static bool IsAtRest(GamePhase phase)
        {
            // GameOver is also excluded here, although SaveCurrentRun has already returned for it.
            return phase != GamePhase.BattleIntro
                && phase != GamePhase.Combat
                && phase != GamePhase.Resolution
                && phase != GamePhase.GameOver;
        }

        /// <summary>Copia para a run o estado dos sistemas presentes na cena; o que não existe fica como está.</summary>
        private void GatherRunState(RunSaveData run)
        {
            // ── Loop ──
            var loop = GameLoopManager.Instance;
            // Each block below runs only when its system exists. Fields for missing systems keep
            // whatever the run already held, from the last gather or from the loaded file.
            if (loop != null)
            {
                run.CurrentWave = loop.CurrentWave;
                run.CurrentPhase = loop.CurrentPhase;
            }

            // ── Economia ──
            var currency = CurrencyManager.Instance;
            if (currency != null)
            {
                if (run.Economy == null) run.Economy = new SavedEconomy();
                run.Economy.CurrentGold = currency.CurrentGold;
                run.Economy.WinStreak = currency.CurrentWinStreak;
                run.Economy.LossStreak = currency.CurrentLossStreak;
                run.Economy.LastIncomeWave = currency.LastIncomeWave;
            }

            // ── Loja ──
            if (ShopManager.Instance != null)
            {
                // A null snapshot becomes an empty list, so the run holds no stale shop slots.
                run.ShopSlots = ShopManager.Instance.GetShopSlotSnapshot() ?? new List<SavedShopSlot>();
            }

            // ── Mão ──
            if (PlayerHandController.Instance != null)
            {
                run.HandCards = PlayerHandController.Instance.GetHandSnapshot() ?? new List<SavedHandCard>();
            }

            // ── Banco / tabuleiro ──
            if (SlotManager.Instance != null)
            {
                run.UnlockedSlotCount = SlotManager.Instance.UnlockedSlotCount;
                // Board units are re-collected from scratch and replace the previous list.
                run.BenchUnits = CollectBoardUnits(SlotManager.Instance);
            }

            // ── Lobby (HP/ouro de jogador e bots) ──
            var lobby = LobbyManager.Instance;
            if (lobby != null && lobby.Players != null)
            {
                // The lobby list is rebuilt each time, skipping null players, and replaces the
                // saved list whole.
                var players = new List<SavedPlayer>();
                foreach (var player in lobby.Players)
                {
                    if (player == null) continue;
                    players.Add(new SavedPlayer
                    {
                        PlayerId = player.PlayerId,
                        PlayerName = player.PlayerName,
                        IsHuman = player.IsHuman,
                        CurrentHealth = player.CurrentHealth,
                        MaxHealth = player.MaxHealth,
                        Gold = player.Gold,
                        IsEliminated = player.IsEliminated,
                        EliminationOrder = player.EliminationOrder,
                        WinStreak = player.WinStreak,
                        LossStreak = player.LossStreak
                    });
                }
                run.LobbyPlayers = players;
            }

            // ── Conselheiro ──
            if (AdvisorManager.Instance != null)
            {
                var advisor = AdvisorManager.Instance.CurrentAdvisor;
                // AdvisorDatabaseSO.GetAdvisorById procura pelo nome do asset (ForceSetAdvisor)
                run.ActiveAdvisorId = advisor != null ? advisor.name : null;
            }
            if (AdvisorPassivesController.Instance != null)
            {
                // A missing passives controller leaves the previously saved stack count as it was.
                run.AdvisorStackCount = AdvisorPassivesController.Instance.EstrategistaStacks;
            }

            // ── Honra ──
            if (run.HonorStats == null) run.HonorStats = new SavedHonorStats();
            // HonorStats is created even without honor systems, so the fields below always have an
            // object to write into.
            if (HonorRunStats.Instance != null)
            {
                var stats = HonorRunStats.Instance;
                run.HonorStats.PlayTime = stats.PlayTime;
                run.HonorStats.TotalRoundsWon = stats.TotalRoundsWon;
                run.HonorStats.TotalRoundsLost = stats.TotalRoundsLost;
                run.HonorStats.TotalKills = stats.TotalKills;
                run.HonorStats.TotalDamageDealt = stats.TotalDamageDealt;
            }
            if (HonorSystem.Instance != null)
            {
                run.HonorStats.CurrentSeals = HonorSystem.Instance.CurrentSeals;
            }

            // ── Relíquias ──
            if (RelicManager.Instance != null && RelicManager.Instance.ActiveRelics != null)
            {
                // AcquiredRelicIds only ever grows: a relic gained and later lost stays in it.
                // ActiveRelicIds is rebuilt from what is active now.
                if (run.RelicData == null) run.RelicData = new SavedRelicData();
                if (run.RelicData.AcquiredRelicIds == null) run.RelicData.AcquiredRelicIds = new List<string>();
                var activeIds = new List<string>();
                foreach (var relic in RelicManager.Instance.ActiveRelics)
                {
                    if (relic == null || string.IsNullOrEmpty(relic.RelicId)) continue;
                    activeIds.Add(relic.RelicId);
                    if (!run.RelicData.AcquiredRelicIds.Contains(relic.RelicId))
                        run.RelicData.AcquiredRelicIds.Add(relic.RelicId);
                }
                run.RelicData.ActiveRelicIds = activeIds;
            }

            // ── Oráculo ──
            var oracle = OracleManager.Instance;
            if (oracle != null)
            {
                if (run.OracleData == null) run.OracleData = new SavedOracleData();
                run.OracleData.CurrentOracleId = oracle.CurrentOracle != null ? oracle.CurrentOracle.EventId : null;

                if (oracle.ActiveBlessings != null)
                {
                    // Blessings no longer active in the manager are dropped, because the new list
                    // contains only current ones.
                    var previous = run.OracleData.ActiveBlessings ?? new List<SavedBlessing>();
                    var blessings = new List<SavedBlessing>();
                    foreach (var active in oracle.ActiveBlessings)
                    {
                        if (active == null || active.Blessing == null) continue;
                        string id = active.Blessing.BlessingId;
                        // O gerenciador não expõe os combates restantes: mantém o valor já salvo,
                        // senão a duração inteira da bênção.
                        var saved = previous.Find(b => b != null && b.BlessingId == id);
                        blessings.Add(new SavedBlessing
                        {
                            BlessingId = id,
                            RemainingCombats = saved != null ? saved.RemainingCombats : active.Blessing.DurationInCombats
                        });
                    }
                    run.OracleData.ActiveBlessings = blessings;
                }
            }
        }

        /// <summary>Unidades do jogador nos slots do banco, no formato de PlayerHandController.AddUnitEntityToHand.</summary>
        private static List<SavedUnit> CollectBoardUnits(SlotManager slots)
        {
            var units = new List<SavedUnit>();
            // Skips null controllers, units without an entity or stats, and anything not on the
            // player team.
            foreach (var controller in slots.GetAllUnits())
            {
                if (controller == null) continue;
                UnitEntity unit = controller.UnitEntity;
                if (unit == null || unit.Stats == null || unit.Team != Team.Player) continue;

                // The world position is split into three floats for the serialized record.
                Vector3 pos = unit.transform.position;
                var saved = new SavedUnit
                {
                    UnitStatsId = unit.Stats.name,
                    PosX = pos.x,
                    PosY = pos.y,
                    PosZ = pos.z,
                    EvolutionStage = (int)unit.CurrentStage,
                    ElementType = (int)unit.Element,
                    SpeciesId = unit.SpeciesId,
                    IsShiny = unit.IsShiny,
                    GoldInvested = unit.GoldInvested,
                    LastRoundDamageDealt = unit.LastRoundDamageDealt,
                    ParticipatedInLastRound = unit.ParticipatedInLastRound
                };

                // The five elemental totals are flattened into separate fields; units without
                // evolution data keep the record's defaults.
                var evolution = unit.EvolutionData;
                if (evolution != null)
                {
                    saved.PointsFire = evolution.Points.Fire;
                    saved.PointsWater = evolution.Points.Water;
                    saved.PointsWood = evolution.Points.Wood;
                    saved.PointsMetal = evolution.Points.Metal;
                    saved.PointsEarth = evolution.Points.Earth;
                    saved.TotalAbsorptions = evolution.TotalAbsorptions;
                    saved.BondLevel = evolution.BondLevel;
                    saved.LastBondIncrementWave = evolution.LastBondIncrementWave;
                    // Copied so that later changes to the live history do not alter the saved
                    // record.
                    if (evolution.EvolutionHistoryStatsIds != null)
                        saved.EvolutionHistoryStatsIds = new List<string>(evolution.EvolutionHistoryStatsIds);
                }

                units.Add(saved);
            }
            return units;
        }

        // ═══════════════════════════════════════════════════════════
        // ARQUIVOS
        // ═══════════════════════════════════════════════════════════

        private void WriteProfile()
        {
            // With no profile loaded there is nothing to write, which makes the quit handler and
            // the profile helpers safe to call at any time.
            if (CurrentProfile == null) return;
            WriteJson(ProfilePath(CurrentProfile.ProfileSlot), CurrentProfile);
        }

        private void WriteJson(string path, object data)
        {
            try
            {
                // The JSON goes to a ".tmp" file first. The old file is deleted because File.Move
                // throws when the destination exists, and then the temp file takes its name.
                string json = JsonUtility.ToJson(data, _prettyPrint);
                string tempPath = path + ".tmp";
                File.WriteAllText(tempPath, json);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tempPath, path);
            }
            catch (Exception e)
            {
                // Failures are only logged, so callers such as SaveCurrentRun still report success
                // in their own logs.
                Debug.LogError($"{LOG_PREFIX} Falha ao gravar {path}: {e.Message}");
            }
        }

        private T ReadJson<T>(string path) where T : class
        {
            // A missing file is not an error and logs nothing, unlike a file that fails to parse.
            if (!File.Exists(path)) return null;

            try
            {
                // JsonUtility only fills fields present in the file, so lists absent from older
                // saves come back null; Sanitize fills them in.
                return JsonUtility.FromJson<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogError($"{LOG_PREFIX} Save corrompido em {path}: {e.Message}");
                return null;
            }
        }

        private void DeleteFile(string path)
        {
            try
            {
                // Deleting a missing file is a no-op, and exceptions are logged instead of
                // propagated.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e)
            {
                Debug.LogError($"{LOG_PREFIX} Falha ao apagar {path}: {e.Message}");
            }
        }

        /// <summary>Listas ausentes num save antigo voltam vazias (ProfileSaveData não tem construtor padrão).</summary>
        private static void Sanitize(ProfileSaveData p)
        {
            // For example, an old profile with no season id and 0 unlocked levels comes back with
            // "S1" and 1.
            if (p.UnlockedGuardians == null) p.UnlockedGuardians = new List<string>();
            if (p.DiscoveredUnits == null) p.DiscoveredUnits = new List<string>();
            if (p.DiscoveredShinies == null) p.DiscoveredShinies = new List<string>();
            if (p.ActiveProfileQuests == null) p.ActiveProfileQuests = new List<QuestSaveData>();
            if (p.CompletedProfileQuests == null) p.CompletedProfileQuests = new List<string>();
            if (p.UnlockedCosmetics == null) p.UnlockedCosmetics = new List<string>();
            if (p.EquippedCosmetics == null) p.EquippedCosmetics = new List<string>();
            if (p.LevelProgressions == null) p.LevelProgressions = new List<LevelProgressionData>();
            if (p.UnlockedSynergyIds == null) p.UnlockedSynergyIds = new List<string>();
            if (p.UnlockedAdvisorIds == null) p.UnlockedAdvisorIds = new List<string>();
            if (p.LastDraftSynergyIds == null) p.LastDraftSynergyIds = new List<string>();
            if (p.HonorMatchHistory == null) p.HonorMatchHistory = new List<MatchHistoryEntry>();
            if (p.LastDraftAdvisorId == null) p.LastDraftAdvisorId = string.Empty;
            if (p.ProfileIconId == null) p.ProfileIconId = string.Empty;
            if (string.IsNullOrEmpty(p.RankedSeasonId)) p.RankedSeasonId = "S1";
            if (p.UnlockedHonorLevels < 1) p.UnlockedHonorLevels = 1;
        }

        private static void Sanitize(RunSaveData r)
        {
            // Every list and nested object a run needs is created when absent, so the rest of the
            // game can read it without null checks.
            if (r.Economy == null) r.Economy = new SavedEconomy();
            if (r.LobbyPlayers == null) r.LobbyPlayers = new List<SavedPlayer>();
            if (r.BenchUnits == null) r.BenchUnits = new List<SavedUnit>();
            if (r.HandCards == null) r.HandCards = new List<SavedHandCard>();
            if (r.ShopSlots == null) r.ShopSlots = new List<SavedShopSlot>();
            if (r.HonorStats == null) r.HonorStats = new SavedHonorStats();
            if (r.HonorStats.WaveHistory == null) r.HonorStats.WaveHistory = new List<WaveRecord>();
            if (r.RelicData == null) r.RelicData = new SavedRelicData();
            if (r.OracleData == null) r.OracleData = new SavedOracleData();
            if (r.ActiveRunQuests == null) r.ActiveRunQuests = new List<QuestSaveData>();
            if (r.ActiveSynergyPoolIds == null) r.ActiveSynergyPoolIds = new List<string>();
            if (r.OpponentSnapshotIdsThisRun == null) r.OpponentSnapshotIdsThisRun = new List<string>();
        }

        private void Log(string msg)
        {
            // Errors and warnings bypass this switch and are always logged.
            if (_showDebugLogs)
                Debug.Log($"{LOG_PREFIX} {msg}");
        }
    }
}
