/*
 * Handle to a pooled source playing a cue. It is valid only while the source is non-null and
 * active. Stop calls Release on the source and does nothing for Invalid, whose source is null.
 */
namespace Forge.Core.Audio
{
    /// <summary>
    /// Wraps a playing fire-and-forget sound effect.
    /// </summary>
    public struct AudioCuePlayback
    {
        public PooledAudioSource Source { get; private set; }
        public bool IsValid => Source != null && Source.IsActive;

        public static AudioCuePlayback Invalid => new AudioCuePlayback(null);

        public AudioCuePlayback(PooledAudioSource source)
        {
            Source = source;
        }

        public void Stop()
        {
            Source?.Release();
        }
    }
}
