using System.Collections;
using UnityEngine;

namespace Forge.Core.VFX.Abilities {
    /// <summary>
    /// Meteoro: objeto caindo do céu até o ponto de impacto.
    /// </summary>
    public static class MeteorShowerVFX {
        /// <summary>
        /// Meteor Falling: Usa os prefabs de queda e de impacto, se fornecidos.
        /// </summary>
        public static IEnumerator PlayMeteor(MonoBehaviour runner, Vector3 landPos, float impactRadius,
            float fallDuration, Color color, System.Action onImpact,
            GameObject meteorPrefab = null, GameObject impactPrefab = null) {
            if (Forge.Core.Abilities.VFX.AbilityVFXSystem.Instance == null) {
                onImpact?.Invoke();
                yield break;
            }

            // Meteoro cai de longe com leve desvio lateral aleatório
            Vector3 startPos = landPos + Vector3.up * 18f
                + new Vector3(Random.Range(-2.5f, 2.5f), 0f, Random.Range(-2.5f, 2.5f));

            // Se tiver prefab, instancia o objeto de queda
            GameObject meteorObj = null;
            if (meteorPrefab != null) {
                Vector3 dir = (landPos - startPos).normalized;
                meteorObj = Object.Instantiate(meteorPrefab, startPos, Quaternion.LookRotation(dir));
            }

            float elapsed = 0f;
            while (elapsed < fallDuration) {
                if (meteorObj == null) break;

                float t = elapsed / fallDuration;
                Vector3 pos = Vector3.Lerp(startPos, landPos + Vector3.up * 0.3f, Mathf.Pow(t, 0.7f));
                meteorObj.transform.position = pos;

                elapsed += Time.deltaTime;
                yield return null;
            }

            // Destrói objeto de queda ao impactar
            if (meteorObj != null) Object.Destroy(meteorObj);

            onImpact?.Invoke();

            // Impacto (Prefab)
            if (impactPrefab != null) {
                var impactInst = Object.Instantiate(impactPrefab, landPos, Quaternion.identity);
                Object.Destroy(impactInst, 3f);
            }
        }
    }
}
