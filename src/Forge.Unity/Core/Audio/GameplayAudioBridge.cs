/*
 * Plays non-positional sounds through AudioManager.PlayUI for evolution, absorption, purchase and
 * sale events on the current BattleEventBus. Update compares the stored bus with
 * BattleEventBus.Instance every frame. It moves the four handlers to a new instance, or drops them
 * when the instance becomes null, and OnDestroy detaches them from the last bus.
 */
using UnityEngine;
using Forge.Core.Systems.Events;
using Forge.Core.Logic;
using Forge.Core.Data;
using Forge.Core.Audio;

namespace Forge.Core.Audio
{
    /// <summary>
    /// Bridges gameplay events (purchases, sales, evolutions, absorptions) with audio.
    /// </summary>
    public class GameplayAudioBridge : MonoBehaviour
    {
        /// <summary>
        /// The purchase and sale cues are fixed. The evolution and absorption cues are used only
        /// when the unit's stats supply no cue with clips.
        /// </summary>
        [Header("Global Fallbacks")]
        [SerializeField] private AudioCueSO _fallbackEvolutionSound;
        [SerializeField] private AudioCueSO _fallbackAbsorptionSound;
        [SerializeField] private AudioCueSO _buyUnitSound;
        [SerializeField] private AudioCueSO _sellUnitSound;
        [SerializeField] private AudioCueSO _uiClickSound;

        private BattleEventBus _currentBus;

        /// <summary>
        /// Unsubscribe runs before the reassignment, so the handlers come off the old bus and not
        /// the new one.
        /// </summary>
        private void Update()
        {
            if (_currentBus != BattleEventBus.Instance)
            {
                Unsubscribe();
                _currentBus = BattleEventBus.Instance;
                Subscribe();
            }
        }

        private void Subscribe()
        {
            if (_currentBus != null)
            {
                _currentBus.OnEvolutionComplete += HandleEvolutionComplete;
                _currentBus.OnAbsorptionComplete += HandleAbsorptionComplete;
                _currentBus.OnUnitPurchased += HandleUnitPurchased;
                _currentBus.OnUnitSold += HandleUnitSold;
            }
        }

        private void Unsubscribe()
        {
            if (_currentBus != null)
            {
                _currentBus.OnEvolutionComplete -= HandleEvolutionComplete;
                _currentBus.OnAbsorptionComplete -= HandleAbsorptionComplete;
                _currentBus.OnUnitPurchased -= HandleUnitPurchased;
                _currentBus.OnUnitSold -= HandleUnitSold;
            }
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        private void HandleEvolutionComplete(EvolutionEventData data)
        {
            if (data.Unit == null) return;
            
            // Como a BattleEventBus usa o mesmo evento pra DE-volução, só tocamos o som se realmente EVOLUIU de fato.
            if (data.ToStage <= data.FromStage) return; 

            // The lookup order is OldStats (the stats before the change), then the unit's current
            // Stats, then the fallback, and a cue without clips is skipped at each level. For
            // example, if OldStats has no EvolutionSound but the evolved Stats does, the evolved
            // cue plays.
            AudioCueSO finalEvolutionSound = (data.OldStats != null && data.OldStats.EvolutionSound != null && data.OldStats.EvolutionSound.HasClips) 
                ? data.OldStats.EvolutionSound 
                : (data.Unit.Stats?.EvolutionSound != null && data.Unit.Stats.EvolutionSound.HasClips) ? data.Unit.Stats.EvolutionSound : _fallbackEvolutionSound;
            
            if (finalEvolutionSound != null)
            {
                AudioManager.Instance.PlayUI(finalEvolutionSound);
            }
        }
        
        private void HandleAbsorptionComplete(AbsorptionEventData data)
        {
            if (data.Absorber == null) return;
            
            // Only the absorber's stats are consulted, and a null Stats falls through to the
            // fallback.
            AudioCueSO finalAbsorptionSound = (data.Absorber.Stats?.AbsorptionSound != null && data.Absorber.Stats.AbsorptionSound.HasClips) 
                ? data.Absorber.Stats.AbsorptionSound : _fallbackAbsorptionSound;
            
            if (finalAbsorptionSound != null)
            {
                AudioManager.Instance.PlayUI(finalAbsorptionSound);
            }
        }

        /// <summary>
        /// The unit and shiny flag are ignored, so every purchase plays the same cue; likewise
        /// every sale plays the same cue whatever the gold amount.
        /// </summary>
        private void HandleUnitPurchased(UnitStatsSO unit, bool isShiny)
        {
            if (_buyUnitSound != null)
            {
                AudioManager.Instance.PlayUI(_buyUnitSound);
            }
        }

        private void HandleUnitSold(UnitEntity unit, int gold)
        {
            if (_sellUnitSound != null)
            {
                AudioManager.Instance.PlayUI(_sellUnitSound);
            }
        }
    }
}
