using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Forge.Core.Audio
{
    /// <summary>
    /// Ponto central de áudio do jogo (singleton persistente, DontDestroyOnLoad).
    /// - SFX / UI / Ambient / Voice: pool de PooledAudioSource. Cada fonte se devolve ao pool
    ///   (NotifySourceReleased) quando o clip termina ou quando AudioCuePlayback.Stop() é chamado.
    /// - Polifonia por cue: MaxConcurrentInstances (rouba a instância mais antiga do mesmo cue) e CooldownSeconds.
    /// - Pausa: PauseSFX/ResumeSFX congelam só as fontes cujo cue pausa com o jogo (SFX, Ambient, Voice);
    ///   UI e música continuam tocando. Um cue desses pedido durante a pausa começa pausado.
    /// - Música: MusicPlayer (crossfade e playlists), criado como filho se não for atribuído.
    /// - Volumes: SetMixerVolume("MasterVolume" | "MusicVolume" | "SFXVolume" | "AmbientVolume" | "UIVolume", 0..1),
    ///   aplicados às fontes ativas e às próximas; SetMusicVolume é o ducking de fase (PhaseMusicController).
    /// </summary>
    [DefaultExecutionOrder(-90)]
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        // Parâmetros de volume (os mesmos nomes usados pelo GameSettings e pelo AudioOptionsTab)
        public const string MasterVolumeParam = "MasterVolume";
        public const string MusicVolumeParam = "MusicVolume";
        public const string SFXVolumeParam = "SFXVolume";
        public const string AmbientVolumeParam = "AmbientVolume";
        public const string UIVolumeParam = "UIVolume";

        [Header("═══ MIXER GROUPS ═══")]
        [Tooltip("Grupo padrão dos cues de categoria SFX (o cue pode sobrescrever com MixerGroupOverride).")]
        [SerializeField] private AudioMixerGroup _sfxGroup;
        [SerializeField] private AudioMixerGroup _uiGroup;
        [SerializeField] private AudioMixerGroup _ambientGroup;
        [SerializeField] private AudioMixerGroup _voiceGroup;

        [Header("═══ POOL ═══")]
        [Tooltip("Fontes criadas no Awake.")]
        [SerializeField, Min(0)] private int _initialPoolSize = 12;
        [Tooltip("Máximo de fontes simultâneas. Acima disso, rouba a fonte menos importante/mais antiga.")]
        [SerializeField, Min(1)] private int _maxPoolSize = 48;

        [Header("═══ MUSIC ═══")]
        [Tooltip("Player de música. Se vazio, é criado como filho deste objeto.")]
        [SerializeField] private MusicPlayer _musicPlayer;

        [Header("═══ DEBUG ═══")]
        [SerializeField] private bool _showDebugLogs;

        private readonly List<PooledAudioSource> _allSources = new List<PooledAudioSource>();
        // Fila (a fonte liberada há mais tempo é reusada primeiro): um AudioCuePlayback antigo demora a apontar para outro som
        private readonly Queue<PooledAudioSource> _availableSources = new Queue<PooledAudioSource>();
        private readonly List<PooledAudioSource> _activeSources = new List<PooledAudioSource>();
        private readonly Dictionary<PooledAudioSource, AudioCueSO> _sourceCues = new Dictionary<PooledAudioSource, AudioCueSO>();
        private readonly Dictionary<PooledAudioSource, float> _baseVolumes = new Dictionary<PooledAudioSource, float>();
        private readonly Dictionary<string, float> _lastPlayTimes = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _busVolumes = new Dictionary<string, float>();

        private float _musicPhaseVolume = 1f;
        private bool _isSFXPaused;

        /// <summary>Player de música (crossfade/playlists). Usado diretamente pelo MegaMusicController.</summary>
        public MusicPlayer Music => _musicPlayer;

        // ═══════════════════════════════════════════════════════════
        // LIFECYCLE
        // ═══════════════════════════════════════════════════════════

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);

            InitializeMusic();

            for (int i = 0; i < Mathf.Min(_initialPoolSize, _maxPoolSize); i++)
            {
                _availableSources.Enqueue(CreateSource());
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void InitializeMusic()
        {
            if (_musicPlayer == null)
            {
                var musicGo = new GameObject("MusicPlayer");
                musicGo.transform.SetParent(transform, false);
                _musicPlayer = musicGo.AddComponent<MusicPlayer>();
            }

            _musicPlayer.Initialize();
        }

        private PooledAudioSource CreateSource()
        {
            var go = new GameObject($"PooledAudioSource_{_allSources.Count:00}");
            go.transform.SetParent(transform, false);
            go.AddComponent<AudioSource>();

            var pooled = go.AddComponent<PooledAudioSource>();
            pooled.Initialize();
            _allSources.Add(pooled);
            return pooled;
        }

        // ═══════════════════════════════════════════════════════════
        // SFX / UI
        // ═══════════════════════════════════════════════════════════

        /// <summary>Toca um som de interface (2D). Não pausa com o jogo se o cue for de categoria UI.</summary>
        public AudioCuePlayback PlayUI(AudioCueSO cue)
        {
            return PlayCue(cue, null);
        }

        /// <summary>Toca um efeito 2D.</summary>
        public AudioCuePlayback PlaySFX(AudioCueSO cue)
        {
            return PlayCue(cue, null);
        }

        /// <summary>Toca um efeito na posição do mundo (3D conforme o SpatialBlend do cue).</summary>
        public AudioCuePlayback PlaySFX(AudioCueSO cue, Vector3 worldPosition)
        {
            return PlayCue(cue, worldPosition);
        }

        private AudioCuePlayback PlayCue(AudioCueSO cue, Vector3? worldPosition)
        {
            if (cue == null || !cue.HasClips)
            {
                return AudioCuePlayback.Invalid;
            }

            string cueId = cue.CueId;
            float now = Time.unscaledTime;

            // Cooldown entre reproduções do mesmo cue
            if (cue.CooldownSeconds > 0f && _lastPlayTimes.TryGetValue(cueId, out float lastTime) && now - lastTime < cue.CooldownSeconds)
            {
                return AudioCuePlayback.Invalid;
            }

            // Limite de instâncias simultâneas do mesmo cue
            if (cue.MaxConcurrentInstances > 0 && CountActiveInstances(cueId) >= cue.MaxConcurrentInstances)
            {
                // Loops não são roubados (ex.: ambiente de um hazard): o pedido excedente é ignorado.
                if (cue.Loop)
                {
                    return AudioCuePlayback.Invalid;
                }

                var oldest = FindOldestInstance(cueId);
                if (oldest != null)
                {
                    oldest.Release();
                }
            }

            var source = AcquireSource(cue);
            if (source == null)
            {
                if (_showDebugLogs) Debug.LogWarning($"<color=#66CCFF>[AudioManager]</color> Sem fonte livre para '{cueId}'.");
                return AudioCuePlayback.Invalid;
            }

            source.Configure(cue, GetMixerGroup(cue.Category), worldPosition);
            if (!source.IsActive)
            {
                // Configure recusou (cue sem clip): a fonte volta ao pool
                ReturnToPool(source);
                return AudioCuePlayback.Invalid;
            }

            _activeSources.Add(source);
            _sourceCues[source] = cue;
            _baseVolumes[source] = source.Source.volume;
            source.Source.volume = _baseVolumes[source] * GetCategoryVolume(cue.Category);
            _lastPlayTimes[cueId] = now;

            // Durante a pausa, sons que pausam com o jogo começam congelados
            if (_isSFXPaused)
            {
                source.PauseBySystem();
            }

            if (_showDebugLogs) Debug.Log($"<color=#66CCFF>[AudioManager]</color> ▶ {cueId} ({cue.Category})");
            return new AudioCuePlayback(source);
        }

        private PooledAudioSource AcquireSource(AudioCueSO cue)
        {
            while (_availableSources.Count > 0)
            {
                var pooled = _availableSources.Dequeue();
                if (pooled != null && !pooled.IsActive)
                {
                    return pooled;
                }
            }

            if (_allSources.Count < _maxPoolSize)
            {
                return CreateSource();
            }

            // Pool cheio: rouba a fonte menos importante (maior valor de Priority), a mais antiga entre elas
            PooledAudioSource victim = null;
            int victimPriority = -1;
            for (int i = 0; i < _activeSources.Count; i++)
            {
                var candidate = _activeSources[i];
                if (candidate == null || candidate.Source == null || candidate.Source.loop) continue;

                int priority = candidate.Source.priority;
                if (priority < cue.Priority) continue; // mais importante que o novo som

                if (victim == null || priority > victimPriority ||
                    (priority == victimPriority && candidate.StartTime < victim.StartTime))
                {
                    victim = candidate;
                    victimPriority = priority;
                }
            }

            if (victim == null)
            {
                return null;
            }

            victim.Release();
            return _availableSources.Count > 0 ? _availableSources.Dequeue() : null;
        }

        private int CountActiveInstances(string cueId)
        {
            int count = 0;
            for (int i = 0; i < _activeSources.Count; i++)
            {
                if (_activeSources[i] != null && _activeSources[i].CurrentCueId == cueId) count++;
            }
            return count;
        }

        private PooledAudioSource FindOldestInstance(string cueId)
        {
            PooledAudioSource oldest = null;
            for (int i = 0; i < _activeSources.Count; i++)
            {
                var candidate = _activeSources[i];
                if (candidate == null || candidate.CurrentCueId != cueId) continue;
                if (oldest == null || candidate.StartTime < oldest.StartTime) oldest = candidate;
            }
            return oldest;
        }

        /// <summary>
        /// Chamado pela PooledAudioSource ao ser liberada (fim do clip ou Stop): a fonte volta ao pool.
        /// </summary>
        public void NotifySourceReleased(PooledAudioSource source)
        {
            if (source == null) return;

            _activeSources.Remove(source);
            _sourceCues.Remove(source);
            _baseVolumes.Remove(source);
            ReturnToPool(source);
        }

        private void ReturnToPool(PooledAudioSource source)
        {
            if (!_availableSources.Contains(source))
            {
                _availableSources.Enqueue(source);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // PAUSA
        // ═══════════════════════════════════════════════════════════

        /// <summary>Pausa os sons que pausam com o jogo (SFX, Ambient, Voice). Chamado pelo PauseManager.</summary>
        public void PauseSFX()
        {
            _isSFXPaused = true;
            for (int i = 0; i < _activeSources.Count; i++)
            {
                _activeSources[i]?.PauseBySystem();
            }
        }

        /// <summary>Retoma os sons pausados por PauseSFX.</summary>
        public void ResumeSFX()
        {
            _isSFXPaused = false;
            for (int i = 0; i < _activeSources.Count; i++)
            {
                _activeSources[i]?.ResumeBySystem();
            }
        }

        // ═══════════════════════════════════════════════════════════
        // MÚSICA
        // ═══════════════════════════════════════════════════════════

        public void PlayMusic(MusicPlaylistSO playlist)
        {
            if (_musicPlayer == null || playlist == null) return;

            if (_showDebugLogs) Debug.Log($"<color=#66CCFF>[AudioManager]</color> ♪ Playlist: {playlist.PlaylistName}");
            _musicPlayer.PlayPlaylist(playlist);
        }

        public void StopMusic(float fadeDuration)
        {
            _musicPlayer?.Stop(fadeDuration);
        }

        /// <summary>
        /// Volume de fase da música (ducking, 0..1), multiplicado pelos volumes Master e Music das opções.
        /// </summary>
        public void SetMusicVolume(float volume)
        {
            _musicPhaseVolume = Mathf.Clamp01(volume);
            ApplyMusicVolume();
        }

        private void ApplyMusicVolume()
        {
            if (_musicPlayer == null) return;
            _musicPlayer.SetMasterVolume(GetBusVolume(MasterVolumeParam) * GetBusVolume(MusicVolumeParam) * _musicPhaseVolume);
        }

        // ═══════════════════════════════════════════════════════════
        // VOLUMES (opções de áudio)
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Define o volume (0..1) de um barramento: "MasterVolume", "MusicVolume", "SFXVolume", "AmbientVolume" ou "UIVolume".
        /// Reaplica às fontes ativas e à música.
        /// </summary>
        public void SetMixerVolume(string parameterName, float volume)
        {
            if (string.IsNullOrEmpty(parameterName)) return;

            _busVolumes[parameterName] = Mathf.Clamp01(volume);

            for (int i = 0; i < _activeSources.Count; i++)
            {
                var source = _activeSources[i];
                if (source == null || source.Source == null) continue;
                if (!_sourceCues.TryGetValue(source, out var cue) || cue == null) continue;
                if (!_baseVolumes.TryGetValue(source, out float baseVolume)) continue;

                source.Source.volume = baseVolume * GetCategoryVolume(cue.Category);
            }

            if (parameterName == MasterVolumeParam || parameterName == MusicVolumeParam)
            {
                ApplyMusicVolume();
            }
        }

        /// <summary>Volume atual (0..1) de um barramento; 1 se nunca definido.</summary>
        public float GetBusVolume(string parameterName)
        {
            return _busVolumes.TryGetValue(parameterName, out float volume) ? volume : 1f;
        }

        private float GetCategoryVolume(AudioCategory category)
        {
            return GetBusVolume(MasterVolumeParam) * GetBusVolume(GetCategoryParam(category));
        }

        private static string GetCategoryParam(AudioCategory category)
        {
            switch (category)
            {
                case AudioCategory.Music: return MusicVolumeParam;
                case AudioCategory.UI: return UIVolumeParam;
                case AudioCategory.Ambient: return AmbientVolumeParam;
                default: return SFXVolumeParam; // SFX e Voice
            }
        }

        private AudioMixerGroup GetMixerGroup(AudioCategory category)
        {
            switch (category)
            {
                case AudioCategory.UI: return _uiGroup;
                case AudioCategory.Ambient: return _ambientGroup;
                case AudioCategory.Voice: return _voiceGroup != null ? _voiceGroup : _sfxGroup;
                default: return _sfxGroup;
            }
        }
    }
}
