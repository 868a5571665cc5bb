using UnityEngine;
using UnityEngine.Audio;

namespace Forge.Core.Audio
{
    /// <summary>
    /// Scriptable Object that defines an audio event in the game.
    /// Encapsulates clips, variation settings, 3D spatial configuration, and category.
    /// </summary>
    [CreateAssetMenu(fileName = "NewAudioCue", menuName = "Forge/Audio/Audio Cue")]
    public class AudioCueSO : ScriptableObject
    {
        // ═══════════════════════════════════════════════
        //  INSPECTOR FIELDS
        // ═══════════════════════════════════════════════

        [Header("═══ CLIPS ═══")]
        [Tooltip("Lista de clips para variação aleatória. O sistema escolhe um por reprodução.")]
        [SerializeField] private AudioClip[] _clips;

        [Tooltip("Se true, reproduz os clips em sequência ao invés de aleatoriamente.")]
        [SerializeField] private bool _sequential;

        // Runtime-only fields — NOT serialized to disk, reset on Play Mode.
        [System.NonSerialized] private int _sequentialIndex;
        [System.NonSerialized] private AudioClip[] _originalClips;

        /// <summary>
        /// Swaps clips at runtime without modifying the SO asset on disk.
        /// Call RestoreOriginalClips() when finished.
        /// </summary>
        internal void OverrideClips(AudioClip[] newClips)
        {
            if (_originalClips == null) _originalClips = _clips; // Save originals once.
            _clips = newClips;
        }

        /// <summary>Restores clips swapped by a previous OverrideClips() call.</summary>
        internal void RestoreOriginalClips()
        {
            if (_originalClips != null)
            {
                _clips = _originalClips;
                _originalClips = null;
            }
        }

        [Header("═══ CATEGORY ═══")]
        [Tooltip("Categoria para roteamento no AudioMixer e regras de pausa.")]
        [SerializeField] private AudioCategory _category = AudioCategory.SFX;

        [Tooltip("Override de AudioMixerGroup. Se null, usa o grupo padrão da categoria.")]
        [SerializeField] private AudioMixerGroup _mixerGroupOverride;

        [Header("═══ VOLUME & PITCH ═══")]
        [Tooltip("Volume mínimo e máximo (randomizado entre os dois).")]
        [SerializeField][Range(0f, 1f)] private float _volumeMin = 0.85f;
        [SerializeField][Range(0f, 1f)] private float _volumeMax = 1f;

        [Tooltip("Pitch mínimo e máximo. 1.0 = normal. \nValores altos (1.5 a 3.0) = Pequeno/Agudo/Rápido.\nValores baixos (0.2 a 0.8) = Gigante/Grave/Lento.")]
        [SerializeField][Range(0.1f, 3f)] private float _pitchMin = 0.95f;
        [SerializeField][Range(0.1f, 3f)] private float _pitchMax = 1.05f;

        [Header("═══ 3D / SPATIAL ═══")]
        [Tooltip("0 = 2D (mesmo volume em ambos fones). 1 = 3D total (panning por posição).")]
        [SerializeField][Range(0f, 1f)] private float _spatialBlend = 0f;

        [Tooltip("Distância máxima que o som 3D é audível.")]
        [SerializeField] private float _maxDistance = 50f;

        [Header("═══ POLYPHONY CONTROL ═══")]
        [Tooltip("Máximo de instâncias deste cue tocando simultaneamente. 0 = ilimitado.")]
        [SerializeField][Range(0, 20)] private int _maxConcurrentInstances = 3;

        [Tooltip("Tempo mínimo (segundos) entre reproduções consecutivas deste cue.")]
        [SerializeField][Range(0f, 2f)] private float _cooldownSeconds = 0.05f;

        [Header("═══ LOOPING ═══")]
        [Tooltip("Se true, o som loopa. Use AudioCuePlayback.Stop() para parar.")]
        [SerializeField] private bool _loop = false;

        [Tooltip("Prioridade do AudioSource (0 = máxima, 256 = mínima). Sons de alta prioridade não são roubados.")]
        [SerializeField][Range(0, 256)] private int _priority = 128;

        // ═══════════════════════════════════════════════
        //  PUBLIC ACCESSORS
        // ═══════════════════════════════════════════════

        public AudioClip[] Clips => _clips;
        public bool HasClips => _clips != null && _clips.Length > 0;
        public AudioCategory Category => _category;
        public AudioMixerGroup MixerGroupOverride => _mixerGroupOverride;
        public float SpatialBlend => _spatialBlend;
        public float MaxDistance => _maxDistance;
        public int MaxConcurrentInstances => _maxConcurrentInstances;
        public float CooldownSeconds => _cooldownSeconds;
        public bool Loop => _loop;
        public int Priority => _priority;

        /// <summary>
        /// Selects a clip based on variation mode (random or sequential).
        /// </summary>
        public AudioClip GetClip()
        {
            if (_clips == null || _clips.Length == 0) return null;
            if (_clips.Length == 1) return _clips[0];

            if (_sequential)
            {
                var clip = _clips[_sequentialIndex % _clips.Length];
                _sequentialIndex++;
                return clip;
            }

            return _clips[Random.Range(0, _clips.Length)];
        }

        /// <summary>
        /// Random volume within the configured range.
        /// </summary>
        public float GetRandomVolume() => Random.Range(_volumeMin, _volumeMax);

        /// <summary>
        /// Random pitch within the configured range.
        /// </summary>
        public float GetRandomPitch() => Random.Range(_pitchMin, _pitchMax);

        /// <summary>
        /// The asset name, used as the registry key.
        /// </summary>
        public string CueId => name;

        /// <summary>
        /// Whether this cue should be paused when the game is paused.
        /// Determined by category rules.
        /// </summary>
        public bool PausesWithGame =>
            _category == AudioCategory.SFX ||
            _category == AudioCategory.Ambient ||
            _category == AudioCategory.Voice;
    }
}
