using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Forge.Core.Systems.HonorMode;
using Forge.Core.Data.Events;

namespace Forge.View.UI.GameState
{
    /// <summary>
    /// HONOR RELIC BAR UI - Barra de relíquias e bênçãos ativas.
    /// </summary>
    public class HonorRelicBarUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform _relicContainer;
        [SerializeField] private GameObject _relicIconPrefab;
        [SerializeField] private TextMeshProUGUI _counterText;
        [SerializeField] private SharedRelicTooltip _sharedTooltip;

        private List<HonorRelicIcon> _spawnedRelicIcons = new List<HonorRelicIcon>();
        private List<HonorRelicIcon> _spawnedBlessingIcons = new List<HonorRelicIcon>();

        private bool _isInitialized = false;

        private void Start()
        {
            if (!_isInitialized)
            {
                SubscribeEvents();
                RefreshAllRelics();
                _isInitialized = true;
            }
        }

        private void OnEnable()
        {
            if (_isInitialized)
            {
                SubscribeEvents();
                RefreshAllRelics();
            }
        }

        private void OnDisable()
        {
            UnsubscribeEvents();
        }
        private void SubscribeEvents()
        {
            UnsubscribeEvents();

            if (RelicManager.Instance != null)
            {
                RelicManager.Instance.OnRelicAcquired += HandleRelicAcquired;
                RelicManager.Instance.OnRelicRemoved += HandleRelicRemoved;
                RelicManager.Instance.OnRelicActivated += HandleRelicActivated;
            }

            if (OracleManager.Instance != null)
            {
                OracleManager.Instance.OnBlessingApplied += HandleBlessingApplied;
                OracleManager.Instance.OnBlessingExpired += HandleBlessingExpired;
            }
        }

        private void UnsubscribeEvents()
        {
            if (RelicManager.Instance != null)
            {
                RelicManager.Instance.OnRelicAcquired -= HandleRelicAcquired;
                RelicManager.Instance.OnRelicRemoved -= HandleRelicRemoved;
                RelicManager.Instance.OnRelicActivated -= HandleRelicActivated;
            }

            if (OracleManager.Instance != null)
            {
                OracleManager.Instance.OnBlessingApplied -= HandleBlessingApplied;
                OracleManager.Instance.OnBlessingExpired -= HandleBlessingExpired;
            }
        }

        private void RefreshAllRelics()
        {
            foreach (var icon in _spawnedRelicIcons)
            {
                if (icon != null) Destroy(icon.gameObject);
            }
            foreach (var icon in _spawnedBlessingIcons)
            {
                if (icon != null) Destroy(icon.gameObject);
            }
            _spawnedRelicIcons.Clear();
            _spawnedBlessingIcons.Clear();

            if (RelicManager.Instance != null)
            {
                foreach (var relic in RelicManager.Instance.ActiveRelics)
                {
                    SpawnRelicIcon(relic);
                }
            }

            if (OracleManager.Instance != null)
            {
                foreach (var blessing in OracleManager.Instance.ActiveBlessings)
                {
                    SpawnBlessingIcon(blessing.Blessing);
                }
            }

            UpdateCounter();
        }

        private void HandleRelicAcquired(HonorRelicSO relic)
        {
            SpawnRelicIcon(relic);
            UpdateCounter();
        }

        private void HandleRelicRemoved(HonorRelicSO relic)
        {
            var icon = _spawnedRelicIcons.Find(i => i.RelicData == relic);
            if (icon != null)
            {
                _spawnedRelicIcons.Remove(icon);
                Destroy(icon.gameObject);
            }
            UpdateCounter();
        }

        private void HandleRelicActivated(HonorRelicSO relic, RelicTrigger trigger)
        {
            var icon = _spawnedRelicIcons.Find(i => i.RelicData == relic);
            if (icon != null)
            {
                icon.PlayPulseAnimation();
            }
        }

        private void HandleBlessingApplied(OracleBlessingSO blessing)
        {
            SpawnBlessingIcon(blessing);
        }

        private void HandleBlessingExpired(OracleBlessingSO blessing)
        {
            var icon = _spawnedBlessingIcons.Find(i => i.BlessingData == blessing);
            if (icon != null)
            {
                _spawnedBlessingIcons.Remove(icon);
                Destroy(icon.gameObject);
            }
        }
        private void SpawnRelicIcon(HonorRelicSO relic)
        {
            if (relic == null)
            {
                Debug.LogError("[HonorRelicBarUI] Relic is null!");
                return;
            }

            if (relic.Icon == null)
            {
                Debug.LogWarning($"[HonorRelicBarUI] Relic '{relic.RelicName}' has no Icon! Um quadrado branco será exibido.");
            }

            if (_relicIconPrefab == null)
            {
                Debug.LogError("[HonorRelicBarUI] _relicIconPrefab is null! Assign it in Inspector.");
                return;
            }

            var go = Instantiate(_relicIconPrefab, _relicContainer);

            var icon = go.GetComponent<HonorRelicIcon>();
            if (icon == null)
            {
                icon = go.AddComponent<HonorRelicIcon>();
            }

            var robustTrigger = go.GetComponent<Forge.View.UI.Core.RobustTooltipTrigger>();
            if (robustTrigger != null)
            {
                Destroy(robustTrigger);
            }

            icon.SetTooltip(_sharedTooltip);
            icon.Setup(relic);
            _spawnedRelicIcons.Add(icon);
        }

        private void SpawnBlessingIcon(OracleBlessingSO blessing)
        {
            if (blessing == null)
            {
                Debug.LogError("[HonorRelicBarUI] Blessing is null!");
                return;
            }

            if (blessing.Icon == null)
            {
                Debug.LogWarning($"[HonorRelicBarUI] Blessing '{blessing.BlessingName}' has no Icon! Um quadrado branco será exibido.");
            }

            if (_relicIconPrefab == null)
            {
                Debug.LogError("[HonorRelicBarUI] _relicIconPrefab is null! Assign it in Inspector.");
                return;
            }

            var go = Instantiate(_relicIconPrefab, _relicContainer);

            var icon = go.GetComponent<HonorRelicIcon>();
            if (icon == null)
            {
                icon = go.AddComponent<HonorRelicIcon>();
            }

            var robustTrigger = go.GetComponent<Forge.View.UI.Core.RobustTooltipTrigger>();
            if (robustTrigger != null)
            {
                Destroy(robustTrigger);
            }

            icon.SetTooltip(_sharedTooltip);
            icon.Setup(blessing);
            _spawnedBlessingIcons.Add(icon);
        }

        private void UpdateCounter()
        {
            if (_counterText != null && RelicManager.Instance != null)
            {
                _counterText.text = $"{RelicManager.Instance.RelicCount}/{RelicManager.Instance.MaxRelics}";
                
                if (RelicManager.Instance.IsAtCap)
                {
                    _counterText.color = Color.yellow;
                }
                else
                {
                    _counterText.color = Color.white;
                }
            }
        }
    }
}
