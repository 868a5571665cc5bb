// Stand-in for Unity's AudioMixerGroup (UnityEngine.Audio): a named output an AudioSource routes to; nothing is mixed.
namespace UnityEngine.Audio
{
    /// <summary>
    /// This class lacks the audioMixer property of Unity's AudioMixerGroup.
    /// </summary>
    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup() { }
    }
}
