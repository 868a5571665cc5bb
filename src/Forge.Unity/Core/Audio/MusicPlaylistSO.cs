/*
 * Holds a list of music tracks and their playback settings, and hands the tracks out one at a time
 * through GetNextTrack. Reset rewinds the cursor and, when shuffle is on and there are at least
 * two tracks, builds a new random order of indices. GetNextTrack walks that order or the plain
 * order, and when looping it wraps around and reshuffles. The cursor and the shuffled order live
 * on the asset instance, so all code holding this asset advances the same cursor.
 */
using UnityEngine;

namespace Forge.Core.Audio
{
    /// <summary>
    /// ScriptableObject for music playlists. Configure in Project window.
    /// Ex: "Combat_Wu_Xing", "Shop_Calm", "Boss_Epic".
    /// </summary>
    [CreateAssetMenu(fileName = "NewMusicPlaylist", menuName = "Forge/Audio/Music Playlist")]
    public class MusicPlaylistSO : ScriptableObject
    {
        [Header("═══ IDENTITY ═══")]
        [Tooltip("Nome descritivo da playlist (ex: 'Combate Wu Xing', 'Loja Calma').")]
        [SerializeField] private string _playlistName = "New Playlist";
        [Tooltip("Se true, recomeça do início ao terminar todas as tracks.")]
        [SerializeField] private bool _loopPlaylist = true;

        [Header("═══ TRACKS ═══")]
        [Tooltip("Lista de faixas musicais. Se houver mais de uma, serão reproduzidas em sequência ou aleatoriamente.")]
        [SerializeField] private MusicTrack[] _tracks;
        [Header("═══ PLAYBACK ═══")]
        [Tooltip("Se true, embaralha a ordem das tracks. Se false, toca em sequência.")]
        [SerializeField] private bool _shuffle;

        [Header("═══ TRANSITION ═══")]
        [Tooltip("Duração do crossfade ao trocar para esta playlist (segundos).")]
        [SerializeField, Range(0.1f, 5f)] private float _crossfadeDuration = 1.5f;
        [Tooltip("Volume máximo das tracks desta playlist.")]
        [SerializeField, Range(0f, 1f)] private float _playlistVolume = 0.7f;

        public string PlaylistName => _playlistName;
        public bool LoopPlaylist => _loopPlaylist;
        public float CrossfadeDuration => _crossfadeDuration;
        public float PlaylistVolume => _playlistVolume;
        public bool HasTracks => _tracks != null && _tracks.Length > 0;
        public int TrackCount => _tracks?.Length ?? 0;

        /// <summary>
        /// This runtime cursor state is not written to the asset. It starts at 0 and null until
        /// Reset or GetNextTrack changes it.
        /// </summary>
        [System.NonSerialized] private int _currentTrackIndex;
        [System.NonSerialized] private int[] _shuffledIndices;

        public void Reset()
        {
            _currentTrackIndex = 0;
            // With a single track there is nothing to reorder, so _shuffledIndices is not rebuilt.
            if (_shuffle && _tracks != null && _tracks.Length > 1)
            {
                _shuffledIndices = new int[_tracks.Length];
                for (var i = 0; i < _tracks.Length; i++)
                {
                    _shuffledIndices[i] = i;
                }

                // Fisher-Yates shuffle
                for (var i = _shuffledIndices.Length - 1; i > 0; i--)
                {
                    // Random.Range with int arguments excludes the upper bound, so j lies in 0..i
                    // inclusive, as an unbiased Fisher-Yates shuffle requires.
                    var j = UnityEngine.Random.Range(0, i + 1);
                    (_shuffledIndices[i], _shuffledIndices[j]) = (_shuffledIndices[j], _shuffledIndices[i]);
                }
            }
        }

        public MusicTrack? GetNextTrack()
        {
            if (_tracks == null || _tracks.Length == 0)
            {
                return null;
            }

            // Traced with 3 tracks and no shuffle: the calls return tracks 0, 1 and 2. The fourth
            // call sees a cursor of 3 and, when looping, wraps to track 0; when not looping it
            // returns null, as every later call does.
            if (_currentTrackIndex >= _tracks.Length)
            {
                if (!_loopPlaylist)
                {
                    return null;
                }

                _currentTrackIndex = 0;
                // Looping with shuffle on draws a new random order for each pass through the list.
                if (_shuffle)
                {
                    Reset();
                }
            }

            // If shuffle is on but no shuffled order exists (Reset has not run, or there is only
            // one track), the raw cursor is used as the index.
            var actualIndex = _shuffle && _shuffledIndices != null
                ? _shuffledIndices[_currentTrackIndex]
                : _currentTrackIndex;

            _currentTrackIndex++;

            // If a stored shuffled index falls outside the current array, the method returns null
            // instead of throwing.
            return actualIndex < _tracks.Length ? _tracks[actualIndex] : (MusicTrack?)null;
        }

        /// <summary>
        /// Returns the first track in inspector order, ignoring shuffle and leaving the cursor
        /// where it is.
        /// </summary>
        public MusicTrack? PeekFirstTrack()
        {
            if (_tracks == null || _tracks.Length == 0)
            {
                return null;
            }

            return _tracks[0];
        }
    }

    [System.Serializable]
    public struct MusicTrack
    {
        [Tooltip("O clip de áudio da música.")]
        public AudioClip Clip;
        [Tooltip("Nome da track (para debug/UI).")]
        public string TrackName;
        [Tooltip("Override de volume para esta track específica. Multiplicado pelo volume da playlist.")]
        [Range(0.5f, 1.5f)] public float VolumeMultiplier;

        /// <summary>
        /// This is the clip length in seconds, or 0 when no clip is assigned.
        /// </summary>
        public float Duration => Clip != null ? Clip.length : 0f;

        /// <summary>
        /// A default(MusicTrack) has VolumeMultiplier 0, whereas this constructor defaults it to 1.
        /// </summary>
        public MusicTrack(AudioClip clip, string name = "", float volumeMultiplier = 1f)
        {
            Clip = clip;
            TrackName = name;
            VolumeMultiplier = volumeMultiplier;
        }
    }
}
