using System.Collections;
using UnityEngine;

namespace Forge.Core.VFX.Abilities {
    /// <summary>
    /// Terremoto: ondas disparadas a partir do epicentro.
    /// </summary>
    public static class EarthquakeVFX {
        /// <summary>
        /// Efeito shockWave: dispara uma onda por intervalo a partir do epicentro.
        /// </summary>
        public static IEnumerator Play(MonoBehaviour runner, Vector3 epicenter, int waveCount, float maxRadius, float waveInterval, Color color, System.Action<int> onWave) {
            if (Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance == null) yield break;

            for (int i = 0; i < waveCount; i++) {
                onWave?.Invoke(i);
                yield return new WaitForSeconds(waveInterval);
            }
        }

    }
}
