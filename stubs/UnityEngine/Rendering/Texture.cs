// Stand-in for Unity's Texture, Texture2D and ImageConversion (UnityEngine): plain holders of size and pixels; LoadImage reads the size of a PNG or JPEG.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        internal int _width, _height;
        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        static Texture2D _white;

        Texture2D() : this(4, 4) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mip flag are dropped here, while Unity keeps them as the texture's format
        /// and mip count.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = Math.Max(1, width);
            _height = Math.Max(1, height);
            name = "";
        }

        /// <summary>A small all-white texture (one object, as Unity's).</summary>
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "UnityWhite" };

        /// <summary>Pixels start white; nothing reads them back, nothing draws them.</summary>
        Color[] Pixels()
        {
            if (_pixels == null || _pixels.Length != _width * _height)
            {
                _pixels = new Color[_width * _height];
                for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Color.white;
            }
            return _pixels;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            Pixels()[y * _width + x] = color;
        }
        public void Apply() { }

        /// <summary>Takes the size from a PNG or JPEG; the pixels stay blank.</summary>
        internal bool LoadImageData(byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            // PNG: signature, then the IHDR chunk with width and height as big-endian ints.
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                return Resize(w, h);
            }
            // JPEG: walk the segments up to a start-of-frame marker.
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte marker = data[i + 1];
                    int len = (data[i + 2] << 8) | data[i + 3];
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof) return Resize((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                    i += 2 + len;
                }
            }
            return false;
        }

        bool Resize(int w, int h)
        {
            if (w <= 0 || h <= 0) return false;
            _width = w; _height = h; _pixels = null;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImageData(data);
    }
}
