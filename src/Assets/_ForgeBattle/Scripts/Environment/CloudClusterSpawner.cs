/*
 * Places cloud billboard copies of a prefab around this object's position using a profile, either
 * on a jittered grid clipped to a circle or as random flattened clusters. Spawn calls Clear first,
 * so each call replaces the previous set. Every spawned object gets a CloudDrift component,
 * reusing one the prefab already carries, which is initialised with the profile and this spawner
 * and tracked in a list. UpdateActiveClouds pushes a new profile to the tracked clouds without
 * respawning them. Clear destroys the tracked clouds and then every remaining child of this
 * transform, choosing Destroy or DestroyImmediate by play mode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ForgeBattle.Environment
{
    /// <summary>
    /// Responsável por gerar, limpar e distribuir os aglomerados de nuvens
    /// no espaço 3D com base no perfil ativo configurado.
    /// </summary>
    [AddComponentMenu("ForgeBattle/Environment/Cloud Cluster Spawner")]
    public class CloudClusterSpawner : MonoBehaviour
    {
        [Header("Referências")]
        [Tooltip("Prefab do billboard (quad) contendo o Material SH_VolumetricCloud.")]
        public GameObject CloudBillboardPrefab;

        /// <summary>
        /// Entries can become null once their objects are destroyed elsewhere, which is why every
        /// loop over this list checks for null.
        /// </summary>
        private List<CloudDrift> _activeClouds = new List<CloudDrift>();

        /// <summary>
        /// Gera os aglomerados de nuvens com base no perfil informado.
        /// </summary>
        public void Spawn(CloudProfile profile)
        {
            // Clearing happens before the null checks, so a missing prefab or profile still leaves
            // the spawner empty rather than keeping old clouds.
            Clear();

            if (CloudBillboardPrefab == null || profile == null)
            {
                return;
            }

            if (profile.LayoutMode == CloudLayoutMode.SeaOfCloudsGrid)
            {
                // Flooring the step at 10 bounds the number of grid points. For example, radius 50
                // with spacing 10 gives 11 by 11 = 121 candidates before circle clipping. A radius
                // of 0 yields the single point (0,0), and a negative radius runs no iterations.
                float spacing = Mathf.Max(10f, profile.GridSpacing);
                float radius = profile.SpawnAreaRadius;
                float radiusSq = radius * radius;

                for (float x = -radius; x <= radius; x += spacing)
                {
                    for (float z = -radius; z <= radius; z += spacing)
                    {
                        // Points outside the disk, such as the grid corners, are skipped, so the
                        // grid fills a circle rather than a square.
                        if ((x * x + z * z) > radiusSq) continue;

                        // Horizontal jitter stays within 45% of the spacing, under half a cell, so
                        // each cloud stays inside its own grid cell. Vertical jitter is applied
                        // separately per cloud.
                        Vector3 localOffset = new Vector3(
                            Random.Range(-spacing * 0.45f, spacing * 0.45f),
                            Random.Range(-profile.CloudHeightVariation, profile.CloudHeightVariation),
                            Random.Range(-spacing * 0.45f, spacing * 0.45f)
                        );

                        // The offset is added to the world position only, so this transform's
                        // rotation and scale do not affect the layout.
                        Vector3 pos = transform.position + new Vector3(x, profile.CloudBaseHeight, z) + localOffset;
                        // Parenting to this transform lets Clear's child sweep find the clouds
                        // even if the tracking list is lost.
                        GameObject go = Instantiate(CloudBillboardPrefab, pos, Quaternion.identity, this.transform);
                        float scale = Random.Range(profile.ScaleMin, profile.ScaleMax);
                        go.transform.localScale = Vector3.one * scale;

                        CloudDrift drift = go.GetComponent<CloudDrift>();
                        if (drift == null)
                        {
                            drift = go.AddComponent<CloudDrift>();
                        }

                        drift.Init(profile, this);
                        _activeClouds.Add(drift);
                    }
                }
                return;
            }

            // Cluster mode: each cluster centre is drawn uniformly inside a disk of
            // SpawnAreaRadius around this object.
            for (int c = 0; c < profile.NumberOfClusters; c++)
            {
                // 1. Determina o centro do cluster
                Vector2 circle = Random.insideUnitCircle * profile.SpawnAreaRadius;
                Vector3 clusterCenter = new Vector3(circle.x, 0, circle.y);
                // The height variation is rolled once per cluster, so all billboards in a cluster
                // share this base before their own small offset.
                float baseHeight = profile.CloudBaseHeight + Random.Range(-profile.CloudHeightVariation, profile.CloudHeightVariation);
                clusterCenter.y = baseHeight;

                // 2. Determina quantidade de billboards neste cluster
                int count = profile.BillboardsPerCluster + Random.Range(-2, 3);
                // The integer Random.Range(-2, 3) adds -2 to +2. With BillboardsPerCluster = 1, a
                // roll of -2 would give -1, which is raised to 1 here, so every cluster has at
                // least one billboard.
                count = Mathf.Max(1, count);

                for (int i = 0; i < count; i++)
                {
                    // Nuvens no CAPCOM ficam levemente achatadas no eixo Y
                    Vector3 localOffset = Random.insideUnitSphere * profile.ClusterRadius;
                    // Vertical spread is cut to 15%. With ClusterRadius 20, the y offset stays
                    // within ±3 while x and z reach ±20.
                    localOffset.y *= 0.15f;

                    Vector3 pos = transform.position + clusterCenter + localOffset;
                    GameObject go = Instantiate(CloudBillboardPrefab, pos, Quaternion.identity, this.transform);

                    // Randomiza a escala do billboard individualmente
                    float scale = Random.Range(profile.ScaleMin, profile.ScaleMax);
                    go.transform.localScale = Vector3.one * scale;

                    // Registra com o script CloudDrift
                    CloudDrift drift = go.GetComponent<CloudDrift>();
                    if (drift == null)
                    {
                        drift = go.AddComponent<CloudDrift>();
                    }

                    drift.Init(profile, this);
                    _activeClouds.Add(drift);
                }
            }
        }

        /// <summary>
        /// Força uma atualização parametrizada de todos os clouds já existentes.
        /// </summary>
        public void UpdateActiveClouds(CloudProfile profile)
        {
            // Only settings carried by the profile change here. Positions and the number of clouds
            // stay as last spawned, and the layout mode is not re-evaluated.
            foreach (var cloud in _activeClouds)
            {
                if (cloud != null)
                {
                    cloud.ApplyProfile(profile);
                }
            }
        }

        /// <summary>
        /// Remove e destrói todos os aglomerados filhos gerados.
        /// </summary>
        public void Clear()
        {
            // Limpa usando a lista rastreada primeiro (mais seguro e performático que GetComponentsInChildren)
            foreach (var cloud in _activeClouds)
            {
                if (cloud != null)
                {
                    // In edit mode Destroy cannot be used, so DestroyImmediate removes the objects
                    // right away. In play mode destruction is deferred to the end of the frame.
                    if (Application.isPlaying)
                    {
                        Destroy(cloud.gameObject);
                    }
                    else
                    {
                        DestroyImmediate(cloud.gameObject);
                    }
                }
            }
            _activeClouds.Clear();

            // Garantia adicional: varre e deleta quaisquer filhos órfãos do transform
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                // The sweep runs from the last index down so that children removed immediately in
                // edit mode do not shift the indices still to be visited. It removes every child,
                // not only clouds.
                Transform child = transform.GetChild(i);
                if (child != null)
                {
                    if (Application.isPlaying)
                    {
                        Destroy(child.gameObject);
                    }
                    else
                    {
                        DestroyImmediate(child.gameObject);
                    }
                }
            }
        }
    }
}
