// Stand-in for Unity's ParticleSystem, its modules, MinMaxCurve/MinMaxGradient, ParticleSystemRenderer and enums (UnityEngine):
// a plain holder of its settings (the module structs write through to the system, as Unity's do); Play/Stop/Clear/Emit only
// track state against Time.time, and the particles are counted from the emission rate and Emit calls, never simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, ConeVolume = 8 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        internal override Material CreateDefaultMaterial() => Material.Default("Default-ParticleSystem", "Particles/Standard Unlit");
    }

    public sealed class ParticleSystem : Component
    {
        // ═══ Settings (one object per system, copied whole by Instantiate; the module structs point at it) ═══
        [Serializable]
        internal sealed class Settings
        {
            // main
            public float duration = 5f;
            public bool loop = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public bool startRotation3D;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public float simulationSpeed = 1f;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            // emission
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            /// <summary>
            /// Bursts are kept only as settings. No particleCount or GetParticles result includes
            /// their particles, whereas Unity emits each burst's count at its time.
            /// </summary>
            public List<Burst> bursts = new List<Burst>();
            // shape
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float shapeAngle = 25f;
            // colour over lifetime / by speed
            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;
            public bool colorBySpeedEnabled;
            public MinMaxGradient colorBySpeed = Color.white;
            // trails
            public bool trailsEnabled;
            public float trailsRatio = 1f;
            public MinMaxGradient trailsColorOverLifetime = Color.white;
            // noise
            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f;
            public float noiseFrequency = 0.5f;
            public MinMaxCurve noiseScrollSpeed = 0f;
            public bool noiseDamping = true;
            public ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;
            public int noiseOctaveCount = 1;
            // velocity over lifetime
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f;
            public MinMaxCurve orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f;
            public MinMaxCurve speedModifier = 1f;
        }

        internal Settings _s = new Settings();

        // ═══ Play state, against this system's clock (Time.time; frozen while paused) ═══
        // (not copied by Instantiate: a copy starts afresh, as Unity's does)
        [NonSerialized] bool _playing, _everControlled;
        [NonSerialized] float _playStart, _emitEnd = float.PositiveInfinity, _clearedAt = float.NegativeInfinity, _createdAt;
        [NonSerialized] List<Particle> _emitted = new List<Particle>();

        ParticleSystem() { _createdAt = Time.time; }

        /// <summary>
        /// Time.time alone drives every system, so simulationSpeed has no effect here. Unity scales
        /// a system's playback by it.
        /// </summary>
        float Now => Time.time;

        /// <summary>playOnAwake: a system that nobody has played or stopped plays from when it was made, once its object is live.</summary>
        void AutoPlay()
        {
            if (_everControlled || !_s.playOnAwake || _gameObject == null || !_gameObject.IsLive) return;
            _everControlled = true;
            _playing = true;
            _playStart = _createdAt;
            _emitEnd = float.PositiveInfinity;
        }

        float EmissionEnd => _s.loop ? _emitEnd : Math.Min(_emitEnd, _playStart + Math.Max(0f, _s.duration));
        float MaxLifetime => Math.Max(0f, _s.startLifetime.Max);
        /// <summary>
        /// The rate is fixed: the mean of the two constants, or Evaluate(0, 0.5) for other modes,
        /// which reads a curve at its start. Unity evaluates a rate curve across the system's
        /// duration.
        /// </summary>
        float Rate => _s.emissionEnabled ? Math.Max(0f, _s.rateOverTime.Average) : 0f;

        /// <summary>Indices [kMin, kMax] of the continuously emitted particles (born at start + k / rate) still alive now.</summary>
        bool ContinuousWindow(out long kMin, out long kMax)
        {
            kMin = 0; kMax = -1;
            float rate = Rate, life = MaxLifetime, now = Now;
            if (!_everControlled || rate <= 0f || life <= 0f) return false;
            float last = Math.Min(EmissionEnd, now);
            if (last < _playStart) return false;
            // Alive: born after the last Clear and less than a lifetime ago.
            kMin = Math.Max(0, (long)Math.Floor((now - life - _playStart) * rate) + 1);
            if (_clearedAt >= _playStart) kMin = Math.Max(kMin, (long)Math.Floor((_clearedAt - _playStart) * rate) + 1);
            // Births are counted, not simulated. For example, rate 10, lifetime 5, played at 0 and
            // now 7 give kMin 21 and kMax 70, so 50 particles. Unity instead tracks each spawned
            // particle with its own lifetime.
            kMax = (long)Math.Floor((last - _playStart) * rate);
            return kMax >= kMin;
        }

        void PruneEmitted()
        {
            float now = Now;
            _emitted.RemoveAll(p => p.m_Birth + p.startLifetime <= now || p.m_Birth < _clearedAt);
        }

        int ContinuousCount() => ContinuousWindow(out long a, out long b) ? (int)Math.Min(b - a + 1, int.MaxValue) : 0;

        public int particleCount
        {
            get
            {
                AutoPlay();
                PruneEmitted();
                return Math.Min(_s.maxParticles, ContinuousCount() + _emitted.Count);
            }
        }

        bool Settle()
        {
            AutoPlay();
            // A playing system whose emission has ended stops by itself once its last particle dies.
            if (_playing && Now >= EmissionEnd && particleCount == 0) _playing = false;
            return _playing;
        }

        public bool isPlaying => Settle();
        /// <summary>Never paused: nothing here pauses a system.</summary>
        public bool isPaused => false;
        /// <summary>True while this system or a child plays or still has particles.</summary>
        public bool IsAlive()
        {
            foreach (var ps in Family(true))
                if (ps.Settle() || ps.particleCount > 0) return true;
            return false;
        }

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren || _gameObject == null) return new[] { this };
            return _gameObject.GetComponentsInChildren<ParticleSystem>();
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren)) ps.PlaySelf();
        }
        void PlaySelf()
        {
            AutoPlay();
            _everControlled = true;
            if (Settle() && Now < EmissionEnd) return;
            _playing = true;
            _playStart = Now;
            _emitEnd = float.PositiveInfinity;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Family(withChildren)) ps.StopSelf(stopBehavior);
        }
        void StopSelf(ParticleSystemStopBehavior stopBehavior)
        {
            AutoPlay();
            _everControlled = true;
            _playing = false;
            _emitEnd = Math.Min(_emitEnd, Now);
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ClearSelf();
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            foreach (var ps in Family(withChildren)) ps.ClearSelf();
        }
        void ClearSelf()
        {
            _clearedAt = Now;
            _emitted.Clear();
        }

        /// <summary>Emits count particles now, with the main module's start values.</summary>
        public void Emit(int count)
        {
            AutoPlay();
            // maxParticles is not checked as particles are added here; it only caps particleCount
            // and GetParticles. Unity's Emit stops adding once the system is full.
            for (int i = 0; i < count; i++) _emitted.Add(NewParticle(Now, _emitted.Count, null));
        }

        /// <summary>A particle with the start values (index spreads the random-between-two values evenly).</summary>
        Particle NewParticle(float birth, long index, float? lifetime)
        {
            // A golden-ratio step stands in for Unity's per-particle random value. Index 0 gives
            // 0, 1 gives 0.618 and 2 gives 0.236, so random-between-two start values spread evenly
            // and come out the same on every call.
            float f = (float)((index * 0.618034) % 1.0);
            float life = lifetime ?? Math.Max(0f, _s.startLifetime.Evaluate(0f, f));
            return new Particle
            {
                position = transform != null ? transform.position : Vector3.zero,
                startLifetime = life,
                startSize = _s.startSize.Evaluate(0f, f),
                startColor = _s.startColor.Evaluate(0f, f),
                m_Birth = birth,
                m_Now = Now,
            };
        }

        /// <summary>Fills the array with the living particles (all at the system's position) and returns how many.</summary>
        public int GetParticles(Particle[] particles)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            AutoPlay();
            PruneEmitted();
            int n = 0, max = Math.Min(particles.Length, _s.maxParticles);
            if (ContinuousWindow(out long kMin, out long kMax))
                for (long k = kMin; k <= kMax && n < max; k++) particles[n++] = NewParticle(_playStart + k / Rate, k, MaxLifetime);
            foreach (var p in _emitted)
            {
                if (n >= max) break;
                var q = p; q.m_Now = Now;
                particles[n++] = q;
            }
            return n;
        }

        // ═══ Modules ═══
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public bool startRotation3D { get => S.startRotation3D; set => S.startRotation3D = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public float simulationSpeed { get => S.simulationSpeed; set => S.simulationSpeed = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            /// <summary>Setting it drops or adds (default) bursts at the end, as Unity does.</summary>
            public int burstCount
            {
                get => S.bursts.Count;
                set
                {
                    value = Math.Max(0, value);
                    while (S.bursts.Count > value) S.bursts.RemoveAt(S.bursts.Count - 1);
                    while (S.bursts.Count < value) S.bursts.Add(new Burst(0f, 30f, 1, 0.01f));
                }
            }
            public void SetBurst(int index, Burst burst)
            {
                if (index < 0 || index >= S.bursts.Count) throw new IndexOutOfRangeException("SetBurst: index out of range");
                S.bursts[index] = burst;
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public bool enabled { get => S.shapeEnabled; set => S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float angle { get => S.shapeAngle; set => S.shapeAngle = Mathf.Clamp(value, 0f, 90f); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public bool enabled { get => S.colorOverLifetimeEnabled; set => S.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => S.colorOverLifetime; set => S.colorOverLifetime = value; }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal ColorBySpeedModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public bool enabled { get => S.colorBySpeedEnabled; set => S.colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => S.colorBySpeed; set => S.colorBySpeed = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal TrailModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public bool enabled { get => S.trailsEnabled; set => S.trailsEnabled = value; }
            public float ratio { get => S.trailsRatio; set => S.trailsRatio = Mathf.Clamp01(value); }
            public MinMaxGradient colorOverLifetime { get => S.trailsColorOverLifetime; set => S.trailsColorOverLifetime = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal NoiseModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public bool enabled { get => S.noiseEnabled; set => S.noiseEnabled = value; }
            public MinMaxCurve strength { get => S.noiseStrength; set => S.noiseStrength = value; }
            public float frequency { get => S.noiseFrequency; set => S.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => S.noiseScrollSpeed; set => S.noiseScrollSpeed = value; }
            public bool damping { get => S.noiseDamping; set => S.noiseDamping = value; }
            public ParticleSystemNoiseQuality quality { get => S.noiseQuality; set => S.noiseQuality = value; }
            public int octaveCount { get => S.noiseOctaveCount; set => S.noiseOctaveCount = Mathf.Clamp(value, 1, 4); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ParticleSystem = ps; }
            Settings S => m_ParticleSystem._s;
            public bool enabled { get => S.velocityEnabled; set => S.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => S.velocitySpace; set => S.velocitySpace = value; }
            public MinMaxCurve x { get => S.velocityX; set => S.velocityX = value; }
            public MinMaxCurve y { get => S.velocityY; set => S.velocityY = value; }
            public MinMaxCurve z { get => S.velocityZ; set => S.velocityZ = value; }
            public MinMaxCurve orbitalX { get => S.orbitalX; set => S.orbitalX = value; }
            public MinMaxCurve orbitalY { get => S.orbitalY; set => S.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => S.orbitalZ; set => S.orbitalZ = value; }
            public MinMaxCurve speedModifier { get => S.speedModifier; set => S.speedModifier = value; }
        }

        // ═══ Values ═══
        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] ParticleSystemCurveMode m_Mode;
            [SerializeField] float m_CurveMultiplier;
            [SerializeField] AnimationCurve m_CurveMin;
            [SerializeField] AnimationCurve m_CurveMax;
            [SerializeField] float m_ConstantMin;
            [SerializeField] float m_ConstantMax;

            public MinMaxCurve(float constant) : this()
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMin = m_ConstantMax = constant;
                m_CurveMultiplier = 1f;
            }
            public MinMaxCurve(float min, float max) : this()
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
                m_CurveMultiplier = 1f;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }

            /// <summary>The value at a normalized time; lerpFactor picks between the two constants or curves.</summary>
            internal float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier;
                    default: return Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier;
                }
            }

            internal float Max
            {
                get
                {
                    switch (m_Mode)
                    {
                        case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                        case ParticleSystemCurveMode.TwoConstants: return Math.Max(m_ConstantMin, m_ConstantMax);
                        default: return m_CurveMultiplier * Math.Max(CurveMax(m_CurveMin), CurveMax(m_CurveMax));
                    }
                }
            }
            internal float Average => m_Mode == ParticleSystemCurveMode.TwoConstants ? (m_ConstantMin + m_ConstantMax) * 0.5f : Evaluate(0f, 0.5f);

            static float CurveMax(AnimationCurve c)
            {
                if (c == null || c.length == 0) return 0f;
                float m = float.MinValue;
                foreach (var k in c.keys) m = Math.Max(m, k.value);
                return m;
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] ParticleSystemGradientMode m_Mode;
            [SerializeField] Gradient m_GradientMin;
            [SerializeField] Gradient m_GradientMax;
            [SerializeField] Color m_ColorMin;
            [SerializeField] Color m_ColorMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }

            /// <summary>The colour at a normalized time; lerpFactor picks between the two colours or gradients.</summary>
            internal Color Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.Color: return m_ColorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(m_GradientMin?.Evaluate(time) ?? Color.white, m_GradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    case ParticleSystemGradientMode.RandomColor: return m_GradientMax?.Evaluate(lerpFactor) ?? Color.white;
                    default: return m_GradientMax?.Evaluate(time) ?? Color.white;
                }
            }
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] float m_Time;
            [SerializeField] MinMaxCurve m_Count;
            [SerializeField] int m_RepeatCount;
            [SerializeField] float m_RepeatInterval;
            [SerializeField] float m_Probability;

            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                m_Time = time;
                m_Count = count;
                m_RepeatCount = cycleCount - 1;
                m_RepeatInterval = repeatInterval;
                m_Probability = 1f;
            }
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 rotation3D;
            internal float startLifetime;
            internal float startSize;
            internal Color32 startColor;
            internal float m_Birth, m_Now;

            public float remainingLifetime { get => Math.Max(0f, m_Birth + startLifetime - m_Now); set => m_Birth = m_Now + value - startLifetime; }
            public float GetCurrentSize(ParticleSystem system) => startSize;
            public Color32 GetCurrentColor(ParticleSystem system)
            {
                Color c = startColor;
                if (system != null && system._s.colorOverLifetimeEnabled && startLifetime > 0f)
                {
                    float t = Mathf.Clamp01((m_Now - m_Birth) / startLifetime);
                    // Only colour over lifetime is applied, always with lerp factor 1, so a
                    // two-gradient mode uses the second gradient. Unity's GetCurrentColor also
                    // applies colour by speed and picks between two gradients per particle.
                    c *= system._s.colorOverLifetime.Evaluate(t, 1f);
                }
                return c;
            }
        }
    }
}
