// Stand-in for the Unity engine's runtime services (UnityEngine): the clock, the platform flags,
// keys, textures that hold their pixels, materials and sprites. A plain replacement written for
// this project's calls; nothing is drawn.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public enum KeyCode { Quote, Slash, LeftShift, RightShift }

    public enum TextureFormat { RGBA32, RFloat }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>
    /// Holds its pixels: level 0 as colours, or the raw bytes last loaded (RGBA32, a whole mip
    /// chain when it has one), read back on demand.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        public readonly TextureFormat format;
        Color[] _pixels;
        byte[] _raw;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            _pixels = new Color[width * height];
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < width * height * 4) throw new ArgumentException("not enough data");
            _raw = (byte[])data.Clone();
        }

        public byte[] GetRawTextureData()
        {
            if (_raw != null) return _raw;
            // The raw data always holds four colour bytes per pixel, even for RFloat. In Unity,
            // RFloat raw data holds each pixel's red value as a 32-bit float.
            var o = new byte[width * height * 4];
            for (int i = 0; i < _pixels.Length; i++)
            {
                Color32 c = _pixels[i];
                o[i * 4] = c.r; o[i * 4 + 1] = c.g; o[i * 4 + 2] = c.b; o[i * 4 + 3] = c.a;
            }
            return o;
        }

        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            int i = y * width + x;
            if (_raw == null) return _pixels[i];
            return new Color32(_raw[i * 4], _raw[i * 4 + 1], _raw[i * 4 + 2], _raw[i * 4 + 3]);
        }

        public Color[] GetPixels()
        {
            if (_raw == null) return (Color[])_pixels.Clone();
            var o = new Color[width * height];
            for (int i = 0; i < o.Length; i++) o[i] = GetPixel(i % width, i / width);
            return o;
        }

        public void SetPixel(int x, int y, Color c)
        {
            if (_raw != null) { _pixels = GetPixels(); _raw = null; }
            _pixels[y * width + x] = c;
        }

        public void SetPixels(Color[] colors)
        {
            _raw = null;
            _pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Apply does nothing here, and the texture stays readable. Unity uploads the pixels to the
        /// GPU and, with makeNoLongerReadable, drops the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a shader, unlike Unity, which returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
    }

    namespace Rendering
    {
        public enum GraphicsDeviceType { Null, Vulkan }
    }
}
