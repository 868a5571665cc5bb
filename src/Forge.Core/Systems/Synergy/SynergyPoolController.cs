using System;
using System.Collections.Generic;
using UnityEngine;

namespace Forge.Core.Systems.Synergy
{
    /// <summary>
    /// Gerencia a pool de sinergias que o jogador tem ativas em uma partida.
    /// </summary>
    public class SynergyPoolController : MonoBehaviour
    {
        /// <summary>
        /// Only the first instance survives. A duplicate destroys its whole GameObject.
        /// </summary>
        public static SynergyPoolController Instance { get; private set; }

        [Header("Config")]
        [SerializeField] private SynergyDatabaseSO _database;
        [SerializeField] private int _maxPoolSize = 5;

        private List<SynergyDefinitionSO> _activePool = new List<SynergyDefinitionSO>();
        public int MaxPoolSize => _maxPoolSize;
        
        public event Action OnPoolChanged;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Initialize fallback if empty manually, or expect D-08/Lobby to configure it.
            InitializePool();
        }

        /// <summary>
        /// The pool loads from the saved run while a run is active. Unknown ids and repeated ids
        /// are skipped, and the saved list is taken without applying _maxPoolSize.
        /// </summary>
        public void InitializePool()
        {
            _activePool.Clear();
            
            // Tenta carregar do SaveData se estiver em Run
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null && SaveManager.Instance.CurrentRun.IsRunActive)
            {
                var savedPool = SaveManager.Instance.CurrentRun.ActiveSynergyPoolIds;
                if (savedPool != null && savedPool.Count > 0)
                {
                    foreach (var id in savedPool)
                    {
                        var synergy = _database.GetById(id);
                        if (synergy != null && !_activePool.Contains(synergy))
                        {
                            _activePool.Add(synergy);
                        }
                    }
                }
            }

            // Se mesmo assim estiver vazia -> Carrega os Defaults do Database até o limite da pool
            if (_activePool.Count == 0 && _database != null)
            {
                var defaults = _database.GetDefaults();
                foreach (var syn in defaults)
                {
                    if (_activePool.Count >= _maxPoolSize) break;
                    if (!_activePool.Contains(syn))
                    {
                        _activePool.Add(syn);
                    }
                }
            }

            // Raised on every call, even when the resulting pool is empty or unchanged.
            OnPoolChanged?.Invoke();
        }

        public IReadOnlyList<SynergyDefinitionSO> GetActivePool()
        {
            // Returns the live list behind a read-only interface, so a holder sees later swaps and
            // replacements.
            return _activePool;
        }

        /// <summary>
        /// Retorna a lista de TODAS as sinergias liberadas pelo jogador atualmente (Desbloqueadas + Defaults)
        /// </summary>
        public List<SynergyDefinitionSO> GetUnlockedSynergies()
        {
            var unlocked = new List<SynergyDefinitionSO>();
            if (_database == null) return unlocked;

            // Fallback na falta de profile, puxa os DEFAULTS nativos do Database
            unlocked.AddRange(_database.GetDefaults());

            // Puxa o que o jogador comprou/encontrou na campanha se houver
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentProfile != null)
            {
                var profileUnlocked = SaveManager.Instance.CurrentProfile.UnlockedSynergyIds;
                if (profileUnlocked != null)
                {
                    foreach (var id in profileUnlocked)
                    {
                        var syn = _database.GetById(id);
                        if (syn != null && !unlocked.Contains(syn))
                        {
                            unlocked.Add(syn);
                        }
                    }
                }
            }
            return unlocked;
        }

        /// <summary>
        /// Substitui completamente a pool ativa (ex: D-14 na seleção no Lobby).
        /// </summary>
        public bool SetActivePool(List<SynergyDefinitionSO> newPool)
        {
            // Only null and size are checked; the given list is copied as is.
            if (newPool == null || newPool.Count > _maxPoolSize) return false;
            
            _activePool.Clear();
            _activePool.AddRange(newPool);
            
            SaveActivePool();
            OnPoolChanged?.Invoke();
            
            return true;
        }

        /// <summary>
        /// Troca UMA sinergia da pool ativa por outra (ex: D-09 Desafio Ranqueado)
        /// </summary>
        public bool SwapSynergy(int slotIndex, SynergyDefinitionSO newSynergy)
        {
            // The bound is the maximum pool size, not the current count, so an index past the end
            // is accepted and padded.
            if (slotIndex < 0 || slotIndex >= _maxPoolSize)
                return false;
            
            // Garante que a lista subjacente comporte usar o array/slot
            while (_activePool.Count <= slotIndex)
            {
                // The null padding is removed again below. For a pool of 2 and slotIndex 4, the
                // list pads to 5, sets index 4, then compacts to 3 with the new synergy at index
                // 2.
                _activePool.Add(null);
            }

            // Impede sinergia duplicada em outro slot
            for (int i = 0; i < _activePool.Count; i++)
            {
                // Duplicates are matched by SynergyId, not by reference. Replacing a slot with the
                // synergy it already holds is allowed.
                if (i != slotIndex && _activePool[i] != null && _activePool[i].SynergyId == newSynergy.SynergyId)
                {
                    return false; // Já existe em outro slot
                }
            }

            _activePool[slotIndex] = newSynergy;
            // Compaction means slot indices are not stable across swaps.
            _activePool.RemoveAll(s => s == null);

            SaveActivePool();
            OnPoolChanged?.Invoke();
            return true;
        }

        private void SaveActivePool()
        {
            // Persists only while a run exists. Otherwise the change lives only in memory until
            // the next InitializePool overwrites it.
            if (SaveManager.Instance != null && SaveManager.Instance.CurrentRun != null)
            {
                SaveManager.Instance.CurrentRun.ActiveSynergyPoolIds.Clear();
                foreach (var syn in _activePool)
                {
                    if (syn != null) SaveManager.Instance.CurrentRun.ActiveSynergyPoolIds.Add(syn.SynergyId);
                }
                SaveManager.Instance.SaveCurrentRun(false);
            }
        }
    }
}
