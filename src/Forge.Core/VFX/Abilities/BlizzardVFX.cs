/*
 * Coroutine that waits out a blizzard zone's duration in 0.3-second steps and returns at once when
 * AbilityVFXSystem has no instance.
 */
using System.Collections;
using UnityEngine;
using Forge.Core.Abilities.VFX;

namespace Forge.Core.VFX.Abilities
{
    /// <summary>
    /// VFX for blizzard slow zone ability.
    /// </summary>
    public static class BlizzardVFX
    {
        public static IEnumerator Play(MonoBehaviour runner, Vector3 center, float radius, float duration, Color color)
        {
            if (AbilityVFXSystem.Instance == null) yield break;

            float elapsed = 0f;
            float tick = 0.3f;
            // Elapsed is checked before each wait, so the total rounds up to whole ticks: a
            // duration of 1.0 gives four waits, or 1.2 seconds.
            while (elapsed < duration)
            {
                yield return new WaitForSeconds(tick);
                elapsed += tick;
            }
        }
    }
}
