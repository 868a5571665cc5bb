/*
 * Wraps one AudioSource as a reusable pool slot. Initialize prepares it, Configure loads a cue and
 * starts playback, and Release notifies AudioManager and then returns the source to neutral
 * settings. Update releases non-looping sounds once they stop. PauseBySystem and ResumeBySystem
 * act only on sounds whose cue pauses with the game. _isActive marks whether the slot is in use.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Forge.Core.Audio
{
    /// <summary>
    /// Reusable AudioSource for pool system.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class PooledAudioSource : MonoBehaviour
    {
        private AudioSource _source;
        private string _currentCueId;
        private float _startTime;
        private bool _isActive;
        private bool _isPausedBySystem;
        private bool _pausesWithGame;

        public bool IsActive => _isActive;
        public string CurrentCueId => _currentCueId;
        public float StartTime => _startTime;
        public bool PausesWithGame => _pausesWithGame;
        public AudioSource Source => _source;

        /// <summary>
        /// Configure and Release use _source, so this must run first. It leaves the source 2D, with
        /// linear rolloff and inactive.
        /// </summary>
        public void Initialize()
        {
            _source = GetComponent<AudioSource>();
            if (_source == null)
            {
                _source = gameObject.AddComponent<AudioSource>();
            }

            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            _source.rolloffMode = AudioRolloffMode.Linear;
            _isActive = false;
        }

        public void Configure(AudioCueSO cue, AudioMixerGroup mixerGroup, Vector3? worldPosition)
        {
            // A null cue, or a cue that yields no clip, returns before any state changes, so the
            // slot stays inactive.
            if (cue == null)
            {
                return;
            }

            var clip = cue.GetClip();
            if (clip == null)
            {
                Debug.LogWarning($"[PooledAudioSource] Cue '{cue.CueId}' não tem clips configurados.");
                return;
            }

            _currentCueId = cue.CueId;
            // The start time uses unscaled time, so Time.timeScale does not affect it.
            _startTime = Time.unscaledTime;
            _pausesWithGame = cue.PausesWithGame;

            _source.clip = clip;
            _source.volume = cue.GetRandomVolume();
            _source.pitch = cue.GetRandomPitch();

            // With a position, the cue's blend and max distance apply, but the transform moves
            // only when the cue is at least partly 3D. Without a position, the source is forced to
            // 2D and placed at the origin.
            if (worldPosition.HasValue)
            {
                _source.spatialBlend = cue.SpatialBlend;
                _source.maxDistance = cue.MaxDistance;
                if (cue.SpatialBlend > 0f)
                {
                    transform.position = worldPosition.Value;
                }
            }
            else
            {
                _source.spatialBlend = 0f;
                transform.position = Vector3.zero;
            }

            _source.loop = cue.Loop;
            _source.priority = cue.Priority;
            // A mixer group set on the cue takes precedence over the one passed in.
            _source.outputAudioMixerGroup = cue.MixerGroupOverride != null ? cue.MixerGroupOverride : mixerGroup;
            // Cues that do not pause with the game ignore AudioListener.pause, so they keep
            // playing while the listener is paused.
            _source.ignoreListenerPause = !cue.PausesWithGame;

            _isActive = true;
            _isPausedBySystem = false;
            _source.Play();
        }

        private void Update()
        {
            // System-paused slots must be skipped here, because a paused source reports isPlaying
            // as false and would otherwise be released mid-pause.
            if (!_isActive || _isPausedBySystem)
            {
                return;
            }
            
            // Looping sounds never end on their own, so they stay active until Release is called.
            if (!_source.isPlaying && !_source.loop)
            {
                Release();
            }
        }

        public void Release()
        {
            if (!_isActive)
            {
                return;
            }

            // The manager is notified before the reset below, while CurrentCueId and StartTime
            // still hold this playback's values.
            var manager = AudioManager.Instance;
            if (manager != null)
            {
                manager.NotifySourceReleased(this);
            }

            // Restores Unity's default AudioSource settings (priority 128, pitch and volume 1,
            // 2D), so the next Configure starts from a known state.
            _source.Stop();
            _source.clip = null;
            _source.outputAudioMixerGroup = null;
            _source.loop = false;
            _source.spatialBlend = 0f;
            _source.pitch = 1f;
            _source.volume = 1f;
            _source.priority = 128;
            _source.ignoreListenerPause = false;
            transform.localPosition = Vector3.zero;
            _currentCueId = null;
            _isActive = false;
            _isPausedBySystem = false;
        }

        public void PauseBySystem()
        {
            // Does nothing for inactive slots, cues that keep playing during a pause, or a slot
            // this method has already paused.
            if (!_isActive || !_pausesWithGame || _isPausedBySystem)
            {
                return;
            }
            
            _isPausedBySystem = true;
            _source.Pause();
        }

        public void ResumeBySystem()
        {
            // Only undoes a pause made by PauseBySystem, so a source paused some other way is not
            // resumed here.
            if (!_isActive || !_isPausedBySystem)
            {
                return;
            }
            
            _isPausedBySystem = false;
            _source.UnPause();
        }
    }
}
