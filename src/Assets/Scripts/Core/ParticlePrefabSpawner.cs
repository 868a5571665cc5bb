/*
 * Mirrors this object's ParticleSystem with prefab instances, in edit mode as well as play mode.
 * Each LateUpdate reads the live particles and keeps one instance per particle slot in a parallel
 * array. It creates missing instances, optionally moves, scales and tints existing ones, and
 * destroys those whose slot is empty or whose particle is nearly expired. Disabling destroys every
 * instance.
 */
using UnityEngine;

[ExecuteAlways]
public class ParticlePrefabSpawner : MonoBehaviour
{
    public GameObject prefabToSpawn;  // Reference to the prefab to be spawned.
    public Material overrideMaterial; // The material that will override the prefab's material.
    public bool followParticles = true;  // If true, instances follow their particles' position, rotation, size and color.

    private ParticleSystem ps;
    private ParticleSystem.Particle[] particles;
    /// <summary>
    /// Holds the instance for each particle slot index; a null entry means that slot has none.
    /// </summary>
    private GameObject[] instances;

    void OnEnable()
    {
        ps = GetComponent<ParticleSystem>();
        if (ps != null)
        {
            particles = new ParticleSystem.Particle[ps.main.maxParticles];
            instances = new GameObject[ps.main.maxParticles];
        }
    }

    void LateUpdate()
    {
        if (ps == null || prefabToSpawn == null)
            return;

        // If maxParticles grew, both arrays are rebuilt, clearing the old instances first so none
        // are lost from tracking.
        if (particles == null || particles.Length < ps.main.maxParticles)
        {
            particles = new ParticleSystem.Particle[ps.main.maxParticles];
            ClearInstances();
            instances = new GameObject[ps.main.maxParticles];
        }

        int particleCount = ps.GetParticles(particles);

        for (int i = 0; i < particleCount; i++)
        {
            var rotation3D = particles[i].rotation3D;
            // With 3D start rotation the particle's Y and Z angles are used; otherwise only its Z
            // angle, as the Y angle.
            var roll = ps.main.startRotation3D ? rotation3D.y : rotation3D.z;
            var sway = ps.main.startRotation3D ? rotation3D.z : 0f;

            var rot = Quaternion.Euler(0, roll, sway);

            if (instances[i] == null)
            {
                instances[i] = Instantiate(prefabToSpawn, particles[i].position, rot);
                // In edit mode the instance is hidden and not saved with the scene.
                if (!Application.isPlaying)
                    instances[i].hideFlags = HideFlags.HideAndDontSave;
                instances[i].transform.localScale = Vector3.one * particles[i].GetCurrentSize(ps);

                if (overrideMaterial != null)
                {
                    foreach (Renderer r in instances[i].GetComponentsInChildren<Renderer>())
                    {
                        r.sharedMaterial = overrideMaterial;
                    }
                }
            }
            else if (followParticles)
            {
                instances[i].transform.position = particles[i].position;
                instances[i].transform.rotation = rot;
                instances[i].transform.localScale = Vector3.one * particles[i].GetCurrentSize(ps);

                Color color = particles[i].GetCurrentColor(ps);
                foreach (Renderer r in instances[i].GetComponentsInChildren<Renderer>())
                {
                    // A property block sets _BaseColor per renderer without changing the shared
                    // material.
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    block.SetColor("_BaseColor", color);
                    r.SetPropertyBlock(block);
                }
            }

            // The instance is destroyed at 0.01 s or less of life left; it is recreated next frame
            // if the slot is still filled.
            if (particles[i].remainingLifetime <= 0.01f && instances[i] != null)
            {
                SafeDestroy(instances[i]);
                instances[i] = null;
            }
        }

        // Slots at or past the live count hold no particle; with 7 live particles, slots 7 and up
        // are cleared.
        for (int i = particleCount; i < instances.Length; i++)
        {
            if (instances[i] != null)
            {
                SafeDestroy(instances[i]);
                instances[i] = null;
            }
        }
    }

    void OnDisable()
    {
        ClearInstances();
    }

    void ClearInstances()
    {
        if (instances != null)
        {
            for (int i = 0; i < instances.Length; i++)
            {
                if (instances[i] != null)
                {
                    SafeDestroy(instances[i]);
                    instances[i] = null;
                }
            }
        }
    }

    void SafeDestroy(GameObject obj)
    {
        // Destroy works only in play mode, so edit mode needs DestroyImmediate.
        if (Application.isPlaying)
            Destroy(obj);
        else
            DestroyImmediate(obj);
    }
}
