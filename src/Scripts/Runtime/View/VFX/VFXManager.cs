/*
 * Spawns unit feedback effects (hit, evolution, absorption) as children of this object, tints
 * their particle systems and removes them afterwards. Awake keeps the first instance as the
 * singleton. Later instances destroy their whole GameObject. Hit and evolution go through
 * SpawnEffect, which instantiates, optionally rescales and tints, then schedules destruction after
 * a fixed lifetime. Absorption particles are instead moved by DOTween tweens and destroyed when
 * their tween completes. Evolution also adds camera trauma, and on Mega a screen flash; each is
 * skipped when its singleton is absent.
 */
using UnityEngine;
using DG.Tweening;
using Forge.Core.Enums;
using Forge.View.CameraSystems;
using Forge.View.UI;

namespace Forge.View.VFX
{
    /// <summary>
    /// Efeitos de feedback das unidades: impacto, evolução e partículas de absorção.
    /// Instancia os prefabs configurados na posição pedida, tinge as partículas com a cor do
    /// elemento (ou do estágio) e destrói cada instância ao fim do seu tempo de vida.
    /// Evoluções também sacodem a câmera (CameraJuice) e a Mega dá um flash de tela (ScreenFX).
    /// Um prefab não atribuído simplesmente não é instanciado (o resto do feedback continua).
    /// </summary>
    public class VFXManager : MonoBehaviour
    {
        /// <summary>
        /// Null once the owning instance is destroyed, so callers need to check it before use.
        /// </summary>
        public static VFXManager Instance { get; private set; }

        [Header("═══ PREFABS ═══")]
        [SerializeField] private GameObject _hitEffectPrefab;
        [SerializeField] private GameObject _evolutionEffectPrefab;
        [Tooltip("Opcional: efeito próprio da Mega. Se vazio, usa o de evolução em escala maior.")]
        [SerializeField] private GameObject _megaEvolutionEffectPrefab;
        [SerializeField] private GameObject _absorptionParticlePrefab;

        [Header("═══ TEMPO DE VIDA ═══")]
        [SerializeField] private float _hitEffectLifetime = 1f;
        [SerializeField] private float _evolutionEffectLifetime = 2.5f;

        [Header("═══ ABSORÇÃO ═══")]
        [SerializeField, Min(1)] private int _absorptionParticleCount = 6;
        [SerializeField] private float _absorptionTravelTime = 0.6f;
        [SerializeField] private float _absorptionStagger = 0.06f;
        [SerializeField] private float _absorptionSpread = 0.5f;

        [Header("═══ CÂMERA ═══")]
        [SerializeField] private float _evolutionTrauma = 0.25f;
        [SerializeField] private float _megaEvolutionTrauma = 0.5f;
        /// <summary>
        /// Applied only when Mega has no dedicated prefab and the regular evolution prefab is
        /// reused.
        /// </summary>
        [SerializeField] private float _megaEvolutionScale = 1.5f;

        /// <summary>
        /// These stage colours are used only when the element is None.
        /// </summary>
        [Header("═══ CORES POR ESTÁGIO (elemento None) ═══")]
        [SerializeField] private Color _babyColor = new Color(0.7f, 0.7f, 0.7f);
        [SerializeField] private Color _childColor = new Color(0.4f, 0.8f, 0.4f);
        [SerializeField] private Color _adultColor = new Color(0.3f, 0.5f, 1f);
        [SerializeField] private Color _ultimateColor = new Color(0.8f, 0.4f, 1f);
        [SerializeField] private Color _megaColor = new Color(1f, 0.8f, 0.2f);

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Removes the whole duplicate GameObject, together with any other components on
                // it.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // API
        // ═══════════════════════════════════════════════════════════

        /// <summary>Impacto de golpe (também usado no cast e na morte da unidade).</summary>
        public void PlayHitEffect(Vector3 position)
        {
            // A null tint leaves the prefab's own particle colours untouched.
            SpawnEffect(_hitEffectPrefab, position, _hitEffectLifetime, null, 1f);
        }

        /// <summary>
        /// Explosão de evolução na cor do elemento dominante (ou do estágio, se None) + shake de câmera.
        /// </summary>
        public void PlayEvolutionEffect(Vector3 position, EvolutionStage stage, ElementType element)
        {
            bool isMega = stage == EvolutionStage.Mega;
            // The same colour tints the particles and, for Mega, the screen flash.
            Color color = element != ElementType.None ? element.GetColor() : GetStageColor(stage);

            // With default settings, a Mega without its own prefab uses the evolution prefab at
            // scale 1.5. If a Mega prefab is assigned, it is used at scale 1.
            GameObject prefab = isMega && _megaEvolutionEffectPrefab != null ? _megaEvolutionEffectPrefab : _evolutionEffectPrefab;
            float scale = isMega && _megaEvolutionEffectPrefab == null ? _megaEvolutionScale : 1f;
            SpawnEffect(prefab, position, _evolutionEffectLifetime, color, scale);

            if (CameraJuice.Instance != null)
            {
                // With the defaults, a Mega adds 0.5 trauma and any other stage adds 0.25.
                CameraJuice.Instance.AddTrauma(isMega ? _megaEvolutionTrauma : _evolutionTrauma);
            }

            if (isMega && ScreenFX.Instance != null)
            {
                ScreenFX.Instance.Flash(color);
            }
        }

        /// <summary>
        /// Partículas que voam de <paramref name="from"/> até <paramref name="to"/> (pontos absorvidos pela unidade).
        /// </summary>
        public void PlayAbsorptionParticles(Vector3 from, Vector3 to, ElementType element)
        {
            // If no prefab is set, nothing is spawned at all, including the tint and tween work.
            if (_absorptionParticlePrefab == null) return;

            Color color = element.GetColor();
            for (int i = 0; i < _absorptionParticleCount; i++)
            {
                // Each particle starts at a random point inside a sphere of radius
                // _absorptionSpread (0.5 by default) around the source.
                Vector3 jitter = Random.insideUnitSphere * _absorptionSpread;
                GameObject particle = Instantiate(_absorptionParticlePrefab, from + jitter, Quaternion.identity, transform);
                TintParticles(particle, color);

                // With the defaults of 6 particles and 0.06 stagger, starts fall at 0, 0.06 … 0.30
                // s. With 0.6 s of travel, the last particle arrives at 0.9 s.
                float delay = i * _absorptionStagger;
                // SetLink ties the tween to the particle's GameObject, so a particle destroyed
                // early, for example with this parent, takes its tween with it.
                particle.transform.DOMove(to, _absorptionTravelTime)
                    .SetDelay(delay)
                    .SetEase(Ease.InQuad)
                    .SetLink(particle)
                    .OnComplete(() =>
                    {
                        // The particle may already be gone by completion, so it is checked before
                        // destroying.
                        if (particle != null) Destroy(particle);
                    });
            }
        }

        // ═══════════════════════════════════════════════════════════
        // INTERNO
        // ═══════════════════════════════════════════════════════════

        private GameObject SpawnEffect(GameObject prefab, Vector3 position, float lifetime, Color? tint, float scale)
        {
            if (prefab == null) return null;

            // Parented to this transform and spawned with the prefab's own rotation, so destroying
            // the manager also removes live effects.
            GameObject instance = Instantiate(prefab, position, prefab.transform.rotation, transform);
            // Rescaling multiplies the prefab's local scale. At a factor of 1, the instance keeps
            // the scale it was instantiated with.
            if (!Mathf.Approximately(scale, 1f))
            {
                instance.transform.localScale = prefab.transform.localScale * scale;
            }

            if (tint.HasValue)
            {
                TintParticles(instance, tint.Value);
            }

            Destroy(instance, lifetime);
            return instance;
        }

        private static void TintParticles(GameObject root, Color color)
        {
            // Includes inactive child systems; only the main module's start colour is replaced.
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = color;
            }
        }

        private Color GetStageColor(EvolutionStage stage)
        {
            switch (stage)
            {
                case EvolutionStage.Baby: return _babyColor;
                case EvolutionStage.Child: return _childColor;
                case EvolutionStage.Adult: return _adultColor;
                case EvolutionStage.Ultimate: return _ultimateColor;
                case EvolutionStage.Mega: return _megaColor;
                // Any stage outside these five gets white.
                default: return Color.white;
            }
        }
    }
}
