/*
 * Keeps one scene-wide instance that supplies advisors from a configured database, filters them by
 * unlock state stored in the current save profile, and tracks the active advisor.
 * GetRandomAdvisors draws from either all advisors or only unlocked ones, shuffles them and
 * returns up to the requested number. SelectAdvisor and ForceSetAdvisor both set CurrentAdvisor
 * and raise OnAdvisorSelected, but only SelectAdvisor then tells the game loop to continue the
 * run.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Forge.Core.Data;

namespace Forge.Core.Systems.Economy
{
    public class AdvisorManager : MonoBehaviour
    {
        [Header("Config")]
        [SerializeField] private AdvisorDatabaseSO _advisorDatabase; 
        
        public static AdvisorManager Instance { get; private set; }
        
        public event System.Action<AdvisorSO> OnAdvisorSelected;
        public AdvisorSO CurrentAdvisor { get; private set; }

        private void Awake()
        {
            // A second instance destroys its own GameObject and returns, so Instance keeps
            // pointing at the first one.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        public List<AdvisorSO> GetAllAdvisors()
        {
            if (_advisorDatabase == null || _advisorDatabase.Advisors == null) 
                return new List<AdvisorSO>();
            
            return _advisorDatabase.Advisors;
        }

        public bool IsAdvisorUnlocked(AdvisorSO advisor)
        {
            if (advisor == null) return false;
            // Default advisors count as unlocked even when there is no save profile.
            if (advisor.IsDefault) return true;

            // The unlock id falls back to the asset name when AdvisorId is empty, so saved unlock
            // ids must match whichever of the two applies.
            string idToCheck = !string.IsNullOrEmpty(advisor.AdvisorId) 
                ? advisor.AdvisorId 
                : advisor.name;

            // With no SaveManager or no current profile, every non-default advisor reads as
            // locked.
            return SaveManager.Instance != null && 
                   SaveManager.Instance.CurrentProfile != null &&
                   SaveManager.Instance.CurrentProfile.UnlockedAdvisorIds.Contains(idToCheck);
        }

        public List<AdvisorSO> GetUnlockedAdvisors()
        {
            if (_advisorDatabase == null || _advisorDatabase.Advisors == null)
                return new List<AdvisorSO>();
            
            return _advisorDatabase.Advisors.Where(a => IsAdvisorUnlocked(a)).ToList();
        }

        public List<AdvisorSO> GetRandomAdvisors(int count = 3, bool ignoreLocks = false)
        {
            List<AdvisorSO> pool = ignoreLocks ? GetAllAdvisors() : GetUnlockedAdvisors();
            
            if (pool.Count == 0) return new List<AdvisorSO>();

            // Ordering by a fresh random Guid per element shuffles the pool; a pool of 5 with
            // count 3 yields 3 distinct advisors, and a pool of 2 yields both.
            var shuffled = pool.OrderBy(x => System.Guid.NewGuid()).ToList();
            int countToTake = Mathf.Min(count, shuffled.Count);
            
            return shuffled.Take(countToTake).ToList();
        }

        public void SelectAdvisor(AdvisorSO advisor)
        {
            CurrentAdvisor = advisor;
            // Listeners hear about the selection before the game loop resumes the run.
            OnAdvisorSelected?.Invoke(advisor);
            
            if(GameLoopManager.Instance != null) 
                GameLoopManager.Instance.ContinueRunAfterAdvisorSelection();
        }

        public void ForceSetAdvisor(string advisorId)
        {
            if (_advisorDatabase == null) return;

            AdvisorSO found = _advisorDatabase.GetAdvisorById(advisorId);
            // An unknown id leaves CurrentAdvisor unchanged and raises no event.
            if (found != null)
            {
                CurrentAdvisor = found;
                OnAdvisorSelected?.Invoke(found);
            }
        }
    }
}
