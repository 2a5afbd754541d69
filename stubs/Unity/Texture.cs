// Stand-in for the Unity engine's textures, render textures and sprites (pixels kept in memory).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class Texture : Object
    {
        // Every texture keeps its pixels, row by row from the bottom, as Unity lays them out.
        internal Color[] m_pixels = new Color[0];
        private int _width, _height;

        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int w, int h)
        {
            _width = Math.Max(0, w);
            _height = Math.Max(0, h);
            m_pixels = new Color[_width * _height];
        }

        // Nearest-pixel copy from one texture into another of any size.
        internal static void CopyPixels(Texture source, Texture dest)
        {
            if (source == null || dest == null || dest.m_pixels.Length == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.Sample(x * source.width / Math.Max(1, dest.width), y * source.height / Math.Max(1, dest.height));
        }

        internal Color Sample(int x, int y) =>
            x >= 0 && y >= 0 && x < width && y < height && m_pixels.Length == width * height ? m_pixels[y * width + x] : Color.clear;
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D _white;

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        // A new texture is filled with opaque white, as a fresh texture's memory is treated here.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Color.white;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                return _white;
            }
        }

        // Used by image loading: the texture takes a new size and blank pixels.
        public bool Reinitialize(int width, int height)
        {
            CheckReadable();
            Resize(width, height);
            return true;
        }

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        public Color[] GetPixels() { CheckReadable(); return (Color[])m_pixels.Clone(); }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[m_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            m_pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i];
        }

        // Reads the rectangle from RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            var active = RenderTexture.active;
            if (active == null) throw new InvalidOperationException("ReadPixels needs an active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < width && ty < height) m_pixels[ty * width + tx] = active.Sample((int)source.x + x, (int)source.y + y);
                }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        // The pixels stay in memory here, but with makeNoLongerReadable they can no longer be read back.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Resize(width, height);
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// A pooled texture is reused when only its size and format match, whatever its depth, and
        /// readWrite is ignored. Unity also matches the depth buffer and color space. On reuse,
        /// Resize replaces the pixels with a fresh all-clear array, so nothing drawn into the
        /// texture before release carries over.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            for (int i = 0; i < Pool.Count; i++)
            {
                var pooled = Pool[i];
                if (pooled != null && pooled.width == width && pooled.height == height && pooled.format == format)
                {
                    Pool.RemoveAt(i);
                    pooled.Resize(width, height);
                    return pooled;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Pool.Contains(temp)) Pool.Add(temp);
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        // pivot is given as a fraction of the rectangle and kept in pixels, as Unity reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite
            {
                texture = texture, rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
    }
}
