using System.Collections;
using System.Collections.Generic;
using Forge.Core.Enums;
using UnityEngine;

namespace Forge.Core.Systems.Events
{
    /// <summary>
    /// Gerencia efeitos visuais de eventos Wu Xing: clima, hazards,
    /// iluminação, névoa e som ambiente.
    ///
    /// Arquitetura:
    ///   - WeatherEffectDatabaseSO → prefabs de partículas organizados
    ///   - EventVisualEffectSO → define QUAIS camadas aplicar + parâmetros
    ///   - EnvironmentHazard → hazard individual no chão
    ///
    /// Fluxo:
    ///   PreWaveEventSystem.OnEventTriggered → _pendingEffect = eventData.VisualEffect
    ///   GameLoopManager.OnPhaseChanged(BattleIntro) → ActivateVisualEffect()
    ///   GameLoopManager.OnPhaseChanged(Resolution) → ClearHazards()
    ///   PreWaveEventSystem.OnModifiersCleared → ClearVisualEffect()
    /// </summary>
    public class EventVisualManager : MonoBehaviour
    {
        // ─────────────────────────────────────────────
        // INSPECTOR
        // ─────────────────────────────────────────────

        [Header("═══ DATABASE ═══")]
        [Tooltip("Asset WeatherEffectDatabaseSO — criado via Forge/Events/Weather Effect Database")]
        [SerializeField] private Data.Events.WeatherEffectDatabaseSO _database;

        [Header("═══ SCENE REFERENCES ═══")]
        [SerializeField] private Light _directionalLight;
        [SerializeField] private Transform _hazardContainer;
        [SerializeField] private Transform _weatherContainer;
        [SerializeField] private Transform _arenaCenter;
        [SerializeField] private Vector2 _arenaSize = new Vector2(20f, 12f);

        [Header("═══ AUDIO ═══")]
        private Audio.AudioCuePlayback _ambientPlayback;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;
        [SerializeField] private bool _forceTestOnStart;
        [SerializeField] private Data.Events.EventVisualEffectSO _testVisualEffect;

        // ─────────────────────────────────────────────
        // STATE
        // ─────────────────────────────────────────────

        public static EventVisualManager Instance { get; private set; }

        private Data.Events.EventVisualEffectSO _currentEffect;
        private Data.Events.EventVisualEffectSO _pendingEffect;

        private Coroutine _activeCoroutine;
        private Coroutine _lightingCoroutine;
        private Coroutine _fogCoroutine;
        private bool _isActive;
        private bool _isSubscribed;

        private Color _originalAmbientColor;
        private Color _originalDirectionalColor;
        private float _originalLightIntensity;
        private bool _originalFogEnabled;
        private Color _originalFogColor;
        private float _originalFogDensity;

        private readonly List<GameObject> _activeWeatherInstances = new();
        private readonly List<GameObject> _activeHazards = new();

        public bool IsActive => _isActive;
        public Data.Events.EventVisualEffectSO CurrentEffect => _currentEffect;
        public Data.Events.WeatherEffectDatabaseSO Database => _database;

        // ─────────────────────────────────────────────
        // UNITY LIFECYCLE
        // ─────────────────────────────────────────────

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            SaveOriginalSceneState();
            ValidateSetup();
        }

        private void Start()
        {
            StartCoroutine(DelayedSubscribe());
            if (_forceTestOnStart && _testVisualEffect != null)
                StartCoroutine(TestEffectDelayed());
        }

        private void OnEnable() => TrySubscribe();
        private void OnDisable() => Unsubscribe();
        private void OnDestroy()
        {
            Unsubscribe();
            if (Instance != this) return;
            DestroyAllTrackedObjects();
            RestoreOriginalSceneState();
            if (Instance == this) Instance = null;
        }

        // ─────────────────────────────────────────────
        // EVENT SUBSCRIPTIONS
        // ─────────────────────────────────────────────

        private System.Collections.IEnumerator DelayedSubscribe()
        {
            yield return null; yield return null;
            TrySubscribe();
            CheckForPendingEvent();
        }

        private void TrySubscribe()
        {
            if (_isSubscribed) return;
            bool ok = true;

            if (PreWaveEventSystem.Instance != null)
            {
                PreWaveEventSystem.Instance.OnEventTriggered += OnEventTriggered;
                PreWaveEventSystem.Instance.OnModifiersCleared += OnEventCleared;
            }
            else { Log("PreWaveEventSystem.Instance é NULL", true); ok = false; }

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged += OnPhaseChanged;
            else { Log("GameLoopManager.Instance é NULL", true); ok = false; }

            _isSubscribed = ok;
        }

        private void Unsubscribe()
        {
            if (!_isSubscribed) return;

            if (PreWaveEventSystem.Instance != null)
            {
                PreWaveEventSystem.Instance.OnEventTriggered -= OnEventTriggered;
                PreWaveEventSystem.Instance.OnModifiersCleared -= OnEventCleared;
            }

            if (GameLoopManager.Instance != null)
                GameLoopManager.Instance.OnPhaseChanged -= OnPhaseChanged;

            _isSubscribed = false;
        }

        private void CheckForPendingEvent()
        {
            if (PreWaveEventSystem.Instance == null) return;
            if (!PreWaveEventSystem.Instance.HasActiveEvent) return;

            var current = PreWaveEventSystem.Instance.CurrentEvent;
            if (current?.VisualEffect != null)
            {
                _pendingEffect = current.VisualEffect;
                Log($"Evento pendente encontrado: {current.EventName}");
            }
        }

        private void OnEventTriggered(Data.Events.WuXingEventSO eventData)
        {
            if (eventData?.VisualEffect == null) return;
            _pendingEffect = eventData.VisualEffect;
            Log($"Efeito visual pendente: {_pendingEffect.EffectName}");
        }

        private void OnEventCleared() => ClearVisualEffect();

        private void OnPhaseChanged(GamePhase phase)
        {
            switch (phase)
            {
                case GamePhase.BattleIntro:
                    if (_pendingEffect != null) ActivateVisualEffect(_pendingEffect);
                    break;

                case GamePhase.Resolution:
                    ClearHazards(); // hazards limpam na transição da wave
                    break;

                case GamePhase.Setup:
                    CheckForPendingEvent();
                    break;
            }
        }

        // ─────────────────────────────────────────────
        // MAIN ACTIONS
        // ─────────────────────────────────────────────

        public void ActivateVisualEffect(Data.Events.EventVisualEffectSO effect)
        {
            if (effect == null) return;
            if (_activeCoroutine != null) StopCoroutine(_activeCoroutine);
            if (effect.ChangeLighting && _lightingCoroutine != null) StopCoroutine(_lightingCoroutine);
            if (effect.EnableFog && _fogCoroutine != null) StopCoroutine(_fogCoroutine);
            _currentEffect = effect;
            _activeCoroutine = StartCoroutine(ActivateSequence(effect));
        }

        public void ClearVisualEffect()
        {
            if (_activeCoroutine != null) StopCoroutine(_activeCoroutine);
            StopTransitions();
            _activeCoroutine = StartCoroutine(ClearSequence());
        }

        [ContextMenu("Debug: Force Test Effect")]
        public void ForceTestEffect()
        {
            if (_testVisualEffect != null) ActivateVisualEffect(_testVisualEffect);
            else Log("_testVisualEffect não configurado!", true);
        }

        [ContextMenu("Debug: Force Clear")]
        public void ForceClear()
        {
            StopAllCoroutines();
            DestroyAllTrackedObjects();
            RestoreOriginalSceneState();
            _isActive = false;
            _currentEffect = null;
            _pendingEffect = null;
        }

        // ─────────────────────────────────────────────
        // SEQUENCES
        // ─────────────────────────────────────────────

        private IEnumerator ActivateSequence(Data.Events.EventVisualEffectSO effect)
        {
            _isActive = true;
            Log($"Ativando: {effect.EffectName}");

            // 1. Iluminação e névoa
            if (effect.ChangeLighting)
                yield return _lightingCoroutine = StartCoroutine(TransitionLighting(
                    effect.AmbientColor, effect.DirectionalColor,
                    effect.LightIntensityMultiplier, effect.LightingTransitionDuration));

            if (effect.EnableFog)
                yield return _fogCoroutine = StartCoroutine(TransitionFogIn(
                    effect.FogColor, effect.FogDensity / 1000f, effect.FogTransitionDuration));

            // 2. Camadas de clima (via database)
            FadeOutAndDestroyWeatherInstances();
            var validLayers = effect.GetValidLayers();
            if (validLayers.Count > 0)
            {
                foreach (var layer in validLayers)
                    SpawnWeatherLayer(layer);

                yield return new WaitForSeconds(0.3f); // pequeno delay após as camadas
            }

            // 3. Hazards no chão
            if (effect.GroundHazards?.Count > 0)
                yield return StartCoroutine(SpawnHazardsSequence(effect.GroundHazards));

            // 4. Som ambiente
            if (effect.AmbientCue != null)
                PlayAmbientSound(effect);

            Log($"Ativação completa: {effect.EffectName}");
            _activeCoroutine = null;
        }

        private IEnumerator ClearSequence()
        {
            Log("Iniciando limpeza...");
            _isActive = false;
            _pendingEffect = null;

            // Para o áudio ambiente
            if (_ambientPlayback.IsValid)
                _ambientPlayback.Stop();

            // Clear hazards
            ClearHazards();

            // Clear weather instances
            FadeOutAndDestroyWeatherInstances();

            // Lighting e fog voltam em paralelo
            var lightDuration = _currentEffect?.LightingTransitionDuration ?? 1.5f;
            var fogDuration = _currentEffect?.FogTransitionDuration ?? 1.5f;

            _lightingCoroutine = StartCoroutine(RestoreLighting(lightDuration));
            _fogCoroutine = StartCoroutine(RestoreFog(fogDuration));

            yield return new WaitForSeconds(Mathf.Max(lightDuration, fogDuration));

            _currentEffect = null;
            _activeCoroutine = null;
            Log("Limpeza completa!");
        }

        // ─────────────────────────────────────────────
        // WEATHER LAYER SPAWN
        // ─────────────────────────────────────────────

        private void SpawnWeatherLayer(Data.Events.WeatherLayerConfig layer)
        {
            if (_database == null) { Log("Database não configurado!", true); return; }

            var entry = _database.GetByName(layer.EffectName);
            if (entry == null)
            {
                Log($"Efeito '{layer.EffectName}' não encontrado no database!", true);
                return;
            }

            if (entry.Prefab == null)
            {
                Log($"Entry '{layer.EffectName}' tem Prefab null!", true);
                return;
            }

            var parent = _weatherContainer != null ? _weatherContainer : transform;
            var instance = Instantiate(entry.Prefab, parent);
            instance.name = $"[WEATHER] {layer.EffectName}";
            ApplyLayerSettings(instance, layer);

            _activeWeatherInstances.Add(instance);

            Log($"Layer spawnada: '{layer.EffectName}'");
        }

        private IEnumerator PlayParticlesNextFrame(GameObject instance, string effectName)
        {
            // Aguarda 2 frames antes de iniciar
            yield return null;
            yield return null;

            if (instance == null)
            {
                Log($"Instância '{effectName}' destruída antes de iniciar!", true);
                yield break;
            }

            // Garante que o GameObject e o PS raiz estão ativos
            if (!instance.activeInHierarchy)
            {
                instance.SetActive(true);
                yield return null;
            }

            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            Log($"Iniciando {systems.Length} ParticleSystems em '{effectName}'");

            foreach (var ps in systems)
            {
                if (ps == null) continue;

                // Garante que cada GO na hierarquia está ativo
                if (!ps.gameObject.activeInHierarchy)
                {
                    ps.gameObject.SetActive(true);
                    yield return null;
                }

                ps.Stop(withChildren: true, stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            yield return null;

            foreach (var ps in systems)
            {
                if (ps == null) continue;
                ps.Play(withChildren: false);

                Log($"  PS '{ps.name}': isPlaying={ps.isPlaying} | " +
                    $"rate={ps.emission.rateOverTime.constant} | " +
                    $"particleCount={ps.particleCount}");
            }
        }

        private void ApplyLayerSettings(GameObject instance, Data.Events.WeatherLayerConfig layer)
        {
            var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in systems)
            {
                // Aplica intensidade multiplicando a emission rate
                var emission = ps.emission;
                var rate = emission.rateOverTime;

                if (rate.mode == ParticleSystemCurveMode.Constant && rate.constant > 0f)
                {
                    rate.constant *= layer.Intensity;
                    emission.rateOverTime = rate;
                }
                else if (rate.mode == ParticleSystemCurveMode.TwoConstants)
                {
                    float min = rate.constantMin * layer.Intensity;
                    float max = rate.constantMax * layer.Intensity;
                    emission.rateOverTime = new ParticleSystem.MinMaxCurve(min, max);
                }

                // Aplica tint de cor na cor inicial (main color)
                if (layer.ColorTint != Color.white)
                {
                    var main = ps.main;
                    var gradient = main.startColor;
                    if (gradient.mode == ParticleSystemGradientMode.Color)
                    {
                        main.startColor = new ParticleSystem.MinMaxGradient(
                            gradient.color * layer.ColorTint);
                    }
                }
            }
        }

        private void FadeOutAndDestroyWeatherInstances()
        {
            foreach (var instance in _activeWeatherInstances)
            {
                if (instance == null) continue;

                // Para emissão gradualmente antes de destruir
                var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
                foreach (var ps in systems)
                    ps.Stop(withChildren: true, stopBehavior: ParticleSystemStopBehavior.StopEmitting);

                // Destrói depois de 3s
                Destroy(instance, 3f);
            }

            _activeWeatherInstances.Clear();
            Log("Weather instances liberadas");
        }

        // ─────────────────────────────────────────────
        // HAZARD SPAWN
        // ─────────────────────────────────────────────

        private IEnumerator SpawnHazardsSequence(List<Data.Events.GroundHazardConfig> configs)
        {
            ClearHazards();

            foreach (var config in configs)
            {
                if (config == null || config.HazardPrefab == null)
                {
                    Log($"Hazard '{config?.HazardName}' sem prefab!", true);
                    continue;
                }

                var positions = CalculateHazardPositions(config);

                foreach (var pos in positions)
                {
                    var parent = _hazardContainer != null ? _hazardContainer : transform;
                    var instance = Instantiate(config.HazardPrefab, pos, Quaternion.identity, parent);
                    instance.name = $"[HAZARD] {config.HazardName}";

                    // Configura EnvironmentHazard
                    var hazard = instance.GetComponent<EnvironmentHazard>();
                    if (hazard != null)
                    {
                        hazard.Configure(config);
                        hazard.PlaySpawnEffect();
                    }
                    else
                    {
                        Log($"Prefab '{config.HazardPrefab.name}' não tem componente EnvironmentHazard!", true);
                    }

                    _activeHazards.Add(instance);
                    yield return new WaitForSeconds(0.1f); // stagger leve entre spawns
                }

                Log($"Hazard '{config.HazardName}' spawnado: {config.Count} instâncias");
            }
        }

        private void ClearHazards()
        {
            foreach (var instance in _activeHazards)
            {
                if (instance == null) continue;
                var hazard = instance.GetComponent<EnvironmentHazard>();
                if (hazard != null)
                    hazard.PlayDestroyEffect();
                else
                    Destroy(instance);
            }

            _activeHazards.Clear();
            Log("Hazards limpos");
        }

        private List<Vector3> CalculateHazardPositions(Data.Events.GroundHazardConfig config)
        {
            var positions = new List<Vector3>();
            var center = _arenaCenter != null ? _arenaCenter.position : Vector3.zero;

            for (int i = 0; i < config.Count; i++)
            {
                Vector3 pos = center;

                switch (config.Placement)
                {
                    case Data.Events.HazardPlacementType.Random:
                        pos += new Vector3(
                            Random.Range(-_arenaSize.x / 2f, _arenaSize.x / 2f), 0f,
                            Random.Range(-_arenaSize.y / 2f, _arenaSize.y / 2f));
                        break;

                    case Data.Events.HazardPlacementType.ArenaCenter:
                        float angleC = (360f / config.Count) * i * Mathf.Deg2Rad;
                        pos += new Vector3(
                            Mathf.Cos(angleC) * config.SpawnRadius, 0f,
                            Mathf.Sin(angleC) * config.SpawnRadius);
                        break;

                    case Data.Events.HazardPlacementType.ArenaEdges:
                        float angleE = (360f / config.Count) * i * Mathf.Deg2Rad;
                        pos += new Vector3(
                            Mathf.Cos(angleE) * (_arenaSize.x / 2f - 1f), 0f,
                            Mathf.Sin(angleE) * (_arenaSize.y / 2f - 1f));
                        break;

                    case Data.Events.HazardPlacementType.PlayerSide:
                        pos += new Vector3(
                            Random.Range(-_arenaSize.x / 2f, 0f), 0f,
                            Random.Range(-_arenaSize.y / 2f, _arenaSize.y / 2f));
                        break;

                    case Data.Events.HazardPlacementType.EnemySide:
                        pos += new Vector3(
                            Random.Range(0f, _arenaSize.x / 2f), 0f,
                            Random.Range(-_arenaSize.y / 2f, _arenaSize.y / 2f));
                        break;

                    case Data.Events.HazardPlacementType.GridPattern:
                        int gs = Mathf.CeilToInt(Mathf.Sqrt(config.Count));
                        float cW = _arenaSize.x / (gs + 1), cH = _arenaSize.y / (gs + 1);
                        int gx = i / gs, gy = i % gs;
                        pos += new Vector3(
                            -_arenaSize.x / 2f + cW * (gy + 1), 0f,
                            -_arenaSize.y / 2f + cH * (gx + 1));
                        break;
                }

                positions.Add(pos);
            }

            return positions;
        }

        // ─────────────────────────────────────────────
        // LIGHTING & FOG
        // ─────────────────────────────────────────────

        private void SaveOriginalSceneState()
        {
            _originalAmbientColor = RenderSettings.ambientLight;
            _originalFogEnabled = RenderSettings.fog;
            _originalFogColor = RenderSettings.fogColor;
            _originalFogDensity = RenderSettings.fogDensity;

            if (_directionalLight == null)
                _directionalLight = FindDirectionalLight();

            if (_directionalLight != null)
            {
                _originalDirectionalColor = _directionalLight.color;
                _originalLightIntensity = _directionalLight.intensity;
            }

            Log("Estado original salvo");
        }

        private Light FindDirectionalLight()
        {
            foreach (var light in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type == LightType.Directional)
                {
                    Log($"Luz direcional encontrada: {light.name}");
                    return light;
                }
            }
            Log("Nenhuma luz direcional encontrada!", true);
            return null;
        }

        private void RestoreOriginalSceneState()
        {
            RenderSettings.ambientLight = _originalAmbientColor;
            RenderSettings.fog = _originalFogEnabled;
            RenderSettings.fogColor = _originalFogColor;
            RenderSettings.fogDensity = _originalFogDensity;

            if (_directionalLight != null)
            {
                _directionalLight.color = _originalDirectionalColor;
                _directionalLight.intensity = _originalLightIntensity;
            }
        }

        private IEnumerator TransitionLighting(Color targetAmbient, Color targetDir,
            float intensityMult, float duration)
        {
            var startAmbient = RenderSettings.ambientLight;
            var startDir = _directionalLight != null ? _directionalLight.color : Color.white;
            var startIntensity = _directionalLight != null ? _directionalLight.intensity : 1f;
            var targetIntensity = _originalLightIntensity * intensityMult;

            yield return LerpOverTime(duration, t =>
            {
                RenderSettings.ambientLight = Color.Lerp(startAmbient, targetAmbient, t);

                if (_directionalLight != null)
                {
                    _directionalLight.color = Color.Lerp(startDir, targetDir, t);
                    _directionalLight.intensity = Mathf.Lerp(startIntensity, targetIntensity, t);
                }
            });

            Log($"Lighting aplicado: Ambient={targetAmbient} Intensity={targetIntensity:F2}");
        }

        private IEnumerator RestoreLighting(float duration)
        {
            var startAmbient = RenderSettings.ambientLight;
            var startDir = _directionalLight != null ? _directionalLight.color : Color.white;
            var startIntensity = _directionalLight != null ? _directionalLight.intensity : 1f;

            yield return LerpOverTime(duration, t =>
            {
                RenderSettings.ambientLight = Color.Lerp(startAmbient, _originalAmbientColor, t);

                if (_directionalLight != null)
                {
                    _directionalLight.color = Color.Lerp(startDir, _originalDirectionalColor, t);
                    _directionalLight.intensity = Mathf.Lerp(startIntensity, _originalLightIntensity, t);
                }
            });
        }

        private IEnumerator TransitionFogIn(Color targetColor, float targetDensity, float duration)
        {
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;

            var startColor = RenderSettings.fogColor;
            var startDensity = RenderSettings.fogDensity;

            yield return LerpOverTime(duration, t =>
            {
                RenderSettings.fogColor = Color.Lerp(startColor, targetColor, t);
                RenderSettings.fogDensity = Mathf.Lerp(startDensity, targetDensity, t);
            });

            Log($"Fog aplicado: Color={targetColor} Density={targetDensity:F4}");
        }

        private IEnumerator RestoreFog(float duration)
        {
            var startColor = RenderSettings.fogColor;
            var startDensity = RenderSettings.fogDensity;

            yield return LerpOverTime(duration, t =>
            {
                RenderSettings.fogColor = Color.Lerp(startColor, _originalFogColor, t);
                RenderSettings.fogDensity = Mathf.Lerp(startDensity, _originalFogDensity, t);
            });

            RenderSettings.fog = _originalFogEnabled;
        }

        // ─────────────────────────────────────────────
        // ÁUDIO
        // ─────────────────────────────────────────────

        private void PlayAmbientSound(Data.Events.EventVisualEffectSO effect)
        {
            _ambientPlayback.Stop();
            _ambientPlayback = Audio.AudioManager.Instance?.PlaySFX(effect.AmbientCue)
                ?? Audio.AudioCuePlayback.Invalid;
        }

        private IEnumerator FadeInAudio(AudioSource source, float targetVolume, float duration)
        {
            yield return LerpOverTime(duration, t => source.volume = Mathf.Lerp(0f, targetVolume, t));
            source.volume = targetVolume;
        }

        private IEnumerator FadeOutAudio(AudioSource source, float duration)
        {
            var startVolume = source.volume;
            yield return LerpOverTime(duration, t => source.volume = Mathf.Lerp(startVolume, 0f, t));
            source.Stop();
            source.volume = 0f;
        }

        // ─────────────────────────────────────────────
        // UTILITY
        // ─────────────────────────────────────────────

        private IEnumerator LerpOverTime(float duration, System.Action<float> onLerp)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
                onLerp(t);
                yield return null;
            }
            onLerp(1f);
        }

        private void StopTransitions()
        {
            if (_lightingCoroutine != null) StopCoroutine(_lightingCoroutine);
            if (_fogCoroutine != null) StopCoroutine(_fogCoroutine);
            _lightingCoroutine = null;
            _fogCoroutine = null;
        }

        private void DestroyAllTrackedObjects()
        {
            FadeOutAndDestroyWeatherInstances();
            ClearHazards();
        }

        private void ValidateSetup()
        {
            if (_database == null)
                Log("WeatherEffectDatabase não configurado! Clima não funcionará.", true);

            if (_weatherContainer == null)
                Log("WeatherContainer não configurado. Usando transform raiz.");

            if (_hazardContainer == null)
                Log("HazardContainer não configurado. Usando transform raiz.");
        }

        private IEnumerator TestEffectDelayed()
        {
            yield return new WaitForSeconds(1f);
            ActivateVisualEffect(_testVisualEffect);
        }

        private void Log(string message, bool isError = false)
        {
            if (!_showDebugLogs && !isError) return;
            if (isError) Debug.LogError($"<color=red>[EventVisual]</color> {message}");
            else Debug.Log($"<color=#9370DB>[EventVisual]</color> {message}");
        }

#if UNITY_EDITOR
        [ContextMenu("Debug: Investigate Weather Instances")]
        private void DebugInvestigateWeatherInstances()
        {
            if (_activeWeatherInstances.Count == 0)
            {
                Debug.Log("<color=red>[WeatherDebug] Nenhuma instância ativa!</color>");
                return;
            }

            foreach (var instance in _activeWeatherInstances)
            {
                if (instance == null)
                {
                    Debug.Log("<color=red>[WeatherDebug] Instância é NULL!</color>");
                    continue;
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"<color=cyan>[WeatherDebug] === {instance.name} ===</color>");
                sb.AppendLine($"  ActiveSelf: {instance.activeSelf}");
                sb.AppendLine($"  ActiveInHierarchy: {instance.activeInHierarchy}");
                sb.AppendLine($"  Position: {instance.transform.position}");
                sb.AppendLine($"  LocalPosition: {instance.transform.localPosition}");
                sb.AppendLine($"  Scale: {instance.transform.localScale}");
                sb.AppendLine($"  Parent: {(instance.transform.parent != null ? instance.transform.parent.name : "NULL")}");

                var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
                sb.AppendLine($"  ParticleSystems encontrados: {systems.Length}");

                foreach (var ps in systems)
                {
                    sb.AppendLine($"    --- {ps.name} ---");
                    sb.AppendLine($"      GameObject.activeSelf: {ps.gameObject.activeSelf}");
                    sb.AppendLine($"      GameObject.activeInHierarchy: {ps.gameObject.activeInHierarchy}");
                    sb.AppendLine($"      IsPlaying: {ps.isPlaying}");
                    sb.AppendLine($"      IsStopped: {ps.isStopped}");
                    sb.AppendLine($"      IsPaused: {ps.isPaused}");
                    sb.AppendLine($"      ParticleCount: {ps.particleCount}");
                    sb.AppendLine($"      PlayOnAwake: {ps.main.playOnAwake}");
                    sb.AppendLine($"      Loop: {ps.main.loop}");
                    sb.AppendLine($"      MaxParticles: {ps.main.maxParticles}");
                    sb.AppendLine($"      SimulationSpace: {ps.main.simulationSpace}");
                    sb.AppendLine($"      EmissionEnabled: {ps.emission.enabled}");
                    sb.AppendLine($"      RateOverTime: {ps.emission.rateOverTime.constant}");

                    var renderer = ps.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null)
                    {
                        sb.AppendLine($"      Renderer.enabled: {renderer.enabled}");
                        sb.AppendLine($"      Renderer.material: {(renderer.material != null ? renderer.material.name : "NULL")}");
                        sb.AppendLine($"      Renderer.sortingLayer: {renderer.sortingLayerName}");
                        sb.AppendLine($"      Renderer.sortingOrder: {renderer.sortingOrder}");
                    }
                    else
                    {
                        sb.AppendLine($"      Renderer: NULL!");
                    }
                }

                Debug.Log(sb.ToString());
            }
        }
#endif
    }
}
