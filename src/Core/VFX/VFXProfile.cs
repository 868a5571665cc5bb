using Forge.Core.Enums;
using UnityEngine;

namespace Forge.Core.VFX {
    /// <summary>
    /// Configuracao global de proceduralidade do VFX.
    /// </summary>
    [CreateAssetMenu(menuName = "Forge/VFX/VFX Profile")]
    public class VFXProfile : ScriptableObject {
        public bool EnableProceduralFallback = true;
    }
}
