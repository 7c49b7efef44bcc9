/*
 * Recolours terrain inside a list of circular stains. It rewrites each affected heightmap's vertex
 * colours and points its _ClearedMaskTex at a stained copy of the paint mask. Add, Remove, Changed
 * and the Regenerate postfix only mark heightmaps dirty; Flush does the work at most once per
 * frame. Each pass starts from the colours recorded as that heightmap's base, so stains do not
 * pile up across passes. When no stain reaches a patched heightmap, its original colours and mask
 * are restored and its state is dropped; entries for destroyed heightmaps are cleaned up in Flush.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim
{
    internal static class CyronorGround
    {
        /// <summary>
        /// Bleed stains blend vertex colours toward Target and touch the mask only through Frost
        /// and Ash; Melt stains paint the mask toward dirt.
        /// </summary>
        internal enum Kind
        {
            Bleed,

            Melt,

            // The names the climate uses: a natural ground bleed, a brown melt.
            Natural = Bleed,
            Brown = Melt
        }

        /// <summary>
        /// Base holds the unstained vertex colours; Written holds the colours last set, for
        /// spotting rebuilds; Overlay is a stained mask copy that this class creates and destroys.
        /// </summary>
        private sealed class Patch
        {
            internal Texture2D Overlay;

            internal Color32[] Base = Array.Empty<Color32>();

            internal Color32[] Written = Array.Empty<Color32>();
        }

        internal sealed class Stain
        {
            internal Vector3 Center;

            internal float Radius;

            internal Kind Kind;

            /// <summary>
            /// Vertex colour that Bleed stains blend toward.
            /// </summary>
            internal Color32 Target;

            /// <summary>
            /// On non-Melt stains, darkens the mask's RGB while keeping its alpha.
            /// </summary>
            internal bool Frost;

            /// <summary>
            /// Fades mask alpha toward zero by the stain's weight.
            /// </summary>
            internal bool Ash;

            /// <summary>
            /// Zero or less disables the stain; otherwise it scales both its reach and its weight.
            /// </summary>
            internal float Strength;
        }

        /// <summary>
        /// Compose checks both refs and does nothing while either is null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> RenderMeshRef =
            CyronorManager.TryRef<Heightmap, Mesh>("m_renderMesh");

        private static readonly AccessTools.FieldRef<Heightmap, Material> MaterialRef =
            CyronorManager.TryRef<Heightmap, Material>("m_materialInstance");

        private static readonly int ClearedMaskTex = Shader.PropertyToID("_ClearedMaskTex");

        private static readonly List<Stain> Stains = new List<Stain>();

        private static readonly Dictionary<Heightmap, Patch> Patches = new Dictionary<Heightmap, Patch>();

        private static readonly HashSet<Heightmap> Dirty = new HashSet<Heightmap>();

        /// <summary>
        /// Scratch lists reused on every call to avoid allocations.
        /// </summary>
        private static readonly List<Heightmap> Found = new List<Heightmap>();

        private static readonly List<Color32> Colors = new List<Color32>();

        private static readonly List<Vector3> Vertices = new List<Vector3>();

        private static readonly List<Heightmap> Gone = new List<Heightmap>();

        private static int _flushedFrame = -1;

        /// <summary>
        /// The stain is kept by reference; after changing its fields, callers pass it to Changed to
        /// restain.
        /// </summary>
        internal static Stain Add(Stain stain)
        {
            Stains.Add(stain);
            MarkAround(stain);
            return stain;
        }

        internal static void Remove(Stain stain)
        {
            if (stain == null || !Stains.Remove(stain))
            {
                return;
            }

            MarkAround(stain);
        }

        internal static void Changed(Stain stain) => MarkAround(stain);


        /// <summary>
        /// Only heightmaps already patched or reached by a live stain are queued, so ordinary
        /// terrain rebuilds cost nothing.
        /// </summary>
        internal static void OnRegenerated(Heightmap heightmap)
        {
            if (heightmap == null)
            {
                return;
            }

            if (Patches.ContainsKey(heightmap) || Touches(heightmap))
            {
                Dirty.Add(heightmap);
            }
        }

        internal static void Flush()
        {
            // A second call in the same frame returns early, so anything marked dirty after the
            // first call waits for the next frame.
            if (_flushedFrame == Time.frameCount)
            {
                return;
            }

            _flushedFrame = Time.frameCount;
            if (Dirty.Count == 0)
            {
                return;
            }

            foreach (Heightmap heightmap in Dirty)
            {
                if (heightmap == null)
                {
                    continue;
                }

                try
                {
                    Compose(heightmap);
                }
                catch (Exception ex)
                {
                    SolvaliaPlugin.LogWarning("Cyronor ground: could not restain terrain: " +
                        ex.Message);
                }
            }

            Dirty.Clear();
            Gone.Clear();
            foreach (KeyValuePair<Heightmap, Patch> entry in Patches)
            {
                // Destroyed heightmaps compare equal to null but stay as keys; they are gathered
                // first because the dictionary cannot change while it is being walked.
                if (entry.Key == null)
                {
                    Gone.Add(entry.Key);
                }
            }

            foreach (Heightmap heightmap in Gone)
            {
                if (Patches.TryGetValue(heightmap, out Patch patch) && patch.Overlay != null)
                {
                    UnityEngine.Object.Destroy(patch.Overlay);
                }

                Patches.Remove(heightmap);
            }
        }

        private static void MarkAround(Stain stain)
        {
            Found.Clear();
            // 1.3 × radius matches the cutoff in Weight and Touches.
            Heightmap.FindHeightmap(stain.Center, stain.Radius * 1.3f, Found);
            foreach (Heightmap heightmap in Found)
            {
                Dirty.Add(heightmap);
            }

            // Every patched heightmap is marked too, so the old area of a stain that moved, shrank
            // or was removed gets cleaned.
            foreach (Heightmap heightmap in Patches.Keys)
            {
                Dirty.Add(heightmap);
            }
        }

        private static bool Touches(Heightmap heightmap)
        {
            foreach (Stain stain in Stains)
            {
                if (stain.Strength > 0f &&
                    heightmap.IsPointInside(stain.Center, stain.Radius * 1.3f))
                {
                    return true;
                }
            }

            return false;
        }

        private static void Compose(Heightmap heightmap)
        {
            if (RenderMeshRef == null || MaterialRef == null ||
                heightmap.IsDistantLod)
            {
                return;
            }

            Mesh mesh = RenderMeshRef(heightmap);
            Material material = MaterialRef(heightmap);
            Texture2D original = heightmap.GetPaintMask();
            if (mesh == null || material == null || original == null)
            {
                return;
            }

            Patches.TryGetValue(heightmap, out Patch patch);

            Colors.Clear();
            mesh.GetColors(Colors);
            // Colours differing from what was last written mean the terrain rebuilt them, so they
            // become the new base. Example: after Regenerate, the fresh colours replace Base.
            if (patch != null && !SameColors(Colors, patch.Written))
            {
                patch.Base = Colors.ToArray();
            }

            if (!Touches(heightmap))
            {
                if (patch == null)
                {
                    return;
                }

                // Base is written back only when the vertex count still matches.
                if (patch.Base.Length == Colors.Count)
                {
                    mesh.SetColors(patch.Base);
                }

                material.SetTexture(ClearedMaskTex, original);
                if (patch.Overlay != null)
                {
                    UnityEngine.Object.Destroy(patch.Overlay);
                }

                Patches.Remove(heightmap);
                return;
            }

            if (patch == null)
            {
                patch = new Patch { Base = Colors.ToArray() };
                Patches[heightmap] = patch;
            }

            // A changed vertex count makes the old base unusable, so it is reset.
            if (patch.Base.Length != Colors.Count)
            {
                patch.Base = Colors.ToArray();
            }

            Texture2D source = original;
            if (patch.Overlay == null ||
                patch.Overlay.width != source.width || patch.Overlay.height != source.height)
            {
                if (patch.Overlay != null)
                {
                    UnityEngine.Object.Destroy(patch.Overlay);
                }

                patch.Overlay = new Texture2D(source.width, source.height)
                {
                    name = "Cyronor paint overlay",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = source.filterMode,
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            // Read from the untouched paint mask on every pass, so mask stains never build on
            // earlier ones.
            Color[] image = source.GetPixels();
            var stained = (Color32[])patch.Base.Clone();

            Vertices.Clear();
            mesh.GetVertices(Vertices);
            Transform transform = heightmap.transform;
            // Only Bleed stains change vertex colours; stains blend in list order, each over the
            // result of the ones before.
            for (var i = 0; i < stained.Length && i < Vertices.Count; i++)
            {
                Vector3 world = transform.TransformPoint(Vertices[i]);
                Color32 colour = stained[i];
                foreach (Stain stain in Stains)
                {
                    if (stain.Kind != Kind.Bleed)
                    {
                        continue;
                    }

                    float weight = Weight(stain, world);
                    if (weight <= 0f)
                    {
                        continue;
                    }

                    // Where the base colour reads as Ashlands, mask alpha × 1.5 holds the stain
                    // back. Example: alpha 0.4 gives lava 0.6, so the weight is cut to 0.4×.
                    float lava = IsAshlandsColor(patch.Base[i]) ? LavaAt(heightmap, image, world) : 0f;
                    colour = Color32.Lerp(colour, stain.Target, weight * (1f - lava));
                }

                stained[i] = colour;
            }

            int n = source.width;
            for (var y = 0; y < source.height; y++)
            {
                for (var x = 0; x < n; x++)
                {
                    bool changed = false;
                    Vector3 world = heightmap.VertexMaskToWorld(x, y);
                    Color colour = image[y * n + x];
                    foreach (Stain stain in Stains)
                    {
                        float weight = Weight(stain, world);
                        if (weight <= 0f)
                        {
                            continue;
                        }

                        changed = true;
                        // Melt and Frost change only RGB; alpha is restored afterwards unless Ash
                        // fades it, starting from its value before this stain.
                        float paintedHere = colour.a;
                        if (stain.Kind == Kind.Melt)
                        {
                            colour = Color.Lerp(colour, Heightmap.m_paintMaskDirt, weight * 0.85f);
                        }
                        else if (stain.Frost)
                        {
                            colour = Color.Lerp(colour, new Color(0f, 0f, 0f, paintedHere),
                                weight * 0.8f);
                        }

                        colour.a = paintedHere;

                        if (stain.Ash)
                        {
                            colour.a = Mathf.Lerp(paintedHere, 0f, weight);
                        }
                    }

                    // Pixels no stain reaches keep the original mask value.
                    if (changed)
                    {
                        image[y * n + x] = colour;
                    }
                }
            }

            mesh.SetColors(stained);
            // Recorded so the next pass can tell its own colours from rebuilt ones.
            patch.Written = stained;
            patch.Overlay.SetPixels(image);
            patch.Overlay.Apply(true);
            material.SetTexture(ClearedMaskTex, patch.Overlay);
        }

        /// <summary>
        /// Uses horizontal distance only. Example: radius 10 and noise 0.5 give wobble 10.25, full
        /// weight out to 4.6, and zero at 10.25. With strength 0.5, extent is 0.625 × 10.25 ≈ 6.4,
        /// so distance 3 gives 1 × 0.5 = 0.5.
        /// </summary>
        private static float Weight(Stain stain, Vector3 world)
        {
            if (stain.Strength <= 0f)
            {
                return 0f;
            }

            float dx = world.x - stain.Center.x;
            float dz = world.z - stain.Center.z;
            float distance = Mathf.Sqrt((dx * dx) + (dz * dz));
            if (distance > stain.Radius * 1.3f)
            {
                return 0f;
            }

            // Perlin noise varies the edge between about 0.8 and 1.25 radii, giving an irregular
            // outline.
            float wobble = stain.Radius * (0.8f + (0.45f * Mathf.PerlinNoise(
                (world.x * 0.31f) + 17.3f, (world.z * 0.31f) + 5.1f)));
            float weight = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(wobble * 0.45f, wobble, distance));
            // A partial strength pulls the edge in, to between 0.25 and 1 of the wobble, fading to
            // zero over max(0.5, wobble / 4) beyond it.
            float extent = Mathf.Lerp(0.25f, 1f, stain.Strength) * wobble;
            if (distance > extent)
            {
                weight *= Mathf.Clamp01(1f - ((distance - extent) /
                                              Mathf.Max(0.5f, wobble * 0.25f)));
            }

            return Mathf.Clamp01(weight * stain.Strength);
        }

        private static bool IsAshlandsColor(Color32 color)
            => color.r > 128 && color.a > 128;

        private static float LavaAt(Heightmap heightmap, Color[] paint, Vector3 world)
        {
            // Out-of-range mask coordinates count as no lava; paint must share the mask's
            // dimensions, since its width is used as the row stride.
            heightmap.WorldToVertexMask(world, out int x, out int y);
            Texture2D mask = heightmap.GetPaintMask();
            int n = mask.width;
            return x < 0 || y < 0 || x >= n || y >= mask.height
                ? 0f
                : Mathf.Clamp01(paint[(y * n) + x].a * 1.5f);
        }

        /// <summary>
        /// Compares the length, then every channel of every colour.
        /// </summary>
        private static bool SameColors(List<Color32> current, Color32[] written)
        {
            if (current.Count != written.Length)
            {
                return false;
            }

            for (var i = 0; i < written.Length; i++)
            {
                Color32 a = current[i];
                Color32 b = written[i];
                if (a.r != b.r || a.g != b.g || a.b != b.b || a.a != b.a)
                {
                    return false;
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Heightmap), "Regenerate")]
    internal static class HeightmapRegeneratePatch
    {
        /// <summary>
        /// Runs after each Heightmap.Regenerate so rebuilt colours are stained again on the next
        /// Flush.
        /// </summary>
        private static void Postfix(Heightmap __instance) => CyronorGround.OnRegenerated(__instance);
    }
}
