/*
 * Paints small white particle textures whose alpha comes from analytic shapes and tiling value
 * noise, and caches one texture per sprite shape and one material per shape and blend mode.
 * ParticleMaterial looks up shaders once, on first use, taking the first name in each list that
 * Shader.Find returns. It then wraps the cached texture in a material with a white tint and a
 * depth-test setting. When additive blending is requested but no additive shader was found, the
 * alpha-blended shader is used, and the cache key records the blend actually used. Fbm and Ridged
 * expose the same tiling noise to other code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim
{
    internal static class CyronorFx
    {
        internal enum Sprite
        {
            Puff,
            Mote,
            Spark,
            Streak,
            Leaf
        }

        /// <summary>
        /// Tried in order; the first one Shader.Find returns becomes the alpha shader, and
        /// ResolveShaders throws if none of them resolves.
        /// </summary>
        private static readonly string[] AlphaShaders =
        {
            "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Alpha Blended",
            "Mobile/Particles/Alpha Blended",
            "Sprites/Default",
            "UI/Default"
        };

        /// <summary>
        /// Tried in order like the alpha list; if none resolves, _additive stays null and every
        /// material is alpha-blended.
        /// </summary>
        private static readonly string[] AdditiveShaders =
        {
            "Legacy Shaders/Particles/Additive",
            "Particles/Additive",
            "Mobile/Particles/Additive"
        };

        private static readonly Dictionary<Sprite, Texture2D> Textures =
            new Dictionary<Sprite, Texture2D>();

        /// <summary>
        /// Keyed by the blend actually used, so an additive request made without an additive shader
        /// shares the alpha entry for that sprite.
        /// </summary>
        private static readonly Dictionary<(Sprite Sprite, bool Additive), Material> Materials =
            new Dictionary<(Sprite, bool), Material>();

        private static Shader _alpha;

        private static Shader _additive;

        /// <summary>
        /// Set before the search, so the lookup and its log line run at most once, even when the
        /// search ends by throwing.
        /// </summary>
        private static bool _shadersResolved;

        internal static Texture2D Texture(Sprite sprite)
        {
            // The null test also catches textures Unity has destroyed, since its equality operator
            // reports them as null; those are painted again and replace the cache entry.
            if (Textures.TryGetValue(sprite, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            // Streak is 16 wide and 64 tall, so its long axis runs along v; any Sprite value not
            // listed paints a Leaf.
            Texture2D texture = sprite switch
            {
                Sprite.Puff => Paint(64, 64, Puff, TextureWrapMode.Clamp),
                Sprite.Mote => Paint(16, 16, (u, v) => Radial(u, v, 2.2f), TextureWrapMode.Clamp),
                Sprite.Spark => Paint(32, 32, Spark, TextureWrapMode.Clamp),
                Sprite.Streak => Paint(16, 64, Streak, TextureWrapMode.Clamp),
                _ => Paint(32, 32, Leaf, TextureWrapMode.Clamp)
            };
            texture.name = "Cyronor_" + sprite;
            Textures[sprite] = texture;
            return texture;
        }

        internal static Material ParticleMaterial(Sprite sprite, bool additive)
        {
            ResolveShaders();
            // Example: (Spark, true) with no additive shader gives the key (Spark, false), which
            // reuses or creates the alpha material.
            var key = (sprite, additive && _additive != null);
            if (Materials.TryGetValue(key, out Material cached) && cached != null)
            {
                return cached;
            }

            var material = new Material(key.Item2 ? _additive : _alpha)
            {
                name = "Cyronor_" + sprite + (key.Item2 ? "_Add" : "_Alpha")
            };
            material.mainTexture = Texture(sprite);
            Tint(material, Color.white);
            PrepareDepthTest(material);
            Materials[key] = material;
            return material;
        }

        internal static void Tint(Material material, Color color)
        {
            if (material.HasProperty("_TintColor"))
            {
                // Halved on _TintColor, passed as given on _Color; a shader exposing both
                // properties gets both values.
                material.SetColor("_TintColor", color * 0.5f);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
        }

        internal static void PrepareDepthTest(Material material)
        {
            // Only shaders that expose this property are changed; LessEqual makes them test depth,
            // so nearer geometry hides the particles.
            if (material.HasProperty("unity_GUIZTestMode"))
            {
                material.SetInt("unity_GUIZTestMode",
                    (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            }
        }

        /// <summary>
        /// Reading either shader property triggers the one-time lookup; AdditiveShader may return
        /// null.
        /// </summary>
        internal static Shader AlphaShader
        {
            get
            {
                ResolveShaders();
                return _alpha;
            }
        }

        internal static Shader AdditiveShader
        {
            get
            {
                ResolveShaders();
                return _additive;
            }
        }

        private static void ResolveShaders()
        {
            if (_shadersResolved)
            {
                return;
            }

            _shadersResolved = true;
            foreach (string name in AlphaShaders)
            {
                if ((_alpha = Shader.Find(name)) != null)
                {
                    break;
                }
            }

            foreach (string name in AdditiveShaders)
            {
                if ((_additive = Shader.Find(name)) != null)
                {
                    break;
                }
            }

            SolvaliaPlugin.LogInfo(
                $"Cyronor effects: alpha shader '{_alpha?.name ?? "none"}', additive shader '{_additive?.name ?? "none (alpha fallback)"}'.");
            // Logged before throwing, so the log line shows which lookup came up empty.
            if (_alpha == null)
            {
                throw new InvalidOperationException("No particle shader is available.");
            }
        }

        /// <summary>
        /// The callback is sampled at pixel centres in 0..1 UV space, clamped, and stored as the
        /// alpha of white pixels, with row y = 0 first. Example: width 16 and x = 0 give u = 0.5 /
        /// 16 = 0.03125.
        /// </summary>
        internal static Texture2D Paint(int width, int height, Func<float, float, float> alpha,
            TextureWrapMode wrap)
        {
            var pixels = new Color32[width * height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    float value = Mathf.Clamp01(alpha((x + 0.5f) / width,
                        (y + 0.5f) / height));
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)(value * 255f));
                }
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                wrapMode = wrap,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.SetPixels32(pixels);
            // Builds the mip chain, then marks the texture no longer readable, dropping the CPU
            // copy of the pixels; HideAndDontSave keeps it out of the hierarchy and scene unloads.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// 1 at the centre, falling to 0 at distance 0.5, the edge of the inscribed circle; a
        /// larger power tightens the falloff. Example: u 0.75, v 0.5 gives distance 0.25, base 0.5,
        /// and 0.5^2.2 ≈ 0.22.
        /// </summary>
        private static float Radial(float u, float v, float power)
            => Mathf.Pow(Mathf.Clamp01(1f - (new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f)), power);

        private static float Puff(float u, float v)
        {
            float falloff = Radial(u, v, 1.4f);
            float turbulence = Fbm(u * 1.6f, v * 1.6f, 3, 5);
            // SmoothStep turns the noise into ragged holes within the round falloff; the 0.9
            // factor keeps the puff below full opacity.
            return falloff * Mathf.SmoothStep(0.15f, 0.85f, turbulence * 1.15f) * 0.9f;
        }

        private static float Spark(float u, float v)
        {
            float core = Radial(u, v, 6f);
            float glow = Radial(u, v, 2f) * 0.35f;
            // Can exceed 1 near the centre (1.35 at the middle); Paint clamps it to 1.
            return core + glow;
        }

        private static float Streak(float u, float v)
        {
            // Falls from 1 on the centre column to 0 at the sides; sin² along v fades both ends to
            // 0 and peaks at v = 0.5.
            float across = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 2f), 1.5f);
            float along = Mathf.Sin(Mathf.PI * v);
            return across * along * along;
        }

        private static float Leaf(float u, float v)
        {
            float x = (u - 0.5f) * 2f;
            float y = (v - 0.5f) * 2f;
            // Half-width 0.55 at the middle, shrinking to 0 at both tips; 0.12 is the soft edge
            // width. Example: y 0, x 0.5 gives (0.55 − 0.5) / 0.12 ≈ 0.42.
            float width = 0.55f * (1f - y * y);
            float body = width <= 0f
                ? 0f
                : Mathf.Clamp01((width - Mathf.Abs(x)) / 0.12f);
            // A narrow central strip is dimmed to 0.75, drawing a vein.
            float stem = Mathf.Abs(x) < 0.05f ? 0.75f : 1f;
            return body * stem;
        }

        /// <summary>
        /// Each octave halves the weight and doubles the period; dividing by the summed weights
        /// keeps the result in ValueNoise's 0..1 range. Example: three octaves weigh 0.5, 0.25 and
        /// 0.125, so norm is 0.875. At least one octave is needed; with zero, the result is 0
        /// divided by 0.
        /// </summary>
        internal static float Fbm(float u, float v, int octaves, int period)
        {
            float total = 0f;
            float weight = 0.5f;
            float norm = 0f;
            for (var o = 0; o < octaves; o++)
            {
                // Scaling the input by period and wrapping the hash at that same period makes
                // every octave repeat once per unit of u and v, so the result tiles.
                total += weight * ValueNoise(u * period, v * period, period);
                norm += weight;
                weight *= 0.5f;
                period *= 2;
            }

            return total / norm;
        }

        internal static float Ridged(float u, float v, int octaves, int period)
        {
            float total = 0f;
            float weight = 0.5f;
            float norm = 0f;
            for (var o = 0; o < octaves; o++)
            {
                // Folds the noise about 0.5, so mid values become 1 and extremes 0; squaring
                // narrows the ridges. Example: noise 0.25 gives 0.5, squared to 0.25.
                float n = 1f - Mathf.Abs(ValueNoise(u * period, v * period, period) * 2f - 1f);
                total += weight * n * n;
                norm += weight;
                weight *= 0.5f;
                period *= 2;
            }

            return total / norm;
        }

        private static float ValueNoise(float x, float y, int period)
        {
            int xi = Mathf.FloorToInt(x);
            int yi = Mathf.FloorToInt(y);
            float tx = x - xi;
            float ty = y - yi;
            // The cubic fade 3t² − 2t³ has zero slope at the cell borders, which hides the grid.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);

            // The corners are hashed with wrap-around, so the last cell blends into cell 0.
            float a = Hash(xi, yi, period);
            float b = Hash(xi + 1, yi, period);
            float c = Hash(xi, yi + 1, period);
            float d = Hash(xi + 1, yi + 1, period);
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }

        private static float Hash(int x, int y, int period)
        {
            // The double modulo maps negatives into range. Example: −1 with period 5 gives (−1 +
            // 5) % 5 = 4.
            x = (x % period + period) % period;
            y = (y % period + period) % period;
            // The int products wrap on overflow in C#'s default unchecked context; >>> is an
            // unsigned shift. Dividing the uint by 2^32 gives a value from 0 up to 1.
            int h = x * 374761393 + y * 668265263 + period * 1274126177;
            h = (h ^ (h >>> 13)) * 1274126177;
            return ((uint)(h ^ (h >>> 16))) / 4294967296f;
        }
    }
}
