/*
 * Coroutine that delays a summon and then calls onSummonComplete, and that callback also fires at
 * once when AbilityVFXSystem has no instance.
 */
using System.Collections;
using UnityEngine;
using Forge.Core.Abilities.VFX;

namespace Forge.Core.VFX.Abilities
{
    /// <summary>
    /// VFX for summon AoE ability.
    /// </summary>
    public static class SummonCircleVFX
    {
        public static IEnumerator Play(MonoBehaviour runner, Vector3 center, float radius, float duration, Color summonColor, System.Action onSummonComplete)
        {
            if (AbilityVFXSystem.Instance == null) { onSummonComplete?.Invoke(); yield break; }

            // The total delay is 40% of duration plus 0.4 seconds, so a duration of 2 gives 0.8 +
            // 0.2 + 0.2 = 1.2 seconds.
            yield return new WaitForSeconds(duration * 0.4f);
            yield return new WaitForSeconds(0.2f);
            yield return new WaitForSeconds(0.2f);

            onSummonComplete?.Invoke();
        }
    }
}
