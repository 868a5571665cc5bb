// Stand-in for Unity's AudioClip and AudioType (UnityEngine): holds the clip's length only (no samples are decoded or played).
// A blank clip (an art reference with no file) lasts AudioDefaults.BlankClipLength seconds; a clip read from a WAV or Ogg Vorbis
// file takes its length from the file's header.
using System;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21 }

    public sealed class AudioClip : Object
    {
        int _samples;
        int _frequency = 44100;
        int _channels = 2;

        internal AudioClip() { _samples = (int)Math.Round(StandIn.AudioDefaults.BlankClipLength * _frequency); }

        /// <summary>Length of the clip in seconds.</summary>
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        internal static AudioClip FromFile(string name, byte[] bytes, AudioType type)
        {
            var clip = new AudioClip { name = name ?? "" };
            if (bytes != null && (TryReadWav(bytes, out int frequency, out int channels, out long samples) || TryReadOgg(bytes, out frequency, out channels, out samples)))
            {
                clip._frequency = frequency;
                clip._channels = channels;
                clip._samples = (int)Math.Min(samples, int.MaxValue);
            }
            return clip;
        }

        static bool TryReadWav(byte[] b, out int frequency, out int channels, out long samples)
        {
            frequency = channels = 0; samples = 0;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return false;
            int bits = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (size < 0) return false;
                if (id == "fmt " && p + 24 <= b.Length)
                {
                    channels = BitConverter.ToInt16(b, p + 10);
                    frequency = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToInt16(b, p + 22);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || frequency <= 0 || bits <= 0) return false;
                    long dataSize = Math.Min(size, b.Length - (p + 8));
                    samples = dataSize / (channels * (bits / 8));
                    return true;
                }
                p += 8 + size + (size & 1);
            }
            return false;
        }

        static bool TryReadOgg(byte[] b, out int frequency, out int channels, out long samples)
        {
            frequency = channels = 0; samples = 0;
            if (b.Length < 58 || Encoding.ASCII.GetString(b, 0, 4) != "OggS") return false;
            // First page: the Vorbis identification header follows the page's segment table.
            int segments = b[26];
            int h = 27 + segments;
            if (h + 16 > b.Length || b[h] != 1 || Encoding.ASCII.GetString(b, h + 1, 6) != "vorbis") return false;
            channels = b[h + 11];
            frequency = BitConverter.ToInt32(b, h + 12);
            if (frequency <= 0) return false;
            // The granule position of the last page is the total number of samples per channel.
            for (int p = b.Length - 27; p >= 0; p--)
            {
                if (b[p] == (byte)'O' && b[p + 1] == (byte)'g' && b[p + 2] == (byte)'g' && b[p + 3] == (byte)'S')
                {
                    long granule = BitConverter.ToInt64(b, p + 6);
                    if (granule > 0) { samples = granule; return true; }
                }
            }
            return false;
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Stand-in setting: how long a blank AudioClip (a clip reference with no audio file) lasts, in seconds.</summary>
    public static class AudioDefaults
    {
        public static float BlankClipLength = 1f;
    }
}
