using System.Collections;
using UnityEngine;
using Forge.Core.Abilities.VFX;

namespace Forge.Core.VFX.Abilities
{
    /// <summary>
    /// VFX for Tsunami line sweep ability.
    /// Sweeps across the ground spawning water segments along the path.
    /// </summary>
    public static class TsunamiVFX
    {
        public static IEnumerator Play(MonoBehaviour runner,
            Vector3 origin, Vector3 direction,
            float width, float length, float speed, float duration,
            Color color,
            System.Action onComplete)
        {
            // onComplete still fires when there is no runner, so callers waiting on it are
            // released.
            if (runner == null) { onComplete?.Invoke(); yield break; }

            GameObject mainWavePrefab = null;
            GameObject splashPrefab = null;

            Vector3 normDir = direction.normalized;
            // This is the lateral axis on the ground plane. A vertical or zero direction
            // normalizes to zero and stacks every segment at the step center.
            Vector3 rightDir = Vector3.Cross(Vector3.up, normDir).normalized;

            float elapsed = 0f;
            float stepInterval = 0.15f; // Interval between spawning each step along path

            while (elapsed < duration)
            {
                // The first step sits at origin; later steps are speed × elapsed along the path.
                float distance = speed * elapsed;
                Vector3 stepCenter = origin + normDir * distance;

                // Number of water segments across the lateral width
                int segmentsAcross = Mathf.Clamp(Mathf.RoundToInt(width / 2.5f), 3, 6);
                // Width 10 gives 4 segments spaced 3.33 apart at offsets -5, -1.67, 1.67 and 5.
                // Width 5 rounds to 2 and is clamped up to 3.
                float stepSpacing = width / Mathf.Max(1, segmentsAcross - 1);

                for (int i = 0; i < segmentsAcross; i++)
                {
                    float offset = -width * 0.5f + (i * stepSpacing);
                    Vector3 segPos = stepCenter + rightDir * offset;

                    // Raycast down to find terrain/ground collider height
                    if (Physics.Raycast(segPos + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 10f))
                    {
                        // The probe starts 5 above the path point and reaches 5 below it. With no
                        // hit, the segment keeps the path height.
                        segPos = hit.point;
                    }

                    // Alternate between main wave and splash for visual variety
                    GameObject prefabToSpawn = (i % 2 == 0 && mainWavePrefab != null) ? mainWavePrefab : splashPrefab;

                    if (prefabToSpawn != null)
                    {
                        GameObject water = Object.Instantiate(prefabToSpawn, segPos, Quaternion.LookRotation(normDir));
                        water.transform.localScale = Vector3.one * Random.Range(1.2f, 1.8f);
                        // Auto-destroy after the particle lifetime expires
                        Object.Destroy(water, 2.5f);
                    }
                }

                yield return new WaitForSeconds(stepInterval);
                // elapsed counts whole steps, so the step count is ceil(duration / 0.15); a
                // duration of 1 gives 7 steps.
                elapsed += stepInterval;
            }

            onComplete?.Invoke();
        }
    }
}
