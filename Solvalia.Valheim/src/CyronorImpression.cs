using UnityEngine;

namespace Solvalia.Valheim;

// What lies at the other end, without rendering it: a small texture painted from the exit's biome and the light the world already
// computed there. Nothing here renders.
internal static class CyronorImpression
{
    internal const int Width = 16;
    internal const int Height = 24;

    // Where the ground gives way to the sky, as a fraction of the picture's height.
    private const float Horizon = 0.5f;

    // Box-blur passes that soften the painted bands.
    private const int BlurPasses = 3;

    // How much of the sky's own wash is laid over everything, and how much the band's height wanders around the picture.
    private const float Glow = 0.3f;

    internal static Texture2D Create(string name)
    {
        var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, mipChain: false) { name = name };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // HideAndDontSave keeps the texture out of the scene and out of unused-asset unloading, so
        // its owner has to destroy it.
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    internal static void Paint(Texture2D texture, Vector3 exit, int seed)
    {
        // With no world generator, the exit is painted as meadows.
        var palette = PaletteFor(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(exit) : Heightmap.Biome.Meadows);
        ValheimRemoteEnvironment.GetLighting(exit, out var sky, out var ambient, out var sunlight);
        var illumination = ambient + sunlight * 0.6f;
        sky.a = 1f;

        // The top of the picture is a brighter, cooler sky than at its horizon.
        var zenith = Color.Lerp(sky, sky * 1.25f + new Color(0.02f, 0.04f, 0.08f), 0.8f);
        var ground = Lit(palette.Ground, illumination);
        var band = Lit(palette.Band, illumination);
        var wash = sky * 1.25f + new Color(0.015f, 0.045f, 0.06f);

        var pixels = new Color[Width * Height];
        for (var x = 0; x < Width; x++)
        {
            // Runs from 0 at the first column to 1 at the last, and feeds the noise so the band
            // wanders across the picture.
            var around = x / (Width - 1f);
            // With the meadows height of 0.13, the band centre lies between about 0.545 and 0.585,
            // since the noise is in [0,1).
            var bandCentre = Horizon + palette.BandHeight * (0.35f + Glow * Noise(seed, around * 4f));
            var bandSpread = palette.BandHeight + 0.1f;
            for (var y = 0; y < Height; y++)
            {
                // Unity fills a texture from its bottom row, so row 0 is the ground (up=0) and the
                // top row is the sky (up=1).
                var up = y / (Height - 1f);
                var skyColor = Color.Lerp(sky, zenith, Mathf.SmoothStep(0f, 1f, (up - Horizon) / 0.5f));
                var haze = Mathf.Clamp01(up / 0.5f);
                var grain = 0.92f + 0.16f * Noise(seed + 31, around * 3f + up * 2f);
                // Ground blends into sky between up=0.32 and up=0.68, that is, 0.18 either side of
                // the horizon.
                var color = Color.Lerp(Color.Lerp(ground * grain, sky, haze * haze * 0.6f), skyColor, Mathf.SmoothStep(0f, 1f, (up - Horizon + 0.18f) / 0.36f));
                if (palette.BandHeight > 0f)
                {
                    var offset = (up - bandCentre) / bandSpread;
                    // The band's weight is 0.75 at its centre and about 0.10 one spread away
                    // (0.75·e⁻²).
                    color = Color.Lerp(color, Color.Lerp(band, sky, 0.4f), 0.75f * Mathf.Exp(-offset * offset * 2f));
                }

                color = Color.Lerp(color, wash, Glow);
                color.a = 1f;
                pixels[y * Width + x] = color;
            }
        }

        for (var pass = 0; pass < BlurPasses; pass++) Blur(pixels);
        texture.SetPixels(pixels);
        // The texture stays readable so a later Paint can call SetPixels on it again.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    private static void Blur(Color[] pixels)
    {
        // Each pass reads from an untouched copy. Averaging in place would drag colours along the
        // scan direction.
        var source = (Color[])pixels.Clone();
        for (var y = 0; y < Height; y++)
        for (var x = 0; x < Width; x++)
        {
            var sum = Color.clear;
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                sum += source[Mathf.Clamp(y + dy, 0, Height - 1) * Width + Mathf.Clamp(x + dx, 0, Width - 1)];
            pixels[y * Width + x] = sum / 9f;
        }
    }

    // Scaling each component by the light keeps the diffuse's own hue.
    private static Color Lit(Color albedo, Color light) => new(Mathf.Clamp01(albedo.r * light.r), Mathf.Clamp01(albedo.g * light.g), Mathf.Clamp01(albedo.b * light.b), 1);

    private static float Noise(int seed, float x)
    {
        var cell = Mathf.FloorToInt(x);
        var t = x - cell;
        var smooth = t * t * (3f - 2f * t);
        return Mathf.Lerp(Hash(seed, cell), Hash(seed, cell + 1), smooth);
    }

    private static float Hash(int seed, int i)
    {
        var h = unchecked((uint)(seed * 374761393 + i * 668265263));
        h = unchecked((h ^ (h >> 13)) * 1274126177u);
        // Dividing by 2³² keeps the result in [0,1), even for the largest uint.
        return (h ^ (h >> 16)) / 4294967296f;
    }

    private static Palette PaletteFor(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.BlackForest => new(new Color(0.18f, 0.2f, 0.1f), new Color(0.06f, 0.1f, 0.05f), 0.24f),
        Heightmap.Biome.Swamp => new(new Color(0.2f, 0.18f, 0.1f), new Color(0.1f, 0.1f, 0.06f), 0.15f),
        Heightmap.Biome.Mountain => new(new Color(0.82f, 0.85f, 0.9f), new Color(0.45f, 0.47f, 0.5f), 0.12f),
        Heightmap.Biome.Plains => new(new Color(0.55f, 0.5f, 0.25f), new Color(0.3f, 0.32f, 0.15f), 0.04f),
        Heightmap.Biome.Mistlands => new(new Color(0.17f, 0.18f, 0.2f), new Color(0.1f, 0.1f, 0.12f), 0.2f),
        Heightmap.Biome.AshLands => new(new Color(0.22f, 0.1f, 0.06f), new Color(0.12f, 0.06f, 0.05f), 0.06f),
        Heightmap.Biome.DeepNorth => new(new Color(0.88f, 0.92f, 0.96f), new Color(0.6f, 0.65f, 0.7f), 0.05f),

        // The open sea has no band.
        Heightmap.Biome.Ocean => new(new Color(0.1f, 0.25f, 0.33f), default, 0f),

        // The meadows and every unset biome alike.
        _ => new(new Color(0.33f, 0.42f, 0.16f), new Color(0.12f, 0.2f, 0.07f), 0.13f),
    };

    // A biome's ground colour, its band colour and the band's height above the horizon.
    private readonly struct Palette
    {
        internal Color Ground { get; }
        internal Color Band { get; }
        // How far above the horizon the band sits, and how wide it spreads.
        internal float BandHeight { get; }

        internal Palette(Color ground, Color band, float bandHeight)
        {
            Ground = ground;
            Band = band;
            BandHeight = bandHeight;
        }
    }
}
