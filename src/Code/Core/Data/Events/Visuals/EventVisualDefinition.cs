/*
 * Bundles the presentation settings of one event as an asset: weather particle layers, lighting
 * and fog changes with transition times, vignette and color grading, ambient audio, and ground
 * hazards to spawn. Lighting, fog, vignette and color grading are each switched by a bool such as
 * ChangeLighting or EnableFog, with their values beside it. GetValidLayers is the one filtering
 * step, reducing WeatherLayers to the usable entries.
 */
using System.Collections.Generic;
using UnityEngine;
using Forge.Core.Audio;

namespace Forge.Core.Data.Events
{
    [CreateAssetMenu(fileName = "EventVisual_", menuName = "Forge/Events/Event Visual Effect")]
    public class EventVisualEffectSO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        public string EffectName = "Visual Effect";

        [Header("═══ WEATHER LAYERS ═══")]
        [Tooltip("Camadas de clima simultâneas. Requer WeatherEffectDatabase no EventVisualManager.")]
        public List<WeatherLayerConfig> WeatherLayers = new();

        [Header("═══ LIGHTING ═══")]
        public bool ChangeLighting;
        public Color AmbientColor = new(0.4f, 0.4f, 0.4f);
        public Color DirectionalColor = Color.white;
        [Range(0f, 2f)] public float LightIntensityMultiplier = 1f;
        /// <summary>
        /// The Ranges keep transition durations at 0.1 seconds or more, so a transition cannot be
        /// set to zero length in the Inspector.
        /// </summary>
        [Range(0.1f, 5f)] [Tooltip("Duração da transição de iluminação em segundos")]
        public float LightingTransitionDuration = 1.5f;

        [Header("═══ FOG ═══")]
        public bool EnableFog;
        public Color FogColor = Color.gray;
        [Range(0f, 100f)] public float FogDensity = 20f;
        [Range(0.1f, 5f)] [Tooltip("Duração da transição de fog em segundos")]
        public float FogTransitionDuration = 1.5f;

        [Header("═══ SCREEN EFFECTS ═══")]
        public bool UseVignette;
        public Color VignetteColor = Color.black;
        [Range(0f, 1f)] public float VignetteIntensity = 0.3f;
        public bool UseColorGrading;
        public Color ColorTint = Color.white;
        [Range(-1f, 1f)] public float Saturation;
        [Range(-1f, 1f)] public float Contrast;

        [Header("═══ AUDIO ═══")]
        public AudioCueSO AmbientCue;
        [Range(0f, 1f)] public float AmbientVolume = 0.5f;
        public bool LoopAmbient = true;
        [Range(0.1f, 3f)] public float AudioFadeDuration = 1f;

        [Header("═══ GROUND HAZARDS ═══")]
        [Tooltip("Hazards spawned na arena durante o evento")]
        public List<GroundHazardConfig> GroundHazards = new();

        // ── Helpers ──────────────────────────────────────────────────────────

        public bool HasWeatherLayers => WeatherLayers != null && WeatherLayers.Count > 0;

        /// <summary>
        /// Builds a new list on each call, dropping null entries and those whose IsValid is false.
        /// A null WeatherLayers yields an empty list rather than null, so callers can iterate
        /// without checking.
        /// </summary>
        public List<WeatherLayerConfig> GetValidLayers()
        {
            var valid = new List<WeatherLayerConfig>();
            if (WeatherLayers != null)
                foreach (var layer in WeatherLayers)
                    if (layer != null && layer.IsValid)
                        valid.Add(layer);
            return valid;
        }
    }
}
