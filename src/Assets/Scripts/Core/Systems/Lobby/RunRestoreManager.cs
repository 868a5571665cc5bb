/*
 * Rebuilds a saved run from RunSaveData by handing each part to the system that owns it, in the
 * order set by the RestoreFullRun coroutine. Economy, advisor and unlocked slots come first,
 * because board units are placed only on unlocked slots. The board step then spawns units and
 * waits a bounded number of frames for them to initialize, applying saved state from a one-shot
 * OnInitialized handler. Hand, shop, relics and Honor stats follow. Units and cards are stored by
 * asset name, so ResolveUnitStats and ResolveCardDef search several rosters and databases before
 * trying Resources, and found units are cached by the id asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Enums;
using Forge.Core.Data;
using Forge.Core.Logic;
using Forge.Core.Interaction;
using Forge.Core.Systems.AI;
using Forge.Core.Systems.Bench;
using Forge.Core.Systems.Economy;
using Forge.Core.Systems.GameState;
using Forge.Core.Systems.HonorMode;
using Forge.View.UI;

namespace Forge.Core.Systems.Lobby
{
    /// <summary>
    /// Reconstrói uma run salva (botão "Continuar") a partir do RunSaveData, usando os ganchos de
    /// restauração de cada sistema:
    /// economia (CurrencyManager.RestoreEconomyState), conselheiro (AdvisorManager.ForceSetAdvisor +
    /// AdvisorPassivesController.RestoreStacks), slots do banco, unidades do tabuleiro (spawn + estado
    /// de evolução/ouro/dano do round), mão (PlayerHandController.AddCardToHand com SavedUnit), loja
    /// (ShopManager.RestoreFromSave), relíquias e estatísticas de Honra.
    ///
    /// HP/ouro dos jogadores do lobby são restaurados antes, por LobbyManager.RestoreMatch (GameLoopManager);
    /// quests e pool de sinergias leem o SaveManager.CurrentRun por conta própria.
    /// Assets são resolvidos pelo nome (ResolveUnitStats), como o SaveManager os grava.
    /// </summary>
    public class RunRestoreManager : MonoBehaviour
    {
        public static RunRestoreManager Instance { get; private set; }

        [Header("═══ DATABASES ═══")]
        [Tooltip("Roster da loja (primeira fonte para resolver UnitStatsSO/CardDefSO pelo nome do asset)")]
        [SerializeField] private ShopRosterSO _shopRoster;
        [Tooltip("Banco de criaturas (inclui os estágios evoluídos que a loja não vende)")]
        [SerializeField] private CreatureDatabaseSO _creatureDatabase;

        [Header("═══ TIMING ═══")]
        [Tooltip("Frames máximos esperando as unidades restauradas inicializarem (UnitSpawner inicializa no frame seguinte)")]
        [SerializeField] private int _maxInitWaitFrames = 30;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs = true;

        private const string UNITS_RESOURCE_FOLDER = "Units/";
        private const string CARDS_RESOURCE_FOLDER = "Cards/";

        /// <summary>
        /// Results are keyed by the exact, case-sensitive id passed in, and only successful lookups
        /// are stored.
        /// </summary>
        private readonly Dictionary<string, UnitStatsSO> _unitCache = new Dictionary<string, UnitStatsSO>(StringComparer.Ordinal);

        #region Lifecycle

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

        #endregion

        #region Restore

        /// <summary>
        /// Restaura a run inteira. Corrotina: as unidades do tabuleiro são inicializadas pelo UnitSpawner
        /// no frame seguinte ao spawn, e o chamador só segue para a fase de Setup depois disso.
        /// </summary>
        public IEnumerator RestoreFullRun(RunSaveData savedData)
        {
            // A null save ends the coroutine right after the error, so the caller continues with
            // nothing restored.
            if (savedData == null)
            {
                LogError("RestoreFullRun: RunSaveData nulo.");
                yield break;
            }

            Log($"Restaurando run: wave {savedData.CurrentWave}, fase salva {savedData.CurrentPhase}.");

            // Order matters: slots are unlocked before the board is rebuilt, because FindSlotFor
            // only considers unlocked slots.
            RestoreEconomy(savedData);
            RestoreAdvisor(savedData);
            RestoreUnlockedSlots(savedData);

            // The board step is awaited, so hand, shop, relics and Honor stats are restored only
            // after the units have spawned and had their initialization wait.
            yield return StartCoroutine(RestoreBoardUnits(savedData.BenchUnits));

            RestoreHand(savedData.HandCards);
            RestoreShop(savedData.ShopSlots);
            RestoreRelics(savedData.RelicData);
            RestoreHonorStats(savedData.HonorStats);

            yield return null;

            Log("Run restaurada.");
        }

        private void RestoreEconomy(RunSaveData data)
        {
            // Skipped without a CurrencyManager or saved economy, leaving the current economy as
            // it is.
            if (CurrencyManager.Instance == null || data.Economy == null) return;

            SavedEconomy eco = data.Economy;
            CurrencyManager.Instance.RestoreEconomyState(eco.CurrentGold, eco.WinStreak, eco.LossStreak, eco.LastIncomeWave);
            Log($"Economia: {eco.CurrentGold} ouro, streak +{eco.WinStreak}/-{eco.LossStreak}, renda processada na wave {eco.LastIncomeWave}.");
        }

        private void RestoreAdvisor(RunSaveData data)
        {
            // The advisor is set only when an id was saved, but stacks are restored whenever the
            // passives controller exists.
            if (!string.IsNullOrEmpty(data.ActiveAdvisorId) && AdvisorManager.Instance != null)
            {
                AdvisorManager.Instance.ForceSetAdvisor(data.ActiveAdvisorId);
                Log($"Conselheiro: {data.ActiveAdvisorId}");
            }

            AdvisorPassivesController.Instance?.RestoreStacks(data.AdvisorStackCount);
        }

        private void RestoreUnlockedSlots(RunSaveData data)
        {
            SlotManager slots = SlotManager.Instance;
            if (slots == null) return;

            // Só desbloqueia: slots ganhos na run (quests) nunca voltam a travar num load
            if (data.UnlockedSlotCount > slots.UnlockedSlotCount)
            {
                slots.UnlockFirstNSlots(data.UnlockedSlotCount, false);
            }
        }

        private IEnumerator RestoreBoardUnits(List<SavedUnit> savedUnits)
        {
            // The board is left untouched when the save has no unit list or either manager is
            // missing.
            if (savedUnits == null || SlotManager.Instance == null || BenchManager.Instance == null) yield break;

            // O save é a fonte de verdade do tabuleiro
            if (SlotManager.Instance.GetAllUnits().Count > 0)
            {
                SlotManager.Instance.ClearAllSlots(true);
            }

            // Tracks slots taken in this pass, so two saved units cannot get the same slot.
            var usedSlots = new HashSet<BenchSlot>();
            var spawned = new List<UnitEntity>();
            // Filled by the OnInitialized handlers; the wait loop compares it against spawned.
            var initialized = new HashSet<UnitEntity>();

            foreach (SavedUnit saved in savedUnits)
            {
                if (saved == null) continue;

                UnitStatsSO stats = ResolveUnitStats(saved.UnitStatsId);
                if (stats == null)
                {
                    LogWarning($"Unidade '{saved.UnitStatsId}' não encontrada. Ignorada.");
                    continue;
                }

                // The saved world position picks the nearest free slot; a unit that finds none is
                // skipped with a warning.
                BenchSlot slot = FindSlotFor(new Vector3(saved.PosX, saved.PosY, saved.PosZ), usedSlots);
                if (slot == null)
                {
                    LogWarning($"Sem slot livre para '{saved.UnitStatsId}'. Ignorada.");
                    continue;
                }

                UnitInteractionController controller = BenchManager.Instance.SpawnUnitOnSpecificSlot(stats, slot);
                if (controller == null || controller.UnitEntity == null)
                {
                    LogWarning($"Falha ao spawnar '{saved.UnitStatsId}' no slot {slot.SlotId}.");
                    continue;
                }

                usedSlots.Add(slot);
                UnitEntity unit = controller.UnitEntity;
                // Shiny is set at once, before initialization, while the rest of the saved state
                // waits for OnInitialized.
                unit.SetShiny(saved.IsShiny);

                // O UnitSpawner inicializa no frame seguinte: o estado salvo é aplicado logo após o Initialize
                SavedUnit state = saved;
                // Declared first so the lambda can unsubscribe itself and run only once. If a unit
                // initializes after the wait ends, its state is still applied but it is not
                // counted in the log.
                Action onInit = null;
                onInit = () =>
                {
                    unit.OnInitialized -= onInit;
                    ApplySavedUnitState(unit, state);
                    initialized.Add(unit);
                };
                unit.OnInitialized += onInit;
                spawned.Add(unit);
            }

            int frames = 0;
            // Waits while any live spawned unit is still uninitialized, up to _maxInitWaitFrames;
            // destroyed units do not hold the loop. If every unit initializes on the next frame,
            // the loop yields once.
            while (frames < _maxInitWaitFrames && spawned.Exists(u => u != null && !initialized.Contains(u)))
            {
                frames++;
                yield return null;
            }

            // The denominator counts every saved entry, including the ones skipped above.
            Log($"Tabuleiro: {initialized.Count}/{savedUnits.Count} unidade(s) restaurada(s).");
        }

        private static void ApplySavedUnitState(UnitEntity unit, SavedUnit saved)
        {
            if (unit == null || saved == null) return;

            // Zero or negative invested gold leaves the unit's own value.
            if (saved.GoldInvested > 0)
            {
                unit.SetGoldInvested(saved.GoldInvested);
            }

            if (unit.EvolutionData != null && !string.IsNullOrEmpty(saved.SpeciesId))
            {
                unit.EvolutionData.SpeciesId = saved.SpeciesId;
            }

            var points = new ElementalPoints
            {
                Fire = saved.PointsFire,
                Water = saved.PointsWater,
                Wood = saved.PointsWood,
                Metal = saved.PointsMetal,
                Earth = saved.PointsEarth
            };

            // Runs only when some points or absorptions were saved; all five elements at 0 with 0
            // absorptions skips it.
            if (points.Total > 0 || saved.TotalAbsorptions > 0)
            {
                unit.RestoreEvolutionState(points, saved.TotalAbsorptions);
            }

            // Vínculo e histórico depois do RestoreEvolutionState para não serem sobrescritos
            if (unit.EvolutionData != null)
            {
                unit.EvolutionData.BondLevel = saved.BondLevel;
                unit.EvolutionData.LastBondIncrementWave = saved.LastBondIncrementWave;
                if (saved.EvolutionHistoryStatsIds != null)
                {
                    // Copied into a new list so the unit and the save do not share one list.
                    unit.EvolutionData.EvolutionHistoryStatsIds = new List<string>(saved.EvolutionHistoryStatsIds);
                }
            }

            // Round damage is restored for every unit, zero values included.
            unit.RestoreRoundDamage(saved.LastRoundDamageDealt, saved.ParticipatedInLastRound);
        }

        /// <summary>Slot livre mais próximo da posição salva; senão o primeiro slot livre.</summary>
        private static BenchSlot FindSlotFor(Vector3 savedPosition, HashSet<BenchSlot> usedSlots)
        {
            // Starting at SnapRadius means only slots strictly closer than the snap radius can be
            // best. With a radius of 1 and free slots at 0.4 and 0.8, the slot at 0.4 wins; if all
            // are at 1 or more, the first free slot in list order is returned.
            BenchSlot best = null;
            BenchSlot firstFree = null;
            float bestDistance = SlotManager.Instance.SnapRadius;

            foreach (BenchSlot slot in SlotManager.Instance.GetUnlockedSlots())
            {
                // A slot counts as free only when it is unused in this pass, not occupied and
                // available.
                if (slot == null || usedSlots.Contains(slot) || slot.IsOccupied || !slot.IsAvailable()) continue;

                if (firstFree == null) firstFree = slot;

                // Height is ignored, so distance is measured on the XZ plane.
                Vector3 a = new Vector3(savedPosition.x, 0f, savedPosition.z);
                Vector3 b = new Vector3(slot.transform.position.x, 0f, slot.transform.position.z);
                float distance = Vector3.Distance(a, b);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = slot;
                }
            }

            // Null when no unlocked slot is free.
            return best != null ? best : firstFree;
        }

        private void RestoreHand(List<SavedHandCard> savedCards)
        {
            PlayerHandController hand = PlayerHandController.Instance;
            if (hand == null || savedCards == null) return;

            // The hand is cleared so the saved cards replace its contents instead of adding to
            // them.
            if (hand.CardCount > 0)
            {
                hand.ClearHand();
            }

            int restored = 0;
            foreach (SavedHandCard saved in savedCards)
            {
                if (saved == null) continue;

                bool added;
                // Non-unit cards are matched by CardDefId and unit cards by UnitStatsId; entries
                // that cannot be resolved are skipped.
                if (saved.IsNonUnit)
                {
                    CardDefSO cardDef = ResolveCardDef(saved.CardDefId);
                    if (cardDef == null)
                    {
                        LogWarning($"Carta '{saved.CardDefId}' não encontrada. Ignorada.");
                        continue;
                    }
                    added = hand.AddNonUnitCardToHand(cardDef);
                }
                else
                {
                    UnitStatsSO stats = ResolveUnitStats(saved.UnitStatsId);
                    if (stats == null)
                    {
                        LogWarning($"Carta de unidade '{saved.UnitStatsId}' não encontrada. Ignorada.");
                        continue;
                    }
                    // Saved unit state is passed only when the entry is flagged as having one.
                    SavedUnit state = saved.HasUnitState ? saved.UnitState : null;
                    added = hand.AddCardToHand(stats, saved.IsShiny, state, saved.IsLockedThisTurn);
                }

                // Counted only when the hand accepts the card, so the log can show fewer cards
                // than were saved.
                if (added) restored++;
            }

            Log($"Mão: {restored}/{savedCards.Count} carta(s).");
        }

        private void RestoreShop(List<SavedShopSlot> savedSlots)
        {
            // A missing or empty list leaves the shop as it is.
            if (ShopManager.Instance == null || savedSlots == null || savedSlots.Count == 0) return;

            ShopManager.Instance.RestoreFromSave(savedSlots);
            Log($"Loja: {savedSlots.Count} slot(s).");
        }

        private void RestoreRelics(SavedRelicData relicData)
        {
            RelicManager relics = RelicManager.Instance;
            if (relics == null || relicData?.ActiveRelicIds == null) return;

            // Ids of relics that are already active; checking against this set skips relics the
            // player already has and duplicate ids within the save.
            var owned = new HashSet<string>();
            if (relics.ActiveRelics != null)
            {
                foreach (var relic in relics.ActiveRelics)
                {
                    if (relic != null && !string.IsNullOrEmpty(relic.RelicId)) owned.Add(relic.RelicId);
                }
            }

            int restored = 0;
            foreach (string relicId in relicData.ActiveRelicIds)
            {
                if (string.IsNullOrEmpty(relicId) || owned.Contains(relicId)) continue;
                relics.AddRelicById(relicId);
                owned.Add(relicId);
                restored++;
            }

            if (restored > 0) Log($"Relíquias: {restored} restaurada(s).");
        }

        private void RestoreHonorStats(SavedHonorStats stats)
        {
            if (stats == null) return;
            // Honor data is applied only in Honor or ranked runs.
            if (GameLoopManager.Instance == null || !GameLoopManager.Instance.IsHonorOrRanked) return;

            if (HonorSystem.Instance != null)
            {
                HonorSystem.Instance.SetSeals(stats.CurrentSeals);
            }

            HonorRunStats runStats = HonorRunStats.Instance;
            if (runStats != null)
            {
                runStats.PlayTime = stats.PlayTime;
                runStats.TotalRoundsWon = stats.TotalRoundsWon;
                runStats.TotalRoundsLost = stats.TotalRoundsLost;
                runStats.TotalKills = stats.TotalKills;
                runStats.TotalDamageDealt = stats.TotalDamageDealt;
            }

            Log($"Honra: {stats.CurrentSeals} selo(s), {stats.TotalRoundsWon}V/{stats.TotalRoundsLost}D.");
        }

        #endregion

        #region Asset Resolution

        /// <summary>
        /// Encontra o UnitStatsSO pelo nome do asset (como o SaveManager grava) ou pelo SpeciesId:
        /// roster da loja, deck, banco de criaturas, RecipeValidator e por fim Resources "Units/&lt;nome&gt;".
        /// </summary>
        public UnitStatsSO ResolveUnitStats(string unitStatsId)
        {
            if (string.IsNullOrEmpty(unitStatsId)) return null;

            // A cached entry that compares as null, as a destroyed Unity object does, triggers a
            // fresh search.
            if (_unitCache.TryGetValue(unitStatsId, out UnitStatsSO cached) && cached != null)
            {
                return cached;
            }

            // The first non-null result wins, in this order: own shop roster, the AI player's
            // roster, the deck's units, own creature database, the RecipeValidator database,
            // Resources under Units/, then Resources at the root.
            UnitStatsSO found =
                FindIn(_shopRoster != null ? _shopRoster.AvailableUnits : null, unitStatsId)
                ?? FindIn(AIPlayerController.Instance?.ShopRoster?.AvailableUnits, unitStatsId)
                ?? FindIn(DeckManager.Instance != null ? DeckManager.Instance.GetAvailableUnits(99) : null, unitStatsId)
                ?? FindIn(_creatureDatabase != null ? _creatureDatabase.AllCreatures : null, unitStatsId)
                ?? FindIn(RecipeValidator.IsInitialized && RecipeValidator.Database != null ? RecipeValidator.Database.AllCreatures : null, unitStatsId)
                ?? Resources.Load<UnitStatsSO>(UNITS_RESOURCE_FOLDER + unitStatsId)
                ?? Resources.Load<UnitStatsSO>(unitStatsId);

            if (found != null)
            {
                // Failed lookups are not cached, so a missing id is searched again on every call.
                _unitCache[unitStatsId] = found;
            }

            return found;
        }

        private static UnitStatsSO FindIn(IEnumerable<UnitStatsSO> units, string id)
        {
            if (units == null) return null;

            // A name match returns at once, while a species match is only a fallback taken from
            // the first hit, both ignoring case. For example, given A with SpeciesId x listed
            // before B named x, B is returned.
            UnitStatsSO bySpecies = null;
            foreach (UnitStatsSO unit in units)
            {
                if (unit == null) continue;
                if (string.Equals(unit.name, id, StringComparison.OrdinalIgnoreCase)) return unit;
                if (bySpecies == null && string.Equals(unit.SpeciesId, id, StringComparison.OrdinalIgnoreCase)) bySpecies = unit;
            }
            return bySpecies;
        }

        private CardDefSO ResolveCardDef(string cardDefId)
        {
            if (string.IsNullOrEmpty(cardDefId)) return null;

            // Card names must match exactly, including case, unlike unit lookups. The search order
            // is own roster, deck, AI roster, then Resources under Cards/ and at the root, with no
            // caching.
            if (_shopRoster != null && _shopRoster.AvailableCards != null)
            {
                foreach (CardDefSO card in _shopRoster.AvailableCards)
                {
                    if (card != null && card.name == cardDefId) return card;
                }
            }

            if (DeckManager.Instance != null)
            {
                foreach (CardDefSO card in DeckManager.Instance.GetAllCards())
                {
                    if (card != null && card.name == cardDefId) return card;
                }
            }

            ShopRosterSO aiRoster = AIPlayerController.Instance?.ShopRoster;
            if (aiRoster != null && aiRoster.AvailableCards != null)
            {
                foreach (CardDefSO card in aiRoster.AvailableCards)
                {
                    if (card != null && card.name == cardDefId) return card;
                }
            }

            return Resources.Load<CardDefSO>(CARDS_RESOURCE_FOLDER + cardDefId)
                ?? Resources.Load<CardDefSO>(cardDefId);
        }

        #endregion

        #region Logging

        /// <summary>
        /// Only info logs obey _showDebugLogs; warnings and errors print regardless.
        /// </summary>
        private void Log(string msg)
        {
            if (_showDebugLogs) Debug.Log($"<color=#AB47BC>[RunRestore]</color> {msg}");
        }

        private void LogWarning(string msg)
        {
            Debug.LogWarning($"<color=#AB47BC>[RunRestore]</color> {msg}");
        }

        private void LogError(string msg)
        {
            Debug.LogError($"<color=#AB47BC>[RunRestore]</color> {msg}");
        }

        #endregion
    }
}
