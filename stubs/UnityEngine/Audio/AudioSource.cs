// Stand-in for Unity's AudioSource and AudioRolloffMode (UnityEngine): a plain holder of its settings with no audio device;
// a clip "plays" for its length (scaled by pitch) in unscaled game time, and isPlaying turns false by itself at the end unless looping.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioSource : Behaviour
    {
        // Settings: copied by Instantiate.
        AudioClip _clip;
        float _volume = 1f;
        float _pitch = 1f;
        bool _loop;
        bool _playOnAwake = true;
        float _spatialBlend;
        int _priority = 128;
        bool _ignoreListenerPause;
        AudioRolloffMode _rolloffMode = AudioRolloffMode.Logarithmic;
        float _maxDistance = 500f;
        Audio.AudioMixerGroup _outputAudioMixerGroup;

        // Playback: not copied (a clone starts silent, as in Unity).
        [NonSerialized] bool _playing;     // started and not stopped (may be paused)
        [NonSerialized] bool _paused;
        [NonSerialized] float _position;   // seconds into the clip: at _startTime while playing, or where it stands while not
        [NonSerialized] float _startTime;  // Time.unscaledTime at which the clip stood at _position

        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (ReferenceEquals(_clip, value)) return;
                // Assigning another clip stops the one that was playing.
                _playing = _paused = false;
                _position = 0f;
                _clip = value;
            }
        }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch
        {
            get => _pitch;
            set
            {
                if (_playing && !_paused) { Refresh(); _position = CurrentPosition(); _startTime = Now; }
                _pitch = value;
            }
        }
        public bool loop { get => _loop; set => _loop = value; }
        public bool playOnAwake { get => _playOnAwake; set => _playOnAwake = value; }
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        public int priority { get => _priority; set => _priority = Mathf.Clamp(value, 0, 256); }
        public bool ignoreListenerPause { get => _ignoreListenerPause; set => _ignoreListenerPause = value; }
        public AudioRolloffMode rolloffMode { get => _rolloffMode; set => _rolloffMode = value; }
        public float maxDistance { get => _maxDistance; set => _maxDistance = Mathf.Max(value, 0f); }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => _outputAudioMixerGroup; set => _outputAudioMixerGroup = value; }

        /// <summary>False while paused, and once the clip has run its length (unless looping).</summary>
        public bool isPlaying { get { Refresh(); return _playing && !_paused; } }

        /// <summary>Playback position in seconds; setting it seeks (or sets where the next Play starts).</summary>
        public float time
        {
            get { Refresh(); return _playing && !_paused ? CurrentPosition() : _position; }
            set
            {
                float len = ClipLength;
                float t = Mathf.Clamp(value, 0f, len > 0f ? len : 0f);
                Refresh();
                _position = t;
                if (_playing && !_paused) _startTime = Now;
            }
        }

        public void Play()
        {
            if (!CanPlay)
            {
                if (_gameObject == null || !_enabled || !_gameObject.activeInHierarchy) Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (_clip == null) return;
            Refresh();
            // Play on a source that is already playing starts the clip over; otherwise it starts at `time`.
            if (_playing && !_paused) _position = 0f;
            if (_position >= ClipLength) _position = 0f;
            _playing = true;
            _paused = false;
            _startTime = Now;
        }

        public void Stop()
        {
            _playing = _paused = false;
            _position = 0f;
        }

        public void Pause()
        {
            Refresh();
            if (!_playing || _paused) return;
            _position = CurrentPosition();
            _paused = true;
        }

        public void UnPause()
        {
            if (!_playing || !_paused) return;
            if (!CanPlay) return;
            _paused = false;
            _startTime = Now;
        }

        // ── Simulated playback ──
        static float Now => Time.unscaledTime;
        float ClipLength => _clip != null ? _clip.length : 0f;
        bool CanPlay => _gameObject != null && _enabled && !_destroyed && _gameObject.IsLive;
        float CurrentPosition() => _position + (Now - _startTime) * Math.Abs(_pitch);

        /// <summary>Brings the playback state up to the current time: the clip ends (or wraps when looping); a disabled source stops.</summary>
        void Refresh()
        {
            if (!_playing) return;
            if (!CanPlay || _clip == null) { Stop(); return; }
            if (_paused) return;
            float len = ClipLength;
            if (len <= 0f) { Stop(); return; }
            float pos = CurrentPosition();
            if (pos < len) return;
            if (_loop)
            {
                _position = pos % len;
                _startTime = Now;
            }
            else Stop();
        }
    }
}
