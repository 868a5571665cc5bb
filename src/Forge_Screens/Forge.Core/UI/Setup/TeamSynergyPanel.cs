/*
 * Shows one row per synergy in the active pool and keeps each row's unit count and tier in step
 * with the team synergy system, the pool controller and the battle event bus. Start builds the
 * rows and marks the panel initialized, then subscribes 0.1 seconds later and refreshes. Later
 * enables subscribe again if needed and refresh, and the subscriptions last until OnDestroy. A
 * pool change rebuilds every row, while synergy events update counts, tiers and the optional sort
 * order. A battle intro mode, set by ShowOnlyActiveRows and cleared by ShowAllRows, shows only
 * rows with an active synergy and skips bulk refreshes and activation effects.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DG.Tweening;
using Forge.Core.Systems;
using Forge.Core.Systems.Synergy;
using Forge.Core.Systems.Events;

namespace Forge.View.UI.Setup
{
    /// <summary>
    /// Pure UI component that displays team synergies by reacting to TeamSynergySystem events.
    /// Does NOT do any gameplay logic - only UI updates based on system events.
    /// </summary>
    public class TeamSynergyPanel : MonoBehaviour
    {
        [Header("═══ REQUIRED ═══")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Transform _rowsContainer;
        [SerializeField] private GameObject _synergyRowPrefab;

        [Header("═══ ANIMATION ═══")]
        [SerializeField] private float _rowAnimDuration = 0.2f;
        [SerializeField] private float _rowStaggerDelay = 0.03f;

        [Header("═══ SETTINGS ═══")]
        [SerializeField] private bool _sortByCount = true;
        
        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _logUpdates = true;

        // Runtime state
        private Dictionary<string, SynergyRowUI> _rows = new Dictionary<string, SynergyRowUI>();
        /// <summary>
        /// Becomes true only after the first InitializeRows in Start; until then RefreshAllRows and
        /// OnEnable do nothing.
        /// </summary>
        private bool _isInitialized;
        private bool _isInBattleIntroMode;
        /// <summary>
        /// Keeps the handlers from being added twice, since both DelayedSubscribe and OnEnable may
        /// subscribe.
        /// </summary>
        private bool _isSubscribed;
        
        // Temporary list for sorting
        private List<string> _sortedSynergyIds = new List<string>();

        #region Properties
        
        /// <summary>Whether panel is showing only active synergies (for battle intro).</summary>
        public bool IsInBattleIntroMode => _isInBattleIntroMode;
        
        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // Falls back to a CanvasGroup on this object, adding one if none exists, so the field
            // is set after Awake.
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
                if (_canvasGroup == null)
                    _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }

        private void Start()
        {
            // Rows are built before the flag is set, and RefreshAllRows checks that flag before
            // touching any row.
            InitializeRows();
            _isInitialized = true;
            
            // Subscribe after a frame to ensure TeamSynergySystem is ready
            Invoke(nameof(DelayedSubscribe), 0.1f);
        }

        /// <summary>
        /// The first OnEnable runs before Start, while _isInitialized is still false, so it does
        /// nothing; later enables subscribe if needed and refresh every row.
        /// </summary>
        private void OnEnable()
        {
            // If already initialized, ensure subscription and refresh
            if (_isInitialized && !_isSubscribed)
            {
                SubscribeToEvents();
            }
            
            if (_isInitialized)
            {
                RefreshAllRows();
            }
        }

        private void OnDisable()
        {
            // Keep subscribed even when disabled so we can respond to events
        }

        private void OnDestroy()
        {
            UnsubscribeFromEvents();
        }

        /// <summary>
        /// Runs 0.1 seconds after Start through Invoke; if OnEnable has already subscribed by then,
        /// it skips both steps.
        /// </summary>
        private void DelayedSubscribe()
        {
            if (!_isSubscribed)
            {
                SubscribeToEvents();
                RefreshAllRows();
            }
        }

        #endregion

        #region Initialization

        private void InitializeRows()
        {
            // Without a prefab or container, the existing rows are left untouched and an error is
            // logged.
            if (_synergyRowPrefab == null || _rowsContainer == null)
            {
                Debug.LogError("[TeamSynergyPanel] Missing prefab or container!");
                return;
            }

            // Clear existing rows
            foreach (Transform child in _rowsContainer)
            {
                // Destroy is deferred to the end of the frame, so the old children stay in the
                // hierarchy briefly while the new rows are added after them.
                Destroy(child.gameObject);
            }
            _rows.Clear();

            // Get all synergies from the pool
            if (SynergyPoolController.Instance == null)
            {
                // With no pool controller the panel ends up empty, because the old rows are
                // already scheduled for destruction and the dictionary is cleared.
                return;
            }

            var activePool = SynergyPoolController.Instance.GetActivePool();

            // Pre-instantiate rows for ALL synergies in the pool
            foreach (var synergy in activePool)
            {
                if (synergy == null)
                    continue;

                var rowObj = Instantiate(_synergyRowPrefab, _rowsContainer);
                rowObj.name = $"SynergyRow_{synergy.SynergyId}";

                var row = rowObj.GetComponent<SynergyRowUI>();
                // Prefab instances without a SynergyRowUI are destroyed and skipped, so _rows
                // holds only usable rows.
                if (row == null)
                {
                    Debug.LogError($"[TeamSynergyPanel] Prefab missing SynergyRowUI!");
                    Destroy(rowObj);
                    continue;
                }

                row.Initialize(synergy);
                // Rows are keyed by SynergyId; a later pool entry with the same id replaces the
                // earlier one in the dictionary.
                _rows[synergy.SynergyId] = row;
            }

            Log($"Initialized {_rows.Count} synergy rows");
        }

        private void SubscribeToEvents()
        {
            if (_isSubscribed)
                return;
            
            // The flag is set before the singletons are checked, so a singleton that is null now
            // is not subscribed by later calls unless UnsubscribeFromEvents clears the flag first.
            _isSubscribed = true;

            // Subscribe to pool changes
            if (SynergyPoolController.Instance != null)
            {
                SynergyPoolController.Instance.OnPoolChanged += OnPoolChanged;
            }

            // Subscribe to synergy system events
            if (TeamSynergySystem.Instance != null)
            {
                TeamSynergySystem.Instance.OnSynergiesChanged += OnSynergiesChanged;
                TeamSynergySystem.Instance.OnSynergyActivated += OnSynergyActivated;
                TeamSynergySystem.Instance.OnSynergyDeactivated += OnSynergyDeactivated;
                Log("Subscribed to TeamSynergySystem events");
            }
            else
            {
                Debug.LogWarning("[TeamSynergyPanel] TeamSynergySystem.Instance is null!");
            }
            
            // Subscribe to BattleEventBus for persistent synergy updates
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnSynergiesRecalculated += OnSynergiesRecalculated;
                Log("Subscribed to BattleEventBus.OnSynergiesRecalculated");
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (!_isSubscribed)
                return;
                
            _isSubscribed = false;
            
            // Each singleton is checked separately because any of them may be null by the time
            // OnDestroy runs.
            if (SynergyPoolController.Instance != null)
            {
                SynergyPoolController.Instance.OnPoolChanged -= OnPoolChanged;
            }

            if (TeamSynergySystem.Instance != null)
            {
                TeamSynergySystem.Instance.OnSynergiesChanged -= OnSynergiesChanged;
                TeamSynergySystem.Instance.OnSynergyActivated -= OnSynergyActivated;
                TeamSynergySystem.Instance.OnSynergyDeactivated -= OnSynergyDeactivated;
            }
            
            if (BattleEventBus.Instance != null)
            {
                BattleEventBus.Instance.OnSynergiesRecalculated -= OnSynergiesRecalculated;
            }
            
            Log("Unsubscribed from all events");
        }

        #endregion

        #region Event Handlers

        private void OnPoolChanged()
        {
            // A changed pool can add or remove synergies, so the rows are rebuilt from scratch
            // before counts and tiers are applied again.
            InitializeRows();
            RefreshAllRows();
        }

        private void OnSynergiesChanged(Dictionary<string, ActiveSynergyState> synergies)
        {
            Log($"OnSynergiesChanged received! Synergies count: {synergies?.Count ?? 0}");
            
            // Don't auto-update during battle intro mode
            if (_isInBattleIntroMode)
                return;
            
            // In intro mode the method returns before this point, so the rows chosen for the intro
            // keep their values and order.
            RefreshAllRows();
        }

        private void OnSynergyActivated(SynergyDefinitionSO synergy, SynergyTierDefinition tier)
        {
            Log($"OnSynergyActivated: {synergy.SynergyId} -> {tier?.TierName}");

            // The row gets the live unit count from the system together with the new tier; the
            // display updates even in intro mode, and only the effect is skipped there.
            if (_rows.TryGetValue(synergy.SynergyId, out var row))
            {
                // Get actual count from system
                if (TeamSynergySystem.Instance != null)
                {
                    int count = TeamSynergySystem.Instance.GetUnitCountForSynergy(synergy.SynergyId);
                    row.UpdateDisplay(count, tier);
                }
                
                if (!_isInBattleIntroMode)
                {
                    row.PlayActivationEffect();
                }
            }
        }

        private void OnSynergyDeactivated(SynergyDefinitionSO synergy)
        {
            Log($"OnSynergyDeactivated: {synergy.SynergyId}");

            if (_rows.TryGetValue(synergy.SynergyId, out var row))
            {
                // Get actual count from system
                if (TeamSynergySystem.Instance != null)
                {
                    int count = TeamSynergySystem.Instance.GetUnitCountForSynergy(synergy.SynergyId);
                    // A null tier shows the row as having no active tier while it keeps its
                    // current unit count.
                    row.UpdateDisplay(count, null);
                }
                
                if (!_isInBattleIntroMode)
                {
                    row.PlayDeactivationEffect();
                }
            }
        }
        
        /// <summary>
        /// Called when synergies are recalculated (from BattleEventBus).
        /// </summary>
        private void OnSynergiesRecalculated()
        {
            Log("OnSynergiesRecalculated received!");
            
            if (_isInBattleIntroMode)
                return;
            
            RefreshAllRows();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Refresh all rows based on current team.
        /// </summary>
        public void RefreshAllRows()
        {
            if (!_isInitialized)
            {
                Log("RefreshAllRows called but not initialized");
                return;
            }
            
            Log("RefreshAllRows executing...");

            if (TeamSynergySystem.Instance == null)
            {
                Log("TeamSynergySystem.Instance is null, setting all to 0");
                // Without a system, every row shows zero units and no tier.
                foreach (var kvp in _rows)
                {
                    kvp.Value.UpdateDisplay(0, null);
                }
                return;
            }

            var activeSynergies = TeamSynergySystem.Instance.ActiveSynergies;
            Log($"Refreshing with {activeSynergies.Count} active synergies");

            // For each row the count comes from GetUnitCountForSynergy and the tier from
            // ActiveSynergies, so a synergy with units but no entry in ActiveSynergies shows its
            // count with a null tier.
            foreach (var kvp in _rows)
            {
                string synergyId = kvp.Key;
                var row = kvp.Value;

                int count = TeamSynergySystem.Instance.GetUnitCountForSynergy(synergyId);
                
                SynergyTierDefinition tier = null;
                if (activeSynergies.TryGetValue(synergyId, out var state))
                {
                    tier = state.CurrentTier;
                }

                row.UpdateDisplay(count, tier);
                
                if (count > 0)
                {
                    Log($"  {synergyId}: {count} units, tier: {tier?.TierName ?? "none"}");
                }
            }

            // Sort rows by count if enabled
            if (_sortByCount)
            {
                // Sorting runs after the displays are updated because its last tie-break reads
                // each row's HasActiveSynergy.
                SortRowsByCount();
            }
            
            // Refresh tooltip if visible
            SynergyTooltip.Instance?.RefreshIfVisible();
        }

        /// <summary>
        /// Sort rows so those with active synergies and higher counts appear first.
        /// </summary>
        private void SortRowsByCount()
        {
            if (TeamSynergySystem.Instance == null)
                return;

            _sortedSynergyIds.Clear();
            _sortedSynergyIds.AddRange(_rows.Keys);

            // Sort: active synergies first, then by count descending
            _sortedSynergyIds.Sort((a, b) =>
            {
                int countA = TeamSynergySystem.Instance.GetUnitCountForSynergy(a);
                int countB = TeamSynergySystem.Instance.GetUnitCountForSynergy(b);
                
                bool aHasSynergy = countA > 0;
                bool bHasSynergy = countB > 0;
                
                // Rows with units come before rows with none: for counts 3 and 0,
                // false.CompareTo(true) returns -1, so the row with 3 sorts first.
                if (aHasSynergy != bHasSynergy)
                    return bHasSynergy.CompareTo(aHasSynergy); // Active first
                
                // Among rows that all have units or all have none, higher counts come first, so 4
                // sorts before 2.
                int countCompare = countB.CompareTo(countA);
                if (countCompare != 0)
                    return countCompare;
                
                // Secondary sort: units with active tier vs without
                bool aHasTier = _rows.TryGetValue(a, out var rowA) && rowA.HasActiveSynergy;
                bool bHasTier = _rows.TryGetValue(b, out var rowB) && rowB.HasActiveSynergy;
                // Equal counts fall back to putting rows with an active tier first; rows equal on
                // every key may swap places, since List.Sort is not stable.
                return bHasTier.CompareTo(aHasTier);
            });

            // Apply sibling order
            for (int i = 0; i < _sortedSynergyIds.Count; i++)
            {
                if (_rows.TryGetValue(_sortedSynergyIds[i], out var row))
                {
                    // Sibling index i places the row at position i among the container's children,
                    // which sets their order on screen.
                    row.transform.SetSiblingIndex(i);
                }
            }
        }

        /// <summary>
        /// Show all rows (for team builder mode).
        /// </summary>
        public void ShowAllRows()
        {
            // Leaving intro mode turns bulk refreshes back on, and the refresh below restores
            // current counts and order on every row.
            _isInBattleIntroMode = false;
            
            foreach (var row in _rows.Values)
            {
                row.gameObject.SetActive(true);
            }
            
            RefreshAllRows();
            Log("ShowAllRows called");
        }

        /// <summary>
        /// Show only rows that have active synergies (for battle intro).
        /// </summary>
        public void ShowOnlyActiveRows()
        {
            _isInBattleIntroMode = true;

            // Without a system every row is hidden, and intro mode stays on.
            if (TeamSynergySystem.Instance == null)
            {
                foreach (var row in _rows.Values)
                {
                    row.gameObject.SetActive(false);
                }
                return;
            }

            var activeSynergies = TeamSynergySystem.Instance.ActiveSynergies;

            foreach (var kvp in _rows)
            {
                // Only synergies present in ActiveSynergies are shown; the rows are not refreshed
                // here, so they keep their last displayed values.
                bool hasActiveSynergy = activeSynergies.ContainsKey(kvp.Key);
                kvp.Value.gameObject.SetActive(hasActiveSynergy);
            }
            
            Log($"ShowOnlyActiveRows: {activeSynergies.Count} rows visible");
        }

        /// <summary>
        /// Hide all rows.
        /// </summary>
        public void HideAllRows()
        {
            // Intro mode is left as it is; a later ShowAllRows or ShowOnlyActiveRows decides
            // visibility again.
            foreach (var row in _rows.Values)
            {
                row.gameObject.SetActive(false);
            }
            Log("HideAllRows called");
        }

        /// <summary>
        /// Play buff application sequence for all active synergies (battle intro).
        /// </summary>
        public void PlayBuffApplicationSequence()
        {
            if (TeamSynergySystem.Instance == null)
                return;

            var activeSynergies = TeamSynergySystem.Instance.ActiveSynergies;
            
            // Each active synergy's effect starts 0.15 seconds after the previous one, so with
            // three active synergies the calls fire at 0, 0.15 and 0.3 seconds.
            float delay = 0f;
            foreach (var kvp in activeSynergies)
            {
                // Each loop pass gets its own copy of the id, so each delayed lambda calls the
                // string overload for its own synergy; SetLink kills the delayed call if this
                // panel is destroyed first.
                string synergyId = kvp.Key;
                
                // Schedule animations with slight delays (using DOVirtual instead of coroutine)
                DOVirtual.DelayedCall(delay, () => PlayBuffApplicationSequence(synergyId))
                    .SetLink(gameObject);
                delay += 0.15f;
            }
        }

        /// <summary>
        /// Play buff application effect for a specific synergy row.
        /// </summary>
        public void PlayBuffApplicationSequence(string synergyId)
        {
            // Ids without a row, and rows that are inactive in the hierarchy such as those hidden
            // by ShowOnlyActiveRows, play nothing.
            if (string.IsNullOrEmpty(synergyId))
                return;

            if (_rows.TryGetValue(synergyId, out var row))
            {
                if (row != null && row.gameObject.activeInHierarchy)
                {
                    row.PlayBuffApplicationEffect();
                }
            }
        }

        /// <summary>
        /// Get list of active synergy IDs.
        /// </summary>
        public List<string> GetActiveSynergyIds()
        {
            if (TeamSynergySystem.Instance == null)
                return new List<string>();
            
            // ToList builds a new list, so callers can change it without touching the system's
            // dictionary.
            return TeamSynergySystem.Instance.ActiveSynergies.Keys.ToList();
        }

        /// <summary>
        /// Animate panel contents in (called when panel becomes visible).
        /// </summary>
        public void AnimateRowsIn()
        {
            // Only rows whose own active flag is set are animated, and rowIndex counts only those
            // rows. With a 0.03 stagger, the fourth visible row starts after 0.09 seconds, however
            // many hidden rows come before it. Each row grows from 85 percent scale to full size
            // with an OutBack overshoot.
            int rowIndex = 0;
            foreach (var row in _rows.Values)
            {
                if (row.gameObject.activeSelf)
                {
                    row.transform.localScale = Vector3.one * 0.85f;
                    DOTween.To(
                        () => row.transform.localScale, 
                        x => row.transform.localScale = x, 
                        Vector3.one, 
                        _rowAnimDuration
                    ).SetDelay(rowIndex * _rowStaggerDelay)
                     .SetEase(Ease.OutBack)
                     .SetLink(row.gameObject);
                    rowIndex++;
                }
            }
        }

        #endregion

        #region Utility

        private void Log(string message)
        {
            // Turning off the serialized flag silences only these messages; errors and warnings
            // logged directly with Debug still appear.
            if (_logUpdates)
            {
                Debug.Log($"<color=cyan>[TeamSynergyPanel]</color> {message}");
            }
        }

        #endregion
    }
}
