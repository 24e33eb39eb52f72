// The engine's plain stand-in: Texture, Texture2D, RenderTexture and Cubemap; sizes and settings are kept, Texture2D holds a pixel array.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int _width;
        internal int _height;

        public virtual int width
        {
            get => _width;
            set => _width = value;
        }

        public virtual int height
        {
            get => _height;
            set => _height = value;
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public int anisoLevel { get; set; } = 1;

        public virtual int mipmapCount => 1;

        public virtual UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat => UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;

        public virtual bool isReadable => true;

        public uint updateCount { get; private set; }

        public void IncrementUpdateCount() => updateCount++;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private static Texture2D _black;
        private static Texture2D _normal;

        internal Color[] _pixels;
        internal byte[] _encoded;
        private bool _readable = true;
        private int _mipmapCount = 1;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _width = Math.Max(0, width);
            _height = Math.Max(0, height);
            format = textureFormat;
            _mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount != 1, linear)
        {
            if (mipCount > 0)
            {
                _mipmapCount = mipCount;
            }
        }

        public TextureFormat format { get; private set; }

        public override UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat
        {
            get
            {
                switch (format)
                {
                    case TextureFormat.RGB24: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8_SRGB;
                    case TextureFormat.BGRA32: return UnityEngine.Experimental.Rendering.GraphicsFormat.B8G8R8A8_SRGB;
                    case TextureFormat.DXT1: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT1_SRGB;
                    case TextureFormat.DXT5: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT5_SRGB;
                    case TextureFormat.BC7: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_BC7_SRGB;
                    case TextureFormat.R8: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8_UNorm;
                    case TextureFormat.RGBAHalf: return UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat;
                    case TextureFormat.RGBAFloat: return UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat;
                    default: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;
                }
            }
        }

        public override int mipmapCount => _mipmapCount;

        public override bool isReadable => _readable;

        public bool streamingMipmaps { get; set; }

        public int loadedMipmapLevel => 0;

        public static Texture2D whiteTexture => Solid(ref _white, "UnityWhite", Color.white);

        public static Texture2D blackTexture => Solid(ref _black, "UnityBlack", new Color(0f, 0f, 0f, 0f));

        public static Texture2D normalTexture => Solid(ref _normal, "UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f));

        private static Texture2D Solid(ref Texture2D cached, string name, Color color)
        {
            if (cached)
            {
                return cached;
            }
            var texture = new Texture2D(4, 4) { name = name };
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
            texture.SetPixels(pixels);
            texture.Apply();
            cached = texture;
            return texture;
        }

        private Color[] Pixels
        {
            get
            {
                int count = _width * _height;
                if (_pixels == null || _pixels.Length != count)
                {
                    var fresh = new Color[count];
                    if (_pixels != null)
                    {
                        Array.Copy(_pixels, fresh, Math.Min(_pixels.Length, count));
                    }
                    _pixels = fresh;
                }
                return _pixels;
            }
        }

        /// <summary>
        /// Unity throws for a texture that is not readable, but this reads anyway and never checks
        /// isReadable.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            if (_width == 0 || _height == 0)
            {
                return Color.clear;
            }
            x = WrapCoordinate(x, _width);
            y = WrapCoordinate(y, _height);
            return Pixels[y * _width + x];
        }

        /// <summary>
        /// The mip level is ignored here and in the other mip-level overloads below: they all use
        /// the one full-size pixel array, where Unity reads or writes the given level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);

        private int WrapCoordinate(int value, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                value %= size;
                return value < 0 ? value + size : value;
            }
            return Math.Max(0, Math.Min(size - 1, value));
        }

        public Color GetPixelBilinear(float u, float v)
        {
            if (_width == 0 || _height == 0)
            {
                return Color.clear;
            }
            float x = u * _width - 0.5f;
            float y = v * _height - 0.5f;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fractionX = x - x0;
            float fractionY = y - y0;
            Color bottom = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fractionX);
            Color top = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fractionX);
            return Color.LerpUnclamped(bottom, top, fractionY);
        }

        public Color GetPixelBilinear(float u, float v, int mipLevel) => GetPixelBilinear(u, v);

        public Color[] GetPixels() => (Color[])Pixels.Clone();

        public Color[] GetPixels(int miplevel) => GetPixels();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                for (int column = 0; column < blockWidth; column++)
                {
                    block[row * blockWidth + column] = GetPixel(x + column, y + row);
                }
            }
            return block;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel) => GetPixels(x, y, blockWidth, blockHeight);

        public Color32[] GetPixels32()
        {
            Color[] pixels = Pixels;
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                result[i] = pixels[i];
            }
            return result;
        }

        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height)
            {
                return;
            }
            Pixels[y * _width + x] = color;
        }

        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        /// <summary>
        /// Copies as many colors as fit and leaves the rest unchanged, where Unity throws when the
        /// array length does not match the pixel count.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            Color[] pixels = Pixels;
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
            {
                for (int column = 0; column < blockWidth; column++)
                {
                    SetPixel(x + column, y + row, colors[row * blockWidth + column]);
                }
            }
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) => SetPixels(x, y, blockWidth, blockHeight, colors);

        public void SetPixels32(Color32[] colors)
        {
            Color[] pixels = Pixels;
            for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++)
            {
                pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
            {
                for (int column = 0; column < blockWidth; column++)
                {
                    SetPixel(x + column, y + row, colors[row * blockWidth + column]);
                }
            }
        }

        /// <summary>
        /// Reads four bytes per pixel in RGBA order whatever format says, and stops quietly when
        /// data runs short, where Unity uses the format's own layout and throws on too little data.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            Color[] pixels = Pixels;
            for (int i = 0; i < pixels.Length && i * 4 + 3 < data.Length; i++)
            {
                pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// Only bumps updateCount and may clear readability: nothing is uploaded and no mipmaps are
        /// built, unlike Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            IncrementUpdateCount();
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, _mipmapCount > 1);

        /// <summary>
        /// hasMipMap is ignored and mipmapCount keeps its old value; the pixel array is dropped, so
        /// every pixel reads as clear afterwards.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            _width = width;
            _height = height;
            this.format = format;
            _pixels = null;
            return true;
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        /// <summary>
        /// Reads the CPU-side pixels of RenderTexture.active, which only RenderTexture.Fill sets;
        /// with no active target every pixel becomes clear, where Unity reads the screen.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture active = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Color color = active != null ? active.ReadPixel((int)source.x + x, (int)source.y + y) : Color.clear;
                    SetPixel(destX + x, destY + y, color);
                }
            }
        }

        /// <summary>
        /// Does nothing, where Unity compresses the texture.
        /// </summary>
        public void Compress(bool highQuality)
        {
        }

        public Rect[] PackTextures(Texture2D[] textures, int padding) => PackTextures(textures, padding, 2048, false);

        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize) => PackTextures(textures, padding, maximumAtlasSize, false);

        /// <summary>
        /// Lays the textures out left to right in one row with padding after each, the last
        /// included, and ignores maximumAtlasSize, unlike Unity's packer. Widths 8 and 4 with
        /// padding 2 give a 16-wide atlas, with rects starting at 0 and 0.625.
        /// </summary>
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
        {
            int totalWidth = 0;
            int maxHeight = 0;
            foreach (Texture2D texture in textures)
            {
                totalWidth += texture.width + padding;
                maxHeight = Math.Max(maxHeight, texture.height);
            }
            Reinitialize(Math.Max(1, totalWidth), Math.Max(1, maxHeight));
            var rects = new Rect[textures.Length];
            int offset = 0;
            for (int i = 0; i < textures.Length; i++)
            {
                Texture2D texture = textures[i];
                SetPixels(offset, 0, texture.width, texture.height, texture.GetPixels());
                rects[i] = new Rect((float)offset / _width, 0f, (float)texture.width / _width, (float)texture.height / _height);
                offset += texture.width + padding;
            }
            Apply(true, makeNoLongerReadable);
            return rects;
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy._pixels = (Color[])_pixels?.Clone();
            return copy;
        }
    }

    public class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = width;
            format = textureFormat;
        }

        public TextureFormat format { get; }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture _active;
        private static readonly List<RenderTexture> TemporaryPool = new List<RenderTexture>();
        private Color[] _pixels;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            _width = width;
            _height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTexture textureToCopy)
            : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format)
        {
        }

        public static RenderTexture active
        {
            get => _active;
            set => _active = value;
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public int antiAliasing { get; set; } = 1;

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// Always true, whatever readWrite the constructor got, where Unity's value depends on it.
        /// </summary>
        public bool sRGB => true;

        public int volumeDepth { get; set; } = 1;

        public bool Create() => true;

        public void Release()
        {
            _pixels = null;
        }

        internal Color ReadPixel(int x, int y)
        {
            if (_pixels == null || x < 0 || y < 0 || x >= _width || y >= _height)
            {
                return Color.clear;
            }
            return _pixels[y * _width + x];
        }

        internal void Fill(Texture source)
        {
            _pixels = new Color[_width * _height];
            if (source is Texture2D texture && texture.width > 0 && texture.height > 0)
            {
                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        _pixels[y * _width + x] = texture.GetPixelBilinear((x + 0.5f) / _width, (y + 0.5f) / _height);
                    }
                }
            }
        }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        /// <summary>
        /// Builds a new texture on every call instead of reusing released ones as Unity's pool
        /// does; ReleaseTemporary only drops its pixels.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            RenderTexture texture = GetTemporary(width, height, depthBuffer, format, readWrite);
            texture.antiAliasing = antiAliasing;
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp?.Release();
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        YUY2 = 21,
        RGB9e5Float = 22,
        BC6H = 24,
        BC7 = 25,
        BC4 = 26,
        BC5 = 27,
        DXT1Crunched = 28,
        DXT5Crunched = 29,
        ETC_RGB4 = 34,
        EAC_R = 41,
        ETC2_RGB = 45,
        ETC2_RGBA8 = 47,
        ASTC_4x4 = 48,
        RG16 = 62,
        R8 = 63,
        RG32 = 72,
        RGB48 = 73,
        RGBA64 = 74
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGB64 = 10,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
        ARGBInt = 17,
        RGInt = 18,
        RInt = 19,
        BGRA32 = 20,
        RGB111110Float = 22,
        RG32 = 23,
        RGBAUShort = 24,
        RG16 = 25,
        R16 = 28
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }
}
