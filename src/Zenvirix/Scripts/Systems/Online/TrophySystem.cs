/*
 * Counts trophies won during a ranked run and signals progress and victory. ProcessRoundResult
 * adds a configured amount per won round, or a separate configured amount on boss or horde waves.
 * It then raises OnTrophyChanged with the old and new totals, and raises OnMatchWon once the total
 * reaches the target. Reset zeroes the count for a new run.
 */
using System;
using UnityEngine;
using Forge.Core.Data.Online;

namespace Forge.Core.Systems.Online
{
    public class TrophySystem : MonoBehaviour
    {
        public static TrophySystem Instance { get; private set; }

        [SerializeField] private RankedConfigSO _config;

        private int _currentTrophies;

        public event Action<int, int> OnTrophyChanged;
        public event Action OnMatchWon;

        public int CurrentTrophies => _currentTrophies;
        /// <summary>
        /// These fall back to 12 trophies and 20 rounds when no config is assigned. TrophyProgress
        /// guards against a zero target and is not clamped, so it exceeds 1 past the target.
        /// </summary>
        public int TrophiesToWin => _config != null ? _config.TrophiesToWin : 12;
        public int TotalRounds => _config != null ? _config.TotalRounds : 20;
        public bool HasWon => _currentTrophies >= TrophiesToWin;
        public float TrophyProgress => TrophiesToWin > 0 ? (float)_currentTrophies / TrophiesToWin : 0f;
        public RankedConfigSO Config => _config;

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
        /// A loss changes nothing. Example with TrophiesPerWin 1, TrophiesPerBossWin 3, a total of
        /// 10 and a target of 12: a normal win reaches 11, while a boss-wave win reaches 13 and
        /// fires OnMatchWon. HasWon is checked after every win, so each further win past the target
        /// fires OnMatchWon again.
        /// </summary>
        public void ProcessRoundResult(bool playerWon, int wave)
        {
            if (!playerWon) return;

            // Without a config no trophies are awarded, even though the getters above have
            // fallbacks.
            if (_config == null)
            {
                Debug.LogError("<color=red>[TrophySystem]</color> RankedConfigSO nao configurado!");
                return;
            }

            int trophiesGained = _config.TrophiesPerWin;

            bool isBossRound = Forge.Core.Systems.Events.HonorEventSystem.Instance != null
                                && Forge.Core.Systems.Events.HonorEventSystem.Instance.IsBossWave(wave);
            bool isHordeRound = Forge.Core.Systems.Events.HonorEventSystem.Instance != null
                                && Forge.Core.Systems.Events.HonorEventSystem.Instance.IsHordeWave(wave);

            if (isBossRound || isHordeRound)
                trophiesGained = _config.TrophiesPerBossWin;

            int prev = _currentTrophies;
            _currentTrophies += trophiesGained;

            string tag = isBossRound ? "[BOSS] " : "";
            Debug.Log($"<color=cyan>[TrophySystem]</color> +{trophiesGained} trofeu(s) {tag}| Total: {_currentTrophies}/{TrophiesToWin}");

            OnTrophyChanged?.Invoke(prev, _currentTrophies);

            if (HasWon)
            {
                Debug.Log("<color=green>[TrophySystem]</color> MATCH WON! Trofeus suficientes atingidos!");
                OnMatchWon?.Invoke();
            }
        }

        /// <summary>
        /// OnTrophyChanged fires only when the count was non-zero, so resetting an empty tally
        /// raises no event.
        /// </summary>
        public void Reset()
        {
            int prev = _currentTrophies;
            _currentTrophies = 0;
            if (prev != 0)
                OnTrophyChanged?.Invoke(prev, 0);

            Debug.Log("<color=cyan>[TrophySystem]</color> Trofeus resetados para nova run.");
        }

        /// <summary>
        /// Swapping the config keeps the current count; HasWon and TrophyProgress are measured
        /// against the new target from then on.
        /// </summary>
        public void SetConfig(RankedConfigSO config)
        {
            _config = config;
        }
    }
}
