/*
 * A scene singleton that selects a level config and applies it to the game. On Start, in honor or
 * ranked play, it loads the honor level index saved in the current run. In ranked mode LoadLevel
 * prefers the ranked match config's level; otherwise, or when that level is null, it uses the
 * database entry for the index. It then hands the enemies to HonorSystem and the run config to
 * HonorEventSystem, and replaces the spawned background object.
 */
using Forge.Core.Data.HonorMode;
using Forge.Core.Systems.Events;
using UnityEngine;

namespace Forge.Core.Systems.GameState
{
    public class HonorLevelManager : MonoBehaviour
    {
        public static HonorLevelManager Instance { get; private set; }

        [Header("Configuration")]
        [SerializeField] private HonorLevelDatabaseSO _levelDatabase;

        [Header("Scene References")]
        [SerializeField] private Transform _environmentContainer;

        private GameObject _currentEnvironment;
        private HonorLevelConfigSO _currentConfig;

        public HonorLevelDatabaseSO LevelDatabase => _levelDatabase;

        private void Awake()
        {
            // A second instance destroys its own GameObject and returns, so the first registered
            // Instance stays.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        private void Start()
        {
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsHonorOrRanked)
            {
                // Stays at the first level when there is no save manager or no current run.
                int indexToLoad = 0;

                if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
                {
                    indexToLoad = SaveManager.Instance.CurrentRun.CurrentHonorLevelIndex;
                }

                LoadLevel(indexToLoad);
            }
        }

        public void LoadLevel(int index)
        {
            // Cleared first so that a config from an earlier load cannot survive a failed lookup
            // here.
            _currentConfig = null;

            // ─── Ranked Mode: Use RankedLevelAsset from config ───
            if (GameLoopManager.Instance != null && GameLoopManager.Instance.IsRankedMode)
            {
                if (Online.RankedMatchManager.Instance != null && Online.RankedMatchManager.Instance.Config != null)
                {
                    var rankedLevel = Online.RankedMatchManager.Instance.Config.RankedLevel;
                    if (rankedLevel != null)
                    {
                        _currentConfig = rankedLevel;
                    }
                }
            }

            // ─── Honor Mode or Ranked fallback: Use HonorLevelDatabase ───
            if (_currentConfig == null)
            {
                // Also reached in ranked mode when no ranked level is set; an empty or missing
                // database aborts before the systems or the environment are touched.
                if (_levelDatabase == null || _levelDatabase.Count == 0)
                {
                    Debug.LogError("<color=red>[HonorLevelManager]</color> Nenhuma Database configurada ou a Database está vazia!");
                    return;
                }

                _currentConfig = _levelDatabase.GetLevelSafe(index);
            }

            // If no config was resolved, nothing is applied and the previous environment stays in
            // place.
            if (_currentConfig == null) return;

            Debug.Log($"<color=cyan>[HonorLevelManager]</color> Loading Level: {_currentConfig.LevelName}");

            if (HonorSystem.Instance != null)
            {
                HonorSystem.Instance.SetAIGenerator(_currentConfig.Enemies);
            }

            if (HonorEventSystem.Instance != null)
            {
                HonorEventSystem.Instance.SetRunConfig(_currentConfig.RunConfig);
            }

            if (_currentEnvironment != null)
            {
                // Unity defers Destroy to the end of the frame, so the old object briefly coexists
                // with the new one.
                Destroy(_currentEnvironment);
            }

            if (_currentConfig.BackgroundPrefab != null)
            {
                if (_environmentContainer != null)
                {
                    // Parented under the container so it inherits that transform; without a
                    // container it is created at the scene root.
                    _currentEnvironment = Instantiate(_currentConfig.BackgroundPrefab, _environmentContainer);
                }
                else
                {
                    _currentEnvironment = Instantiate(_currentConfig.BackgroundPrefab);
                }
            }
        }
    }
}
