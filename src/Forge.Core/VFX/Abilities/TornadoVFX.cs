/*
 * Coroutine that builds three spiral LineRenderers under one root object. Each frame it redraws
 * them around the root, moves the root in a random horizontal direction at moveSpeed, and reports
 * the new position through onPositionUpdate. When the duration ends it destroys the root together
 * with its children.
 */
using System.Collections;
using UnityEngine;
using Forge.Core.Abilities.VFX;

namespace Forge.Core.VFX.Abilities
{
    /// <summary>
    /// VFX for tornado damage-over-time ability.
    /// </summary>
    public static class TornadoVFX
    {
        public static IEnumerator Play(MonoBehaviour runner, Vector3 startPos, float radius, float duration, float moveSpeed, Color color, System.Action<Vector3> onPositionUpdate)
        {
            if (AbilityVFXSystem.Instance == null) yield break;

            GameObject go = new GameObject("TornadoVFX");
            go.transform.position = startPos;

            int spiralCount = 3;
            LineRenderer[] spirals = new LineRenderer[spiralCount];
            int segments = 20;
            float height = 5f;

            for (int i = 0; i < spiralCount; i++)
            {
                GameObject lObj = new GameObject($"Spiral_{i}");
                lObj.transform.SetParent(go.transform);
                LineRenderer lr = lObj.AddComponent<LineRenderer>();
                lr.material = new Material(Shader.Find("Sprites/Default"));
                lr.startColor = color;
                lr.endColor = new Color(color.r, color.g, color.b, 0f);
                lr.widthMultiplier = 0.08f;
                lr.positionCount = segments;
                lr.useWorldSpace = true;
                spirals[i] = lr;
            }

            float elapsed = 0f;
            float rotation = 0f;
            // Random XZ direction scaled to moveSpeed; if both random values are near zero,
            // normalized yields zero and the tornado stays in place.
            Vector3 velocity = new Vector3(Random.Range(-1f, 1f), 0, Random.Range(-1f, 1f)).normalized * moveSpeed;

            // The go != null check ends the loop early if something else destroys the root.
            while (elapsed < duration && go != null)
            {
                // Spin rate is 360 degrees per second, tied to frame time rather than frame count.
                rotation += Time.deltaTime * 360f;
                Vector3 basePos = go.transform.position;

                for (int i = 0; i < spiralCount; i++)
                {
                    // The three spirals are spaced 120 degrees apart, and each one winds two full
                    // turns (720 degrees) from base to top.
                    float angleStep = 360f / spiralCount * i;
                    for (int j = 0; j < segments; j++)
                    {
                        // t runs from 0 to 1 across the 20 points, so point 0 sits on the base at
                        // full radius and point 19 sits 5 units up at 0.4 times the radius.
                        float t = j / (float)(segments - 1);
                        float angle = (rotation + angleStep + t * 720f) * Mathf.Deg2Rad;
                        float r = radius * (1f - t * 0.6f);
                        Vector3 p = basePos + new Vector3(Mathf.Cos(angle) * r, t * height, Mathf.Sin(angle) * r);
                        spirals[i].SetPosition(j, p);
                    }
                }

                // basePos was read before this move, so the spirals are drawn at the root's
                // position from the start of the frame.
                go.transform.position += velocity * Time.deltaTime;
                onPositionUpdate?.Invoke(go.transform.position);
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (go != null) Object.Destroy(go);
        }
    }
}
