using System.Collections;
using UnityEngine;

namespace Forge.Core.VFX.Abilities {
    /// <summary>
    /// Tempestade: múltiplos raios caindo em posições aleatórias na área.
    /// </summary>
    public static class ThunderstormVFX {
        /// <summary>
        /// Efeito stormCloud: múltiplos raios caindo aleatoriamente na área.
        /// </summary>
        public static IEnumerator Play(MonoBehaviour runner, Vector3 center, int lightningCount,
            float radius, float delayBetween, System.Action<Vector3> onStrike) {
            for (int i = 0; i < lightningCount; i++) {
                Vector2 rand = Random.insideUnitCircle * radius;
                Vector3 strikePos = center + new Vector3(rand.x, 0, rand.y);

                onStrike?.Invoke(strikePos);

                yield return new WaitForSeconds(delayBetween);
            }
        }
    }
}
