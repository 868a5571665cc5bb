using UnityEngine;
using Forge.Core.Data;
using Forge.View.Animation;

namespace Forge.Core.Logic.Handlers
{
    /// <summary>
    /// Temporary component that guards against Unity Animator resetting materials.
    /// 
    /// Problem: Unity's Animator re-applies the Animation Clip's keyframe values 
    /// each time the GameObject is enabled (especially when renderer transitions
    /// from off-screen to visible), which can leave the renderers with the wrong material.
    /// 
    /// Solution: This component hooks into OnEnable/OnBecameVisible and
    /// restores the correct materials.
    /// It auto-destroys after the evolution completes.
    /// </summary>
    public class EvolutionMaterialGuard : MonoBehaviour
    {
        private Renderer[] _guardedRenderers;
        private Material[] _correctMaterials;
        private bool _evolutionComplete = false;
        private bool _isShiny = false;
        private System.Func<UnitStatsSO> _getStats;

        /// <summary>
        /// Starts guarding the materials.
        /// </summary>
        public void BeginGuarding()
        {
            _evolutionComplete = false;
        }

        /// <summary>
        /// Sets the materials that should be protected from Animator overwrite.
        /// </summary>
        public void SetCorrectMaterials(Renderer[] renderers, Material[] materials, bool isShiny, System.Func<UnitStatsSO> getStats)
        {
            _guardedRenderers = renderers;
            _correctMaterials = materials;
            _isShiny = isShiny;
            _getStats = getStats;
        }

        /// <summary>
        /// Called by evolution state to signal completion — guard self-destructs.
        /// </summary>
        public void EvolutionFinished()
        {
            _evolutionComplete = true;
            Destroy(this, 0.5f); // Small delay to ensure no final frame override
        }

        private void OnEnable()
        {
            if (!_evolutionComplete)
            {
                EnforceCorrectMaterial();
            }
        }

        private void OnBecameVisible()
        {
            if (!_evolutionComplete)
            {
                EnforceCorrectMaterial();
            }
        }

        private void EnforceCorrectMaterial()
        {
            if (_guardedRenderers == null || _correctMaterials == null) return;
            
            var stats = _getStats?.Invoke();
            for (int i = 0; i < _guardedRenderers.Length && i < _correctMaterials.Length; i++)
            {
                if (_guardedRenderers[i] == null || _correctMaterials[i] == null) continue;
                
                // Check whether the renderer currently shows the silhouette material
                if (_guardedRenderers[i].material.shader.name == "Forge/EvolutionSilhouette")
                {
                    // Restore the correct material
                    _guardedRenderers[i].material = _correctMaterials[i];
                    
                    // Re-apply colors
                    if (_isShiny && stats != null && _correctMaterials[i].HasProperty("_BaseColor1"))
                    {
                        Forge.View.Animation.ShinyVisualsUtility.ConfigureShinyMaterial(_guardedRenderers[i].material, stats);
                    }
                }
            }
        }
    }
}
