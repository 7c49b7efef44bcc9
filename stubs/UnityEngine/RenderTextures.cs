// Stand-in for Unity's textures (the engine is not available here): Texture, Texture2D (pixels kept in an array), RenderTexture with its temporary pool, their formats, Graphics, Sprite, SystemInfo and QualitySettings.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, RGB111110Float = 22 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public partial class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed partial class Texture2D : Texture
    {
        static Texture2D _white, _black;
        public Color[] pixels = Array.Empty<Color>();

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The linear flag is ignored here; in Unity it marks the texture's data as linear rather
        /// than sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            Reinitialize(width, height);
        }

        public TextureFormat format { get; set; }
        public int mipmapCount { get; set; }
        public bool isReadable { get; set; } = true;

        public static Texture2D whiteTexture => _white == null ? (_white = Filled("UnityWhite", Color.white)) : _white;
        public static Texture2D blackTexture => _black == null ? (_black = Filled("UnityBlack", new Color(0f, 0f, 0f, 0f))) : _black;

        static Texture2D Filled(string name, Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < texture.pixels.Length; i++) texture.pixels[i] = color;
            return texture;
        }

        public bool Reinitialize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative.");
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            return true;
        }

        public Color GetPixel(int x, int y) => pixels.Length == 0 ? default : pixels[Wrap(y, height) * width + Wrap(x, width)];
        int Wrap(int v, int size) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, size - 1) : ((v % size) + size) % size;

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs one color for each of the " + pixels.Length + " pixels.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs one color for each of the " + pixels.Length + " pixels.");
            for (int i = 0; i < colors.Length; i++) pixels[i] = ToColor(colors[i]);
        }

        public static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Data for mip levels above 0 is dropped, and so are raw bytes for RGBAHalf, where
            // Unity would store both.
            if (mipLevel != 0) return;
            if (data is Color32[] c32)
            {
                for (int i = 0; i < pixels.Length && i + sourceDataStartIndex < c32.Length; i++) pixels[i] = ToColor(c32[i + sourceDataStartIndex]);
            }
            else if (data is Color[] colors)
            {
                Array.Copy(colors, sourceDataStartIndex, pixels, 0, Math.Min(pixels.Length, colors.Length - sourceDataStartIndex));
            }
            else if (data is byte[] bytes && format != TextureFormat.RGBAHalf)
            {
                int stride = format == TextureFormat.RGB24 ? 3 : 4;
                for (int i = 0; i < pixels.Length && sourceDataStartIndex + i * stride + stride <= bytes.Length; i++)
                {
                    int o = sourceDataStartIndex + i * stride;
                    pixels[i] = format switch
                    {
                        TextureFormat.RGB24 => new Color(bytes[o] / 255f, bytes[o + 1] / 255f, bytes[o + 2] / 255f, 1f),
                        TextureFormat.ARGB32 => new Color(bytes[o + 1] / 255f, bytes[o + 2] / 255f, bytes[o + 3] / 255f, bytes[o] / 255f),
                        _ => new Color(bytes[o] / 255f, bytes[o + 1] / 255f, bytes[o + 2] / 255f, bytes[o + 3] / 255f),
                    };
                }
            }
        }

        /// <summary>
        /// Nothing is uploaded and no mipmaps are built; makeNoLongerReadable only clears
        /// isReadable, and GetPixels still works afterwards, unlike Unity, which throws on a
        /// texture that is not readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        // Nothing is rendered here, so reading back from the active render target leaves the pixels as they are.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            if (destX < 0 || destY < 0 || destX >= Math.Max(1, width) || destY >= Math.Max(1, height))
                Debug.LogWarning("ReadPixels was called to read pixels outside of the texture bounds.");
        }
    }

    public partial struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            autoGenerateMips = true;
            useMipMap = false;
            sRGB = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool useMipMap { get; set; }
        public bool sRGB { get; set; }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool _created;

        public RenderTexture(RenderTextureDescriptor desc) => descriptor = desc;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, format, depth) { sRGB = IsSRGB(format, readWrite) }) { }

        public RenderTextureDescriptor descriptor
        {
            get => new RenderTextureDescriptor(width, height, format, depth) { sRGB = sRGB, msaaSamples = antiAliasing, useMipMap = useMipMap, autoGenerateMips = autoGenerateMips };
            set
            {
                width = value.width; height = value.height; format = value.colorFormat; depth = value.depthBufferBits;
                sRGB = value.sRGB; antiAliasing = Math.Max(1, value.msaaSamples); useMipMap = value.useMipMap; autoGenerateMips = value.autoGenerateMips;
            }
        }

        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public bool sRGB { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public GraphicsFormat depthStencilFormat => depth >= 24 ? GraphicsFormat.D24_UNorm_S8_UInt : depth >= 16 ? GraphicsFormat.D16_UNorm : GraphicsFormat.None;

        static bool IsSRGB(RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            readWrite == RenderTextureReadWrite.sRGB ||
            (readWrite == RenderTextureReadWrite.Default && format == RenderTextureFormat.ARGB32 && QualitySettings.activeColorSpace == ColorSpace.Linear);

        public bool Create()
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture.Create failed: width and height must be larger than 0.");
            return _created = true;
        }

        public void Release() => _created = false;
        public bool IsCreated() => _created;

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var candidate = pool[i];
                if (candidate == null) { pool.RemoveAt(i--); continue; }
                var d = candidate.descriptor;
                if (d.width == desc.width && d.height == desc.height && d.colorFormat == desc.colorFormat &&
                    d.depthBufferBits == desc.depthBufferBits && d.sRGB == desc.sRGB && d.msaaSamples == Math.Max(1, desc.msaaSamples))
                {
                    pool.RemoveAt(i);
                    return candidate;
                }
            }
            var texture = new RenderTexture(desc) { name = "TempBuffer " + desc.width + "x" + desc.height };
            texture.Create();
            return texture;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer) { sRGB = IsSRGB(format, readWrite) });
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || pool.Contains(temp)) return;
            if (active == temp) active = null;
            // Pooled textures stay until ResetTemporaries, whereas Unity frees temporaries left
            // unused for a few frames.
            pool.Add(temp);
        }

        // Stand-in only: empty the temporary pool and unset the active target.
        public static void ResetTemporaries()
        {
            pool.Clear();
            active = null;
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public Vector2 pivot { get; set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y) };
        }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Copies nothing into dest; Unity renders source into it.
            if (source == null) throw new ArgumentNullException(nameof(source));
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            // Runs none of the buffer's commands, which Unity would execute at once.
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        }
    }

    public static partial class SystemInfo
    {
        /// <summary>
        /// Any defined format counts as supported here; Unity asks the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => Enum.IsDefined(format);
        public static bool SupportsTextureFormat(TextureFormat format) => Enum.IsDefined(format);
    }

    public static partial class QualitySettings
    {
        /// <summary>
        /// Settable here and Linear by default; Unity's is read-only and comes from the project's
        /// player settings.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8, D16_UNorm = 90, D24_UNorm_S8_UInt = 92 }

    public static partial class GraphicsFormatUtility
    {
        public static bool IsStencilFormat(GraphicsFormat format) => format == GraphicsFormat.D24_UNorm_S8_UInt;
    }
}
