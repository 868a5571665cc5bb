/*
 * Maps each game-loop phase to music and ambient-tension commands. Phase changes arrive through
 * GameLoopManager's OnPhaseChanged, and HandlePhaseChanged then starts, stops or ducks music
 * through AudioManager and fades a looping tension clip. Start builds the tension AudioSource
 * before it subscribes, so the first phase change already finds the source. Each phase also
 * records in _phasePlaylist which playlist counts as current, and ResumePhaseMusic reads that
 * field to return to it later. Ambient fades run one coroutine at a time on unscaled time, and the
 * component keeps a single static instance.
 */
using UnityEngine;
using UnityEngine.Audio;
using Forge.Core.Systems;
using Forge.Core.Data;
using Forge.Core.Enums;

namespace Forge.Core.Audio
{
    /// <summary>
    /// RUNTIME BRIDGE: Connects the Pre-Battle Flow phases to the AudioManager
    /// and uses the AudioManager API to command the music.
    /// </summary>
    public class PhaseMusicController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance and cleared in OnDestroy only by that same instance,
        /// so a destroyed duplicate cannot null out the live one.
        /// </summary>
        public static PhaseMusicController Instance { get; private set; }

        [Header("═══ PLAYLISTS ═══")]
        [SerializeField] private MusicPlaylistSO _shopAndSetupPlaylist;
        [SerializeField] private MusicPlaylistSO _combatPlaylist;

        [Header("═══ AMBIENT TENSION ═══")]
        [Tooltip("Áudio contínuo (vento, drone) que toca por baixo de tudo.")]
        [SerializeField] private AudioClip _tensionClip;
        [Tooltip("Volume da tensão durante o combate/loja (quase imperceptível).")]
        [SerializeField, Range(0f, 1f)] private float _tensionLowVolume = 0.05f;
        [Tooltip("Volume da tensão no pré-combate e resultados (bem tenso).")]
        [SerializeField, Range(0f, 1f)] private float _tensionHighVolume = 0.6f;
        [SerializeField] private AudioMixerGroup _ambientMixerGroup;
        /// <summary>
        /// Stays null when no tension clip is assigned, and FadeAmbient then does nothing.
        /// </summary>
        private AudioSource _ambientSource;
        /// <summary>
        /// Holds the running fade so a new fade can stop it; otherwise two coroutines would write
        /// the volume in alternating frames.
        /// </summary>
        private Coroutine _ambientFadeRoutine;

        // Playlist da fase atual (null quando a fase é silenciosa): retomada após o tema do Mega
        private MusicPlaylistSO _phasePlaylist;

        [Header("═══ MUSIC DUCKING ═══")]
        [Tooltip("Para quanto abaixar o volume da música durante a tela de Resultados.")]
        [SerializeField, Range(0f, 1f)] private float _resolutionMusicVolume = 0.25f;

        [Header("═══ TIMING ═══")]
        [SerializeField] private float _introFadeOutTime = 1.5f;

        #region Unity Lifecycle

        private void Awake()
        {
            // A second controller destroys its whole GameObject and returns before Instance can be
            // overwritten.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            SetupAmbientSource();

            // Subscribes only if GameLoopManager exists when Start runs; phases entered before
            // this point are not replayed.
            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged += HandlePhaseChanged;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;

            if (GameLoopManager.Instance != null)
            {
                GameLoopManager.Instance.OnPhaseChanged -= HandlePhaseChanged;
            }
        }

        #endregion

        #region Setup

        private void SetupAmbientSource()
        {
            if (_tensionClip == null) return;

            // The source lives on a child object and starts at the low tension volume, so the
            // first phase fade ramps from there.
            GameObject ambientObj = new GameObject("TensionAmbientSource");
            ambientObj.transform.SetParent(transform);
            _ambientSource = ambientObj.AddComponent<AudioSource>();
            _ambientSource.clip = _tensionClip;
            _ambientSource.loop = true;
            _ambientSource.spatialBlend = 0f; // Som 2D (sem atenuação por distância)
            _ambientSource.volume = _tensionLowVolume;
            _ambientSource.ignoreListenerPause = true; // Continua tocando mesmo pausado
            
            if (_ambientMixerGroup != null)
            {
                _ambientSource.outputAudioMixerGroup = _ambientMixerGroup;
            }

            _ambientSource.Play();
        }

        #endregion

        #region Phase Routing

        /// <summary>
        /// Without an AudioManager the whole phase is ignored, including the ambient fade.
        /// </summary>
        private void HandlePhaseChanged(GamePhase newPhase)
        {
            if (AudioManager.Instance == null) return;

            // Phases not listed in this switch change nothing.
            switch (newPhase)
            {
                case GamePhase.AdvisorSelection:
                case GamePhase.Shopping:
                case GamePhase.Setup:
                    // The playlist is stored before playing so ResumePhaseMusic can return to it;
                    // music volume is reset to 1 in case Resolution ducked it.
                    _phasePlaylist = _shopAndSetupPlaylist;
                    AudioManager.Instance.SetMusicVolume(1f);
                    AudioManager.Instance.PlayMusic(_shopAndSetupPlaylist);
                    FadeAmbient(_tensionLowVolume, 1.5f);
                    break;

                // The intro phase has no music: clearing _phasePlaylist makes ResumePhaseMusic
                // stop music instead of restarting an earlier playlist.
                case GamePhase.BattleIntro:
                    _phasePlaylist = null;
                    AudioManager.Instance.StopMusic(_introFadeOutTime);
                    FadeAmbient(_tensionHighVolume, 1.5f);
                    break;

                case GamePhase.Combat:
                    _phasePlaylist = _combatPlaylist;
                    AudioManager.Instance.SetMusicVolume(1f);
                    AudioManager.Instance.PlayMusic(_combatPlaylist);
                    FadeAmbient(_tensionLowVolume, 0.5f);
                    break;

                // Resolution leaves the current playlist and _phasePlaylist untouched and only
                // ducks it; after Combat, the combat playlist keeps playing at 0.25 by default and
                // is what ResumePhaseMusic returns to.
                case GamePhase.Resolution:
                    AudioManager.Instance.SetMusicVolume(_resolutionMusicVolume);
                    FadeAmbient(_tensionHighVolume, 1f);
                    break;

                // Game over fades both music and tension to silence over two seconds.
                case GamePhase.GameOver:
                    _phasePlaylist = null;
                    AudioManager.Instance.StopMusic(2f);
                    FadeAmbient(0f, 2f);
                    break;
            }
        }
        
        /// <summary>
        /// Volta à playlist da fase atual com crossfade (ou silencia, se a fase não tem música).
        /// Chamado pelo MegaMusicController quando o tema do Mega termina.
        /// </summary>
        public void ResumePhaseMusic(float fadeTime)
        {
            // Returns when either AudioManager or its Music is absent.
            var music = AudioManager.Instance?.Music;
            if (music == null) return;

            if (_phasePlaylist != null) music.PlayPlaylist(_phasePlaylist, fadeTime);
            else music.Stop(fadeTime);
        }

        private void FadeAmbient(float targetVolume, float duration)
        {
            if (_ambientSource == null) return;
            
            if (_ambientFadeRoutine != null)
            {
                StopCoroutine(_ambientFadeRoutine);
            }
            
            _ambientFadeRoutine = StartCoroutine(AmbientFadeRoutine(targetVolume, duration));
        }
        
        /// <summary>
        /// Ramps linearly from the current volume, wherever an interrupted fade left it; from 0.05
        /// to 0.6 over 1.5 s, after 0.75 s timer/duration is 0.5 and the volume is 0.325.
        /// </summary>
        private System.Collections.IEnumerator AmbientFadeRoutine(float targetVolume, float duration)
        {
            float startVol = _ambientSource.volume;
            float timer = 0f;
            
            while (timer < duration)
            {
                // Unscaled delta time keeps the fade moving while Time.timeScale is 0, matching
                // the source's ignoreListenerPause.
                timer += Time.unscaledDeltaTime;
                _ambientSource.volume = Mathf.Lerp(startVol, targetVolume, timer / duration);
                yield return null;
            }
            
            // With a duration of 0 or less the loop never runs, and this line sets the target at
            // once.
            _ambientSource.volume = targetVolume;
        }

        #endregion
    }
}
