/*
 * Plays background music through two child AudioSources that swap roles. Each new clip starts on
 * the idle source while a coroutine fades it in and fades the other out, then stops and clears the
 * outgoing one. Update advances the current playlist when the active source stops at or near its
 * clip's end. A per-clip table of positions lets a clip resume where it left off when it comes
 * back. Initialize creates both sources, and the play methods dereference them, so it must run
 * first. Volume set on a source is track volume times master volume, and every fade uses unscaled
 * time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Forge.Core.Audio
{
    /// <summary>
    /// Music streaming system with crossfade and playlist support.
    /// </summary>
    public class MusicPlayer : MonoBehaviour
    {
        [Header("═══ MIXER ═══")]
        [SerializeField] private AudioMixerGroup _musicMixerGroup;

        [Header("═══ OPTIONS ═══")]
        [Tooltip("Se ativo, as músicas não recomeçam do zero quando você volta para elas (Evita fadiga auditiva).")]
        [SerializeField] private bool _resumeFromLastPosition = true;

        private AudioSource _sourceA;
        private AudioSource _sourceB;
        private AudioSource _activeSource;

        private MusicPlaylistSO _currentPlaylist;
        private Coroutine _crossfadeRoutine;
        private Coroutine _volumeRoutine;
        private bool _isFading;

        private float _masterMusicVolume = 1f;
        private float _currentTrackVolume = 0.7f;
        private bool _isAppPaused;
        private bool _wasPlayingBeforePause;

        /// <summary>
        /// Maps each clip to the position to resume it from, where 0 means start over. Entries are
        /// keyed by clip reference and are only overwritten, never removed.
        /// </summary>
        private Dictionary<AudioClip, float> _pausedTimes = new Dictionary<AudioClip, float>();

        public bool IsPlaying => _activeSource != null && _activeSource.isPlaying;
        public MusicPlaylistSO CurrentPlaylist => _currentPlaylist;

        private void OnApplicationFocus(bool hasFocus)
        {
            // Losing focus is handled as a pause, so focus and pause events share one path. The
            // equality guard on the next method stops a second event for the same state from
            // saving the time again.
            HandleApplicationFocus(!hasFocus);
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            HandleApplicationFocus(pauseStatus);
        }

        private void HandleApplicationFocus(bool isPaused)
        {
            if (_isAppPaused == isPaused)
            {
                return;
            }

            _isAppPaused = isPaused;

            if (_isAppPaused)
            {
                if (_activeSource != null && _activeSource.clip != null)
                {
                    // Remembers whether music was sounding, so that regaining focus restarts only
                    // music that was actually playing.
                    _wasPlayingBeforePause = _activeSource.isPlaying;
                    SaveTrackTime(_activeSource);
                }
            }
            else
            {
                // Only a source that stopped while the app was away is restarted. A saved position
                // in the clip's last half second is not reapplied.
                if (_wasPlayingBeforePause && _activeSource != null && _activeSource.clip != null && !_activeSource.isPlaying)
                {
                    if (_resumeFromLastPosition && _pausedTimes.TryGetValue(_activeSource.clip, out float savedTime))
                    {
                        if (savedTime < _activeSource.clip.length - 0.5f)
                        {
                            _activeSource.time = savedTime;
                        }
                    }
                    _activeSource.Play();
                }
                _wasPlayingBeforePause = false;
            }
        }

        public void Initialize()
        {
            _sourceA = CreateMusicSource("MusicSource_A");
            _sourceB = CreateMusicSource("MusicSource_B");
            _activeSource = _sourceA;
        }

        private AudioSource CreateMusicSource(string sourceName)
        {
            var go = new GameObject(sourceName);
            go.transform.SetParent(transform);
            go.transform.localPosition = Vector3.zero;

            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f; // 2D
            // Looping stays off so that a finished clip stops its source, which is how Update
            // detects the end of a track.
            src.loop = false;
            src.priority = 0;
            // Priority 0 is Unity's highest, and ignoring listener pause keeps music audible when
            // AudioListener.pause is set.
            src.ignoreListenerPause = true;
            src.volume = 0f;

            if (_musicMixerGroup != null)
            {
                src.outputAudioMixerGroup = _musicMixerGroup;
            }

            return src;
        }

        /// <param name="fadeDuration">Crossfade de entrada; negativo usa o CrossfadeDuration da playlist.</param>
        public void PlayPlaylist(MusicPlaylistSO playlist, float fadeDuration = -1f)
        {
            if (playlist == null || !playlist.HasTracks)
            {
                return;
            }

            // Asking again for the playlist already playing does nothing, so the music is not
            // restarted.
            if (_currentPlaylist == playlist && IsPlaying)
            {
                return;
            }

            _currentPlaylist = playlist;
            playlist.Reset();

            var firstTrack = playlist.GetNextTrack();
            if (firstTrack.HasValue)
            {
                // A negative fadeDuration picks the playlist's own crossfade. Track volume is
                // playlist volume times the track multiplier, for example 0.8 × 0.5 = 0.4 before
                // the master volume is applied.
                CrossfadeTo(firstTrack.Value.Clip, fadeDuration >= 0f ? fadeDuration : playlist.CrossfadeDuration,
                    playlist.PlaylistVolume * firstTrack.Value.VolumeMultiplier);
            }
        }

        public void PlayDirect(AudioClip clip, float fadeDuration = 1f, float volume = 0.7f)
        {
            if (clip == null)
            {
                return;
            }

            // Clearing the playlist keeps Update from advancing anything once the direct clip
            // ends.
            _currentPlaylist = null;
            CrossfadeTo(clip, fadeDuration, volume);
        }

        public void Stop(float fadeDuration = 1f)
        {
            // The playlist is cleared first so that Update cannot start the next track while this
            // fade-out runs. If nothing is playing, nothing else happens.
            _currentPlaylist = null;
            if (_activeSource != null && _activeSource.isPlaying)
            {
                if (_volumeRoutine != null) StopCoroutine(_volumeRoutine);
                if (_crossfadeRoutine != null) StopCoroutine(_crossfadeRoutine);
                // The inactive source may still be sounding from an interrupted crossfade, because
                // stopping that routine skips its cleanup. It is cut at once, with its position
                // saved.
                var other = (_activeSource == _sourceA) ? _sourceB : _sourceA;
                if (other != null && other.isPlaying)
                {
                    SaveTrackTime(other);
                    other.volume = 0f;
                    other.Stop();
                    other.clip = null;
                }
                _crossfadeRoutine = StartCoroutine(FadeOutRoutine(_activeSource, fadeDuration));
            }
        }

        public void SetMasterVolume(float volume)
        {
            // While a fade runs, only the stored master value changes, and the next crossfade
            // picks it up. Otherwise the active source ramps over one second to master × track
            // volume, for example 0.5 × 0.7 = 0.35.
            _masterMusicVolume = Mathf.Clamp01(volume);
            
            if (!_isFading && _activeSource != null)
            {
                float playlistVol = _currentTrackVolume;
                float targetVol = _masterMusicVolume * playlistVol; 
                
                if (_volumeRoutine != null) StopCoroutine(_volumeRoutine);
                _volumeRoutine = StartCoroutine(FadeVolumeRoutine(_activeSource, targetVol, 1f));
            }
        }

        private IEnumerator FadeVolumeRoutine(AudioSource source, float targetVol, float duration)
        {
            float startVol = source.volume;
            float timer = 0f;
            // With a duration of zero or less the loop is skipped and the volume jumps straight to
            // the target.
            while (timer < duration)
            {
                timer += Time.unscaledDeltaTime;
                source.volume = Mathf.Lerp(startVol, targetVol, timer / duration);
                yield return null;
            }
            source.volume = targetVol;
        }

        private void CrossfadeTo(AudioClip newClip, float duration, float targetVolume)
        {
            // Calcula o volume final (1) do slider e (2) da faixa/playlist
            float finalVolume = targetVolume * _masterMusicVolume;
            // The volume is stored without the master factor so SetMasterVolume can recompute the
            // product later.
            _currentTrackVolume = targetVolume;

            var outgoing = _activeSource;
            // The new clip goes on whichever source is not active, leaving the outgoing one to
            // fade.
            _activeSource = (_activeSource == _sourceA) ? _sourceB : _sourceA;
            _activeSource.clip = newClip;
            _activeSource.volume = 0f;
            _activeSource.loop = false;

            // A remembered position is used unless it falls in the clip's last half second, in
            // which case the clip starts over.
            if (_resumeFromLastPosition && _pausedTimes.TryGetValue(newClip, out float savedTime))
            {
                if (savedTime < newClip.length - 0.5f)
                {
                    _activeSource.time = savedTime;
                }
                else
                {
                    _activeSource.time = 0f;
                }
            }
            else
            {
                _activeSource.time = 0f;
            }

            _activeSource.Play();

            if (_volumeRoutine != null) StopCoroutine(_volumeRoutine);
            if (_crossfadeRoutine != null) StopCoroutine(_crossfadeRoutine);
            // Earlier routines are stopped first so that two fades never drive the same sources.
            // The new routine sets and clears _isFading itself.
            _crossfadeRoutine = StartCoroutine(CrossfadeRoutine(outgoing, _activeSource, duration, finalVolume));
        }

        private void SaveTrackTime(AudioSource source)
        {
            if (_resumeFromLastPosition && source != null && source.clip != null)
            {
                // A position within 0.5 s of the end is stored as 0, so a finished clip restarts.
                // For example, a 120 s clip stopped at 119.6 s is saved as 0.
                if (source.time >= source.clip.length - 0.5f)
                {
                    _pausedTimes[source.clip] = 0f;
                }
                else
                {
                    _pausedTimes[source.clip] = source.time;
                }
            }
        }

        private IEnumerator CrossfadeRoutine(AudioSource outgoing, AudioSource incoming,
            float duration, float targetVolume)
        {
            _isFading = true;

            float timer = 0f;
            // A minimum of 0.1 s keeps the division non-zero, so even an instant crossfade still
            // steps through one frame.
            duration = Mathf.Max(duration, 0.1f);

            // The outgoing start volume is captured once. A source that is not playing is treated
            // as silent and is left alone during the loop.
            float startVolOutgoing = (outgoing != null && outgoing.isPlaying) ? outgoing.volume : 0f;

            while (timer < duration)
            {
                timer += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(timer / duration);

                if (incoming != null)
                {
                    incoming.volume = Mathf.Lerp(0f, targetVolume, t);
                }

                if (outgoing != null && outgoing.isPlaying)
                {
                    outgoing.volume = Mathf.Lerp(startVolOutgoing, 0f, t);
                }

                yield return null;
            }

            if (incoming != null) incoming.volume = targetVolume;
            if (outgoing != null)
            {
                // The position is saved before Stop, and the clip is cleared so this source is
                // idle for the next swap.
                SaveTrackTime(outgoing);
                outgoing.volume = 0f;
                outgoing.Stop();
                outgoing.clip = null;
            }

            _isFading = false;
        }

        private void Update()
        {
            // Checks are skipped during fades so a source stopped or silenced mid-swap is not
            // mistaken for a finished track.
            if (_isAppPaused || _isFading || _currentPlaylist == null || _activeSource == null)
            {
                return;
            }
            
            if (!_activeSource.isPlaying && _activeSource.clip != null)
            {
                // A time of zero, or within 0.3 s of the end, counts as finished. For example, a
                // 200 s clip stopped at 199.8 s advances the playlist. A stop anywhere else only
                // records the position, and does so every frame while stopped.
                if (_activeSource.time == 0f || _activeSource.time >= _activeSource.clip.length - 0.3f)
                {
                    _pausedTimes[_activeSource.clip] = 0f;
                    AdvancePlaylist();
                }
                else
                {
                    if (_resumeFromLastPosition)
                    {
                        _pausedTimes[_activeSource.clip] = _activeSource.time;
                    }
                }
            }
        }

        private void AdvancePlaylist()
        {
            var nextTrack = _currentPlaylist.GetNextTrack();
            if (nextTrack.HasValue && nextTrack.Value.Clip != null)
            {
                // Half the playlist crossfade is used because the outgoing source has already
                // stopped, so only the fade-in is heard.
                CrossfadeTo(nextTrack.Value.Clip, _currentPlaylist.CrossfadeDuration * 0.5f,
                    _currentPlaylist.PlaylistVolume * nextTrack.Value.VolumeMultiplier);
            }
            else
            {
                // With no next track the playlist is dropped, so Update stops checking and the
                // music stays silent.
                _currentPlaylist = null;
            }
        }

        private IEnumerator FadeOutRoutine(AudioSource source, float duration)
        {
            // With a duration of zero or less the loop is skipped. The position is still saved
            // before the source stops and is cleared.
            _isFading = true;
            float timer = 0f;
            float startVol = source.volume;

            while (timer < duration)
            {
                timer += Time.unscaledDeltaTime;
                source.volume = Mathf.Lerp(startVol, 0f, timer / duration);
                yield return null;
            }

            SaveTrackTime(source);
            source.volume = 0f;
            source.Stop();
            source.clip = null;
            _isFading = false;
        }
    }
}
