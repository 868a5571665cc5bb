/*
 * Drives one pooled visual effect from start to finish. Awake records the prefab's original
 * scales, fills the component arrays and caches each particle renderer's authored sorting order.
 * Play then runs a fixed sequence: place, rotate, play the cast sound, scale, tint, set durations,
 * stretch beams, switch dash trails to world space, restart every particle system and start
 * LifecycleRoutine. When that routine's timer ends it stops emission, waits up to two seconds for
 * live particles to fade, runs the callbacks and then hands the object back to VFXPoolManager or
 * destroys it. Each frame, Update re-sorts the particle renderers against the sprite or height of
 * the reference transform that Play stored.
 */
using UnityEngine;
using System;
using System.Collections;

namespace Forge.Core.VFX
{
    /// <summary>
    /// Controlador de prefab de VFX. Anexado ao root de cada prefab visual.
    /// Gerencia: posicionamento, escala, duração, cor, emissão de partículas.
    /// 
    /// Estrutura esperada do prefab:
    ///   prefab (este script)
    ///   ├── ParticleSystem (sistema principal)
    ///   ├── ParticleSystem (sub-effect, ex: faíscas, brasa)
    ///   ├── Light (Point ou Spot — para cor dinâmica e luz pontual)
    ///   ├── LineRenderer (para beams)
    ///   ├── SpriteRenderer ou MeshRenderer (para decals/zonas)
    ///   └── StartPoint, EndPoint, AreaRoot (Transform refs)
    /// </summary>
    public class VFXPrefabController : MonoBehaviour
    {
        // ─── PREENCHIDO PELO SCRIPT ────────────────────────────────
        [Header("═══ PONTOS DE CONTROLE ═══")]
        [Tooltip("Transform do início do efeito (para beams e cones)")]
        public Transform StartPoint;
        
        [Tooltip("Transform do fim do efeito (para beams)")]
        public Transform EndPoint;
        
        [Tooltip("Transform que define a área do efeito (escala aqui = escala visual)")]
        public Transform AreaScaleRoot;
        
        [Tooltip("Transform que define a direção do efeito")]
        public Transform DirectionRoot;
        
        [Header("═══ SISTEMAS DE PARTÍCULA ═══")]
        [Tooltip("Todos os ParticleSystems do prefab — preenchido auto no Validate")]
        public ParticleSystem[] AllParticleSystems;
        
        [Tooltip("PS que controlam a emissão principal (rate)")]
        public ParticleSystem[] MainEmitters;
        
        [Tooltip("PS de impacto — só tocam uma vez")]
        public ParticleSystem[] ImpactEmitters;
        
        [Tooltip("PS de loop — ficam rodando enquanto o efeito está ativo")]
        public ParticleSystem[] LoopEmitters;
        
        [Header("═══ RENDERERS PARA COR ═══")]
        [Tooltip("Renderers que recebem a cor do elemento")]
        public Renderer[] ColorableRenderers;
        
        [Tooltip("Lights do efeito — recebem a cor do elemento")]
        public Light[] EffectLights;
        
        [Tooltip("LineRenderers do efeito (beams)")]
        public LineRenderer[] LineRenderers;
        
        /// <summary>
        /// ApplyColor writes this property only on materials that have it, in addition to
        /// _BaseColor, _Color and _EmissionColor.
        /// </summary>
        [Tooltip("Propriedade do material que recebe a cor")]
        public string ColorProperty = "_TintColor";
        
        // ─── CONFIGURAÇÃO ──────────────────────────────────────────
        [Header("═══ ESCALONAMENTO ═══")]
        [Tooltip("Como o efeito responde ao range da habilidade")]
        public VFXScaleMode ScaleMode = VFXScaleMode.ByRangeXZOnly;
        
        /// <summary>
        /// An empty name leaves the layer choice to Update, which then copies the layer of the
        /// reference sprite if one is found.
        /// </summary>
        [Header("═══ RENDERIZAÇÃO (2.5D) ═══")]
        [Tooltip("Nome da Sorting Layer (ex: 'Entities'). Deixe vazio para usar a Default.")]
        public string SortingLayerName = "Default";
        
        /// <summary>
        /// Update adds this to the reference sprite's order, or to minus 100 times the root's Y
        /// when there is no sprite, and then adds each renderer's authored order.
        /// </summary>
        [Tooltip("Força os sistemas de partícula a renderizar acima das sprites")]
        public int SortingOrderOffset = 100;
        
        /// <summary>
        /// This is the denominator of the scale ratio in ApplyScale, and Definition.BaseRange
        /// replaces it on each Play. A value of zero or less resets the original scale instead of
        /// scaling.
        /// </summary>
        [Tooltip("Range para o qual o prefab foi desenhado (base)")]
        public float DesignedForRange = 3f;
        
        [Tooltip("Para cones: o ângulo para o qual foi desenhado")]
        public float DesignedAngle = 90f;
        
        /// <summary>
        /// ApplyBeamStretch runs only when this is true and the play params also carry an
        /// EndPosition.
        /// </summary>
        [Header("═══ BEAM / CONE ═══")]
        [Tooltip("É um efeito direcional? (beam, cone, flamethrower)")]
        public bool IsDirectional = false;
        
        /// <summary>
        /// This sets local Z scale to the world distance between start and end. X and Y go back to
        /// the original scale, which undoes any range scaling that ApplyScale applied to the root
        /// transform.
        /// </summary>
        [Tooltip("Para beams: stretcha o objeto no eixo Z pelo comprimento")]
        public bool StretchAlongZ = false;
        
        // ─── ESTADO INTERNO ────────────────────────────────────────
        private Coroutine _lifeCoroutine;
        /// <summary>
        /// This is the baseline for every ApplyScale call, so repeated plays of a pooled instance
        /// do not compound their ratios.
        /// </summary>
        private Vector3 _originalScale;
        /// <summary>
        /// Without an AreaScaleRoot this falls back to the root scale, so it always holds a usable
        /// baseline.
        /// </summary>
        private Vector3 _originalAreaScale;
        /// <summary>
        /// Play calls Stop first when this is still set, so replaying a live instance cuts the
        /// previous emission.
        /// </summary>
        private bool _isPlaying = false;
        /// <summary>
        /// This is replaced on every Play. When it is null, Update sorts against transform.root
        /// instead.
        /// </summary>
        private Transform _referenceTransform;

        /// <summary>
        /// LifecycleRoutine invokes this in a finally block, after the per-play callback and just
        /// before the pool return, so it runs even if that callback throws.
        /// </summary>
        public Action OnVFXComplete;
        
        // ─── CACHE DE RENDERERS ────────────────────────────────────
        private struct PSRendererData
        {
            public ParticleSystemRenderer renderer;
            /// <summary>
            /// This is the authored order captured once in Awake. Update adds its offset to this
            /// value rather than to the current order, so the order does not drift from frame to
            /// frame.
            /// </summary>
            public int originalOrder;
        }
        private PSRendererData[] _cachedPSData;
        /// <summary>
        /// GetComponentInChildren is repeated only when the sort target changes, and this field
        /// together with the next one holds the result between frames.
        /// </summary>
        private SpriteRenderer _cachedSpriteRenderer;
        private Transform _lastTargetTransform;
        
        public string DefinitionId { get; set; }
        /// <summary>
        /// When this is set, Play takes ScaleMode and DesignedForRange from it and multiplies the
        /// scale multiplier by it. It also gates the cast sound, the element tint and the dash
        /// world-space switch.
        /// </summary>
        public VFXDefinition Definition { get; set; }
        
        // ─── UNITY LIFECYCLE ───────────────────────────────────────
        
        private void Awake()
        {
            // Scales are read before any Play changes them. CacheSortingOrders must run after
            // AutoPopulate because it reads the freshly filled AllParticleSystems.
            _originalScale = transform.localScale;
            _originalAreaScale = AreaScaleRoot != null ? AreaScaleRoot.localScale : _originalScale;
            AutoPopulate();
            CacheSortingOrders();
        }
        
        /// <summary>
        /// Cacheia os renderers e seus sorting orders originais para evitar GC allocations em Update.
        /// </summary>
        private void CacheSortingOrders()
        {
            // An empty array, not null, marks "nothing to sort", and Update returns early on it.
            if (AllParticleSystems == null || AllParticleSystems.Length == 0)
            {
                _cachedPSData = Array.Empty<PSRendererData>();
                return;
            }
            
            var list = new System.Collections.Generic.List<PSRendererData>(AllParticleSystems.Length);
            foreach (var ps in AllParticleSystems)
            {
                if (ps == null) continue;
                // Systems without a ParticleSystemRenderer are skipped, so the cache can be
                // shorter than AllParticleSystems.
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    list.Add(new PSRendererData { renderer = renderer, originalOrder = renderer.sortingOrder });
                }
            }
            _cachedPSData = list.ToArray();
        }
        
        private void Update()
        {
            // Nothing is sorted when Awake found no particle renderers.
            if (_cachedPSData == null || _cachedPSData.Length == 0) return;
            
            // Usa o ReferenceTransform (Target se ativo, Caster se inativo, ou Root se fixo)
            Transform targetRoot = _referenceTransform != null ? _referenceTransform : transform.root;
            // The lookup happens only on a target change, for example when a new Play supplies a
            // different reference transform.
            if (targetRoot != _lastTargetTransform)
            {
                _lastTargetTransform = targetRoot;
                _cachedSpriteRenderer = targetRoot != null 
                    ? targetRoot.GetComponentInChildren<SpriteRenderer>() 
                    : null;
            }
            
            // With offset 100, sprite order 5 and authored order 2, the result is 107. With no
            // sprite and the root at y = 1.5, the result is 100 − 150 + 2 = −48, so lower objects
            // draw in front.
            int baseOffset = SortingOrderOffset;
            string layer = SortingLayerName;
            // When no layer name is set and no sprite is found, the renderers keep whatever layer
            // they already have.
            bool hasCustomLayer = !string.IsNullOrEmpty(layer);

            if (_cachedSpriteRenderer != null)
            {
                baseOffset += _cachedSpriteRenderer.sortingOrder;
                if (!hasCustomLayer)
                {
                    layer = _cachedSpriteRenderer.sortingLayerName;
                    hasCustomLayer = true;
                }
            }
            else if (targetRoot != null)
            {
                // Se não tem sprite, usa a posição Y do root para ordenar
                baseOffset += -(int)(targetRoot.position.y * 100f);
            }
            
            // Aplica nas partículas
            for (int i = 0; i < _cachedPSData.Length; i++)
            {
                var data = _cachedPSData[i];
                if (data.renderer == null) continue;
                
                if (hasCustomLayer)
                {
                    data.renderer.sortingLayerName = layer;
                }
                // Every cached renderer gets the same base, so their relative authored order is
                // preserved.
                data.renderer.sortingOrder = baseOffset + data.originalOrder;
            }
        }

        /// <summary>
        /// Toca o efeito com os parâmetros fornecidos.
        /// </summary>
        public void Play(VFXPlayParams p)
        {
            // This is stored before anything else so the next Update sorts against the new target.
            _referenceTransform = p.ReferenceTransform;
            
            // Aplica configurações do VFXDefinition (ScaleMode, SortingLayer, BaseRange)
            if (Definition != null)
            {
                ScaleMode = Definition.ScaleMode;
                DesignedForRange = Definition.BaseRange;
                // The multiplier has to be folded in here because ApplyScale reads
                // p.ScaleMultiplier later in this method.
                p.ScaleMultiplier *= Definition.ScaleMultiplier;
            }

            // Auto-populate se não tem referências (pode ser chamado no Awake)
            if (AllParticleSystems == null || AllParticleSystems.Length == 0)
                AutoPopulate();
            
            // Stop disables emission and lights and halts the old lifecycle routine. Emission
            // comes back in PlayAllParticleSystems, but lights come back only through ApplyColor.
            if (_isPlaying) Stop();
            _isPlaying = true;
            
            // ─── POSIÇÃO ───
            ApplyPosition(p);
            
            // ─── ROTAÇÃO ───
            ApplyRotation(p);
            
            // ─── SOM ───
            if (Definition != null && Definition.CastSound != null && Forge.Core.Audio.AudioManager.Instance != null)
            {
                // This plays at the world position that ApplyPosition has just set.
                Forge.Core.Audio.AudioManager.Instance.PlaySFX(Definition.CastSound, transform.position);
            }
            
            // ─── ESCALA ───
            ApplyScale(p);
            
            // ─── COR ───
            bool applyColorToVFX = p.ApplyColor;
            // Tinting needs both the caller's flag and the definition's ApplyElementColor to be
            // true.
            if (Definition != null)
            {
                // Respeita as configurações de visual da habilidade
                applyColorToVFX = applyColorToVFX && Definition.ApplyElementColor;
            }
            
            if (applyColorToVFX)
            {
                ApplyColor(p.Color);
            }
            
            // ─── DURAÇÃO ───
            ApplyDuration(p.Duration);
            
            // ─── BEAM-SPECIFIC ───
            if (IsDirectional && p.EndPosition.HasValue)
                ApplyBeamStretch(p.StartPosition, p.EndPosition.Value);

            // ─── DASH-SPECIFIC (GLOBAL SPACE) ───
            if (Definition != null && Definition.Category == VFXCategory.Dash)
            {
                // Para o dash mover o visual independentemente do parent (que será movido a cada frame),
                // as partículas de trilha devem usar o espaço global.
                foreach (var ps in AllParticleSystems)
                {
                    // This changes simulationSpace on every system, including children, before
                    // they are played below.
                    if (ps == null) continue;
                    var main = ps.main;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                }
            }
            
            // ─── PLAY ───
            PlayAllParticleSystems();
            
            // With a duration of zero or less, no lifecycle routine runs. The effect keeps going
            // until Stop, StopImmediate or UpdateDuration, and it is not returned to the pool on
            // its own.
            if (_lifeCoroutine != null) StopCoroutine(_lifeCoroutine);
            if (p.Duration > 0)
                _lifeCoroutine = StartCoroutine(LifecycleRoutine(p.Duration, p.OnComplete));
        }
        
        /// <summary>
        /// Para o efeito imediatamente.
        /// </summary>
        public void Stop()
        {
            // Only emission is turned off, so particles already alive finish their lifetime. The
            // coroutine handle is not cleared here.
            _isPlaying = false;
            if (_lifeCoroutine != null) StopCoroutine(_lifeCoroutine);
            
            foreach (var ps in AllParticleSystems)
            {
                if (ps == null) continue;
                var emission = ps.emission;
                emission.enabled = false;
            }
            
            foreach (var light in EffectLights)
                if (light != null) light.enabled = false;
        }
        
        /// <summary>
        /// Atualiza a duração do efeito em tempo real (usado em visuais contínuos como Laser).
        /// </summary>
        public void UpdateDuration(float newDuration)
        {
            // The timer restarts from now, and the new routine gets no onComplete, so a callback
            // that was passed to Play no longer runs once this is called.
            if (_lifeCoroutine != null) StopCoroutine(_lifeCoroutine);
            if (newDuration > 0)
                _lifeCoroutine = StartCoroutine(LifecycleRoutine(newDuration, null));
            
            // Aplica nos sistemas de partícula se não forem loop
            ApplyDuration(newDuration);
            
            // Garante que as partículas estão tocando (útil se a duração era 0 e agora é > 0)
            foreach (var ps in AllParticleSystems)
            {
                if (ps != null)
                {
                    // Se não for loop e estiver parado, mas agora tem duração, ele deve tocar?
                    // Para o caso do Laser, ele deve tocar sim.
                    if (!ps.main.loop && !ps.isPlaying)
                    {
                        // Play(false) starts only this system. Its children are reached through
                        // their own entries in AllParticleSystems.
                        ps.Play(false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Para o efeito imediatamente (sem esperar partículas morrerem).
        /// </summary>
        public void StopImmediate()
        {
            // This clears live particles at once. Unlike the lifecycle end, it runs no callbacks
            // and neither pools nor destroys the object.
            _isPlaying = false;
            if (_lifeCoroutine != null) StopCoroutine(_lifeCoroutine);
            
            foreach (var ps in AllParticleSystems)
            {
                if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            
            foreach (var light in EffectLights)
                if (light != null) light.enabled = false;
        }
        
        // ─── MÉTODOS PRIVADOS ──────────────────────────────────────
        
        private void ApplyPosition(VFXPlayParams p)
        {
            if (p.AttachTo != null)
            {
                transform.SetParent(p.AttachTo, false); // preserva escala
                // The offset is measured in the parent's local space.
                transform.localPosition = p.PositionOffset;
            }
            else
            {
                transform.SetParent(null, false);
                // When detached, the offset is added in world space.
                transform.position = p.StartPosition + p.PositionOffset;
            }
        }
        
        private void ApplyRotation(VFXPlayParams p)
        {
            if (p.EndPosition.HasValue)
            {
                // EndPosition takes priority over Direction. Vectors with a squared length of
                // 0.001 or less, about 0.03 units long, keep the previous rotation instead of
                // passing a zero vector to LookRotation.
                Vector3 dir = (p.EndPosition.Value - p.StartPosition);
                if (dir.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
            }
            else if (p.Direction.HasValue)
            {
                if (p.Direction.Value.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.LookRotation(p.Direction.Value.normalized, Vector3.up);
            }
        }
        
        private void ApplyScale(VFXPlayParams p)
        {
            // The area root is reset first, so the override and early-return paths do not leave it
            // at a previous play's size.
            if (AreaScaleRoot != null) AreaScaleRoot.localScale = _originalAreaScale;
            if (p.OverrideScale.HasValue)
            {
                // An override replaces the root scale outright, ignoring the range ratio and the
                // scale mode.
                transform.localScale = p.OverrideScale.Value;
                return;
            }
            
            if (p.AbilityRange <= 0 || DesignedForRange <= 0)
            {
                transform.localScale = _originalScale;
                return;
            }
            
            // With AbilityRange 6, DesignedForRange 3 and ScaleMultiplier 1.5, the ratio is 3.
            // Under ByRangeXZOnly, a base scale of (1,1,1) becomes (3,1,3).
            float ratio = (p.AbilityRange / DesignedForRange) * p.ScaleMultiplier;
            Transform scaleTarget = AreaScaleRoot != null ? AreaScaleRoot : transform;
            Vector3 baseScale = AreaScaleRoot != null ? _originalAreaScale : _originalScale;
            
            switch (ScaleMode)
            {
                case VFXScaleMode.ByRangeXZOnly:
                    scaleTarget.localScale = new Vector3(
                        baseScale.x * ratio, 
                        baseScale.y, 
                        baseScale.z * ratio);
                    break;
                case VFXScaleMode.ByRange:
                // ByRange and ByRangeUniform both scale all three axes by the ratio.
                case VFXScaleMode.ByRangeUniform:
                    scaleTarget.localScale = baseScale * ratio;
                    break;
                case VFXScaleMode.ByRangeXOnly:
                    scaleTarget.localScale = new Vector3(
                        baseScale.x * ratio, 
                        baseScale.y, 
                        baseScale.z);
                    break;
                case VFXScaleMode.ParticleLifetime:
                    // Alcance = Velocidade × Lifetime
                    // Precisa que velocidade seja constante entre designs
                    var emitters = MainEmitters != null && MainEmitters.Length > 0 ? MainEmitters : AllParticleSystems;
                    if (emitters != null)
                    {
                        foreach (var ps in emitters)
                        {
                            if (ps == null) continue;
                            var main = ps.main;
                            // Only the constant start speed is read. With range 6 and speed 12,
                            // the lifetime becomes 0.5 s. A speed of zero or less leaves the
                            // authored lifetime unchanged.
                            float speed = main.startSpeed.constant;
                            if (speed > 0)
                                main.startLifetime = p.AbilityRange / speed;
                        }
                    }
                    // Não mexe na escala no_ParticleLifetime_
                    scaleTarget.localScale = baseScale;
                    break;
                case VFXScaleMode.Fixed:
                    scaleTarget.localScale = baseScale;
                    break;
                // Unknown modes leave the scale target as it was from the previous play, apart
                // from the AreaScaleRoot reset above.
                default:
                    break;
            }
        }

        /// <summary>
        /// Aplica dinamicamente o ângulo do cone derivado da habilidade.
        /// </summary>
        public void ApplyConeAngle(float coneAngle)
        {
            // Play does not call this, so callers apply cone angles separately. Systems whose
            // shape module is disabled, or whose shape is not a cone, are left alone.
            if (coneAngle <= 0 || AllParticleSystems == null) return;
            
            foreach (var ps in AllParticleSystems)
            {
                if (ps == null) continue;
                var shape = ps.shape;
                if (!shape.enabled) continue;

                // Queremos um cone cujo ângulo TOTAL seja coneAngle (ex: 120º).
                // Na Unity, o shape.angle é o ângulo HALF de abertura (ex: 60º é full = 120).
                if (shape.shapeType == ParticleSystemShapeType.Cone || shape.shapeType == ParticleSystemShapeType.ConeVolume)
                {
                    // A total angle of 120 becomes a shape angle of 60.
                    shape.angle = coneAngle * 0.5f;
                }
            }
        }
        
        private void ApplyBeamStretch(Vector3 start, Vector3 end)
        {
            // This world distance becomes the local Z scale directly, without multiplying it by
            // the original Z.
            float length = Vector3.Distance(start, end);
            
            if (StretchAlongZ)
            {
                transform.localScale = new Vector3(
                    _originalScale.x, 
                    _originalScale.y, 
                    length);
            }
            
            // Atualiza LineRenderer se existir
            foreach (var lr in LineRenderers)
            {
                if (lr == null) continue;
                // Only the first two points are set, so the beam is drawn as a single straight
                // segment.
                lr.SetPosition(0, start);
                lr.SetPosition(1, end);
            }
        }
        
        public void ApplyColor(Color color)
        {
            foreach (var r in ColorableRenderers)
            {
                if (r == null) continue;
                
                // Reading materials gives each renderer its own material instances, so shared
                // assets are not tinted. AutoPopulate also gathers particle and line renderers, so
                // their materials are tinted here too.
                foreach (var mat in r.materials)
                {
                    if (mat.HasProperty(ColorProperty))
                        mat.SetColor(ColorProperty, color);
                    if (mat.HasProperty("_BaseColor"))
                        mat.SetColor("_BaseColor", color);
                    if (mat.HasProperty("_Color"))
                        mat.SetColor("_Color", color);
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        // Emission is set 1.2 times brighter than the tint, and the keyword is
                        // enabled so the emissive variant of the shader renders.
                        mat.SetColor("_EmissionColor", color * 1.2f);
                        mat.EnableKeyword("_EMISSION");
                    }
                }
            }
            
            // Partículas: altera start color
            foreach (var ps in AllParticleSystems)
            {
                if (ps == null) continue;
                var main = ps.main;
                
                Color finalColor = color;
                // The authored alpha is kept, so translucent prefabs stay translucent after
                // tinting.
                finalColor.a = main.startColor.color.a; // Preserva o alpha do tóxico
                
                main.startColor = new ParticleSystem.MinMaxGradient(finalColor);
            }
            
            // Lights
            foreach (var light in EffectLights)
            {
                if (light == null) continue;
                light.color = color;
                // Lights are re-enabled here, which makes a tint the way lights return after Stop.
                light.enabled = true;
            }
            
            // LineRenderers
            foreach (var lr in LineRenderers)
            {
                if (lr == null) continue;
                lr.startColor = color;
                // The line fades from the full tint at its start to a fully transparent end.
                lr.endColor = new Color(color.r, color.g, color.b, 0f);
            }
        }
        
        private void ApplyDuration(float duration)
        {
            // A duration of zero or less keeps the authored durations of the systems.
            if (duration <= 0) return;
            
            foreach (var ps in AllParticleSystems)
            {
                if (ps == null) continue;
                var main = ps.main;
                
                // Loop systems e Él define a duração própria
                if (!main.loop)
                {
                    // Sistema não-loop não pode mudar duração sem Stop
                    if (ps.isPlaying)
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    
                    // Looping systems keep their authored duration.
                    main.duration = duration;
                }
            }
        }
        
        private void PlayAllParticleSystems()
        {
            foreach (var ps in AllParticleSystems)
            {
                if (ps == null) continue;
                
                // Configura emissão
                ps.Clear(true);
                var emission = ps.emission;
                emission.enabled = true;

                // Override de Sorting Layer para 2.5D (sempre à frente dos personagens)
                var psRenderer = ps.GetComponent<ParticleSystemRenderer>();
                // Update may overwrite this layer on later frames.
                if (psRenderer != null && !string.IsNullOrEmpty(SortingLayerName))
                    psRenderer.sortingLayerName = SortingLayerName;
                
                ps.Play(true);
            }
        }
        
        /// <summary>
        /// This is started only from Play and UpdateDuration, and each start stops the previous
        /// instance first.
        /// </summary>
        private IEnumerator LifecycleRoutine(float duration, Action onComplete)
        {
            // Espera duração
            yield return new WaitForSeconds(duration);
            
            // Para emissão (sem parar esta rotina; Play e UpdateDuration ainda a param)
            var lifeCoroutine = _lifeCoroutine;
            _lifeCoroutine = null;
            Stop();
            // Restoring the handle means a Play or UpdateDuration call during the fade wait can
            // still stop this routine.
            _lifeCoroutine = lifeCoroutine;
            
            // Espera partículas morrer (max 2s)
            float timeout = 0f;
            // The two seconds are counted in frame time, so particles with longer lifetimes are
            // cut off when the object is pooled or destroyed.
            while (timeout < 2f && HasActiveParticles())
            {
                timeout += Time.deltaTime;
                yield return null;
            }
            
            // This is cleared only after the fade wait, so HasActiveParticles and the callbacks
            // run while the effect still counts as playing.
            _isPlaying = false;
            try
            {
                // A throwing callback still lets the finally block return the object, and the
                // exception then ends the coroutine.
                onComplete?.Invoke();
            }
            finally
            {
                OnVFXComplete?.Invoke();
                // Without a pool manager, the object is destroyed instead of being reused.
                if (VFXPoolManager.Instance != null) VFXPoolManager.Instance.Return(this);
                else Destroy(gameObject);
            }
        }
        
        private bool HasActiveParticles()
        {
            // IsAlive also checks each system's children, so the loop ends on the first system
            // that still has particles.
            foreach (var ps in AllParticleSystems)
                if (ps != null && ps.IsAlive()) return true;
            return false;
        }
        
        /// <summary>
        /// Auto-popula referências dos ParticleSystems, Renderers, etc.
        /// </summary>
        [ContextMenu("Auto-Populate Components")]
        public void AutoPopulate()
        {
            // Inactive children are included. These four arrays replace anything assigned in the
            // inspector, while MainEmitters, ImpactEmitters and LoopEmitters are left as they
            // were.
            AllParticleSystems = GetComponentsInChildren<ParticleSystem>(true);
            ColorableRenderers = GetComponentsInChildren<Renderer>(true);
            EffectLights = GetComponentsInChildren<Light>(true);
            LineRenderers = GetComponentsInChildren<LineRenderer>(true);
        }
    }
}
