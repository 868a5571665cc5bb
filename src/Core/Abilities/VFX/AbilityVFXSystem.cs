using System.Collections;
using UnityEngine;
using Forge.Core.Logic;
using Forge.Core.Enums;

namespace Forge.Core.Abilities.VFX
{
    /// <summary>
    /// Cadena unificada de efectos visuales para habilidades: CastVFX en lanzador, ImpactVFX en objetivo,
    /// ajuste de color por elemento (HDR / bloom) y movimiento de proyectiles.
    /// </summary>
    public class AbilityVFXSystem : MonoBehaviour
    {
        /// <summary>
        /// Only one instance is kept; the first to run Awake claims the slot and any later one is
        /// removed.
        /// </summary>
        public static AbilityVFXSystem Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // This destroys the whole GameObject of the duplicate, so any other components on
                // it are removed too.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// Reproduce el VFX de casteo (CastVFX) en el lanzador.
        /// </summary>
        public void PlayCastVFX(AbilitySO ability, UnitEntity caster)
        {
            if (ability == null || caster == null) return;

            // Skip if the AbilityVFXOrchestrator is present in the scene,
            // as it handles enhanced visual effects for all actives via its own trigger patch.
            if (Forge.Core.VFX.AbilityVFXOrchestrator.Instance != null) return;

            // Half a unit up puts the effect around the unit's body instead of at its feet. The
            // same offset is used for impacts and projectile aiming.
            Vector3 casterCenter = caster.transform.position + Vector3.up * 0.5f;
            Color elementColor = GetEffectiveColor(ability);
            float scale = Mathf.Clamp(ability.EffectRange * 0.25f, 0.4f, 2.5f);
            float duration = Mathf.Max(ability.CastDelay + 0.15f, 0.35f);

            if (ability.CastVFX != null)
            {
                // The effect is parented to the caster so it follows them, and it is destroyed
                // after 2 seconds. If the caster is destroyed first, the child goes with it.
                SpawnAndColor(ability.CastVFX, casterCenter, caster.transform, 2f, elementColor);
            }
        }

        /// <summary>
        /// Reproduce el VFX de impacto (ImpactVFX) en el objetivo.
        /// </summary>
        /// <param name="customPos">Si se proporciona, usa esta posición en lugar de la posición del objetivo.</param>
        public void PlayImpactVFX(AbilitySO ability, UnitEntity target, Vector3? customPos = null)
        {
            if (ability == null || target == null) return;

            // Skip if the AbilityVFXOrchestrator is present in the scene
            if (Forge.Core.VFX.AbilityVFXOrchestrator.Instance != null) return;

            // When customPos is null, the effect goes at the target's center, half a unit above
            // its position.
            Vector3 impactPos = customPos ?? (target.transform.position + Vector3.up * 0.5f);
            Color elementColor = GetEffectiveColor(ability);

            // Calculate dynamic scale for impact
            float scale = Mathf.Clamp(ability.EffectRange * 0.15f, 0.3f, 1.2f);

            if (ability.ImpactVFX != null)
            {
                // With no parent, the impact stays where it spawned even if the target moves or
                // dies. It lives for 1.5 seconds.
                SpawnAndColor(ability.ImpactVFX, impactPos, null, 1.5f, elementColor);
            }
        }

        /// <summary>
        /// Reproduce el VFX de zona AOE (ZoneVFX) en una posición y radio dados.
        /// </summary>
        public void PlayAOEVFX(AbilitySO ability, Vector3 center, float radius, float duration = 1f)
        {
            if (ability == null) return;

            // Skip if the AbilityVFXOrchestrator is present in the scene
            if (Forge.Core.VFX.AbilityVFXOrchestrator.Instance != null) return;

            Color elementColor = GetEffectiveColor(ability);
        }

        /// <summary>
        /// Reproduce el VFX de zona y devuelve la instancia creada.
        /// </summary>
        public GameObject PlayZoneVFX(AbilitySO ability, Vector3 center, float radius, float duration)
        {
            if (ability == null) return null;

            Color elementColor = GetEffectiveColor(ability);
            return null;
        }

        /// <summary>
        /// Reproduce el VFX de proyectil desde un punto a un objetivo.
        /// </summary>
        public void PlayProjectileVFX(AbilitySO ability, Vector3 start, UnitEntity target, float speed, System.Action onHit = null)
        {
            if (ability == null || target == null) return;

            // With the AbilityVFXOrchestrator present, only the flight is simulated to trigger the hit
            if (Forge.Core.VFX.AbilityVFXOrchestrator.Instance != null)
            {
                // This flight is not drawn. It only times when onHit fires.
                StartCoroutine(SimulateProjectileFlight(start, target, speed, onHit));
                return;
            }
        }

        /// <summary>
        /// Reproduce un efecto de rayo entre dos puntos.
        /// </summary>
        public void PlayBeamVFX(AbilitySO ability, Vector3 start, Vector3 end, float duration = 0.5f)
        {
            if (ability == null) return;

            // Skip if the AbilityVFXOrchestrator is present in the scene
            if (Forge.Core.VFX.AbilityVFXOrchestrator.Instance != null) return;

            Color elementColor = GetEffectiveColor(ability);
        }

        /// <summary>
        /// Aplica el color de elemento HDR (bloom) a todos los sistemas de partículas y LineRenderers de un VFX.
        /// </summary>
        public void ApplyElementColor(GameObject vfx, ElementType element)
        {
            if (vfx == null) return;

            // This uses the element color only. A per-ability AbilityColor override is not
            // considered here.
            Color hdrColor = GetElementColorHDR(element);
            
            // Recoloreamos partículas
            foreach (var ps in vfx.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                // Forzamos el color del elemento, conservando el alfa original
                Color c = hdrColor;
                // The prefab's own start alpha is kept; only RGB comes from the element.
                c.a = main.startColor.color.a;
                main.startColor = c;
            }

            // Recoloreamos lasers
            foreach (var lr in vfx.GetComponentsInChildren<LineRenderer>())
            {
                lr.startColor = hdrColor;
                // The tail fades to zero alpha with the same hue.
                lr.endColor = new Color(hdrColor.r, hdrColor.g, hdrColor.b, 0f);
            }

            // Recoloreamos luces
            foreach (var light in vfx.GetComponentsInChildren<Light>())
            {
                light.color = hdrColor;
            }

            // Recoloreamos trails
            foreach (var trail in vfx.GetComponentsInChildren<TrailRenderer>())
            {
                trail.startColor = hdrColor;
                trail.endColor = new Color(hdrColor.r, hdrColor.g, hdrColor.b, 0f);
            }

            // Recoloreamos materiales de partículas si existen (Mesh Particles)
            foreach (var renderer in vfx.GetComponentsInChildren<MeshRenderer>())
            {
                // Reading renderer.material gives a per-renderer material instance, so the shared
                // asset is not tinted.
                if (renderer.material.HasProperty("_Color"))
                {
                    renderer.material.SetColor("_Color", hdrColor);
                }
                if (renderer.material.HasProperty("_EdgeColor"))
                {
                    // The edge color is 1.5x brighter, but each channel is capped at 1. Fire
                    // (1.15, 0.4, 0.05) gives (1, 0.6, 0.075), so HDR channels lose their
                    // overbright here.
                    renderer.material.SetColor("_EdgeColor", new Color(
                        Mathf.Min(hdrColor.r * 1.5f, 1f),
                        Mathf.Min(hdrColor.g * 1.5f, 1f),
                        Mathf.Min(hdrColor.b * 1.5f, 1f),
                        1f));
                }
            }
        }

        /// <summary>
        /// Devuelve el color HDR (>1.0 para Bloom) para un elemento tipo RPG.
        /// </summary>
        public Color GetElementColorHDR(ElementType element)
        {
            // Channels above 1 push the color into bloom. ElementType.None and any unlisted
            // element fall back to near-white.
            switch (element)
            {
                case ElementType.Fire:  return new Color(1.15f, 0.4f, 0.05f, 0.7f);    // Naranja-Ámbar Elegante
                case ElementType.Water: return new Color(0.05f, 0.4f, 1.2f, 0.65f);    // Azul Profundo/Cristalino
                case ElementType.Wood:  return new Color(0.15f, 1.15f, 0.18f, 0.7f);   // Verde Esmeralda
                case ElementType.Metal: return new Color(0.9f, 0.9f, 1.15f, 0.75f);    // Plata HDR
                case ElementType.Earth: return new Color(1.15f, 0.6f, 0.08f, 0.72f);   // Tierra/Ambar
                default:                return new Color(1f, 1f, 1f, 0.8f);
            }
        }

        /// <summary>
        /// Devuelve el color efectivo del ability (override o por elemento) con intensidad HDR aplicada.
        /// </summary>
        public Color GetEffectiveColor(AbilitySO ability)
        {
            if (ability == null) return GetElementColorHDR(ElementType.None);

            // Pure white counts as "no override", and so does an alpha of 0.05 or less. Both cases
            // fall back to the element color.
            if (ability.AbilityColor != Color.white && ability.AbilityColor.a > 0.05f)
            {
                // Aplicamos un boost moderado a colores personalizados para el brillo
                Color boosted = ability.AbilityColor * 1.15f;
                // Multiplying a Color scales alpha too, so alpha is set separately. Example: (0.5,
                // 0.2, 0.8, 1) becomes (0.575, 0.23, 0.92, 0.85).
                boosted.a = ability.AbilityColor.a * 0.85f;
                return boosted;
            }
            
            return GetElementColorHDR(ability.Element);
        }

        // --- INTERNAL HELPERS ---

        private GameObject SpawnAndColor(GameObject prefab, Vector3 pos, Transform parent, float lifetime, Color color)
        {
            if (prefab == null) return null;

            // The position is in world space even when a parent is given.
            GameObject vfxInstance = Instantiate(prefab, pos, Quaternion.identity, parent);
            ApplyColorDirect(vfxInstance, color);

            // A lifetime of zero or less leaves the instance alive, and the caller must remove it.
            if (lifetime > 0f)
            {
                Destroy(vfxInstance, lifetime);
            }

            return vfxInstance;
        }

        /// <summary>
        /// Unlike ApplyElementColor, this uses the given color as-is. It prefers URP's _BaseColor
        /// over _Color and never touches _EdgeColor.
        /// </summary>
        private void ApplyColorDirect(GameObject vfx, Color color)
        {
            if (vfx == null) return;
            
            foreach (var ps in vfx.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                Color c = color;
                c.a = main.startColor.color.a;
                main.startColor = c;
            }

            foreach (var lr in vfx.GetComponentsInChildren<LineRenderer>())
            {
                lr.startColor = color;
                lr.endColor = new Color(color.r, color.g, color.b, 0f);
            }

            foreach (var light in vfx.GetComponentsInChildren<Light>())
            {
                light.color = color;
            }

            foreach (var trail in vfx.GetComponentsInChildren<TrailRenderer>())
            {
                trail.startColor = color;
                trail.endColor = new Color(color.r, color.g, color.b, 0f);
            }

            // Also tint URP/Standard materials if present
            foreach (var renderer in vfx.GetComponentsInChildren<MeshRenderer>())
            {
                if (renderer.material.HasProperty("_BaseColor"))
                {
                    renderer.material.SetColor("_BaseColor", color);
                }
                else if (renderer.material.HasProperty("_Color"))
                {
                    renderer.material.SetColor("_Color", color);
                }
            }
        }

        private IEnumerator SimulateProjectileFlight(Vector3 start, UnitEntity target, float speed, System.Action onHit)
        {
            // With no target, the coroutine ends without calling onHit.
            if (target == null)
            {
                yield break;
            }

            Vector3 currentPos = start;

            // If the target becomes null or dies mid-flight, the loop exits and onHit is never
            // called.
            while (target != null && !target.IsDead)
            {
                Vector3 targetPos = target.transform.position + Vector3.up * 0.5f;
                Vector3 toTarget = targetPos - currentPos;

                // The aim point is re-read every frame, so the flight homes in. It hits once
                // within 0.4 units.
                if (toTarget.magnitude < 0.4f)
                {
                    // Impacted
                    onHit?.Invoke();
                    yield break;
                }

                // The step is speed per second scaled by frame time. At speed 10 and 60 fps, it
                // moves about 0.17 units per frame.
                currentPos = Vector3.MoveTowards(currentPos, targetPos, speed * Time.deltaTime);
                yield return null;
            }
        }
    }

    /// <summary>
    /// Componente auto-destructive para efectos visuales que tienen su propio tiempo de vida fijo.
    /// </summary>
    public class VFXAutoDestroy : MonoBehaviour
    {
        public float Lifetime = 2f;

        private void Start()
        {
            // Lifetime is read once at Start, so later changes have no effect.
            Destroy(gameObject, Lifetime);
        }
    }
}
