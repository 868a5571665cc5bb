/*
 * Coroutine that steps along a chain of points, calling onChain with each point index after the
 * first, 0.08 seconds apart.
 */
using System.Collections;
using UnityEngine;
using Forge.Core.Abilities.VFX;

namespace Forge.Core.VFX.Abilities
{
    /// <summary>
    /// VFX for AoE chain lightning ability.
    /// </summary>
    public static class ChainLightningVFX
    {
        public static IEnumerator Play(MonoBehaviour runner, Vector3[] chainPoints, Color color, System.Action<int> onChain)
        {
            if (AbilityVFXSystem.Instance == null) yield break;

            // N points give N-1 calls with indices 1 to N-1, and each call comes before its wait.
            // One point gives no calls.
            for (int i = 0; i < chainPoints.Length - 1; i++)
            {
                onChain?.Invoke(i + 1);
                yield return new WaitForSeconds(0.08f);
            }
        }
    }
}
