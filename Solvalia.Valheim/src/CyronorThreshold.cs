/*
 * Plays a one-off transition effect when a crossing ends in a biome of a different kind. Cross
 * maps both ends to a Kind, rate-limits, and spawns a component under the camera; its Begin builds
 * screen-space wash meshes and world particle bursts for that kind. Each frame LateUpdate
 * recomputes every wash's vertex alpha from an attack-hold-release envelope and precomputed
 * per-vertex screen distances. It destroys the effect after Lifetime or once its camera is gone. A
 * static Camera.onPreCull handler places the overlay in front of the effect's camera and hides it
 * from other cameras, while the static _active field allows one effect at a time and wash textures
 * are cached statically, optionally painted ahead by Prewarm.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solvalia.Valheim
{
    // A short effect shown when a crossing lands in a different biome: screen-space
    // washes over the camera plus a few particle bursts in the air around it, all
    // tinted to the light at the destination.
    internal sealed class CyronorThreshold : MonoBehaviour
    {
        /// <summary>
        /// The one running effect. Cross replaces it, and OnDestroy clears it only if it still
        /// points at the destroyed instance, so an older instance torn down late does not drop a
        /// newer one.
        /// </summary>
        static CyronorThreshold _active;
        /// <summary>
        /// Whether PreCull is subscribed. The subscription is static and shared: it is added once
        /// in Begin and removed in OnDestroy only when no effect remains active.
        /// </summary>
        static bool _hooked;
        static bool _prewarmed;
        /// <summary>
        /// Time.time before which new crossings are ignored.
        /// </summary>
        static float _quietUntil;

        /// <summary>
        /// Wash grid resolution gives 33 x 19 = 627 vertices and 32 x 18 cells; the four per-vertex
        /// arrays below are indexed y * Cols + x.
        /// </summary>
        const int Cols = 33;
        const int Rows = 19;
        /// <summary>
        /// Seconds after Begin when LateUpdate destroys the effect. It exceeds every wash envelope
        /// configured in Begin; the longest is Frost's creep at 1.3 + 1.2 + 1.8 = 4.3 s.
        /// </summary>
        const float Lifetime = 6.5f;
        /// <summary>
        /// Base render queue for washes, above Unity's Transparent queue (3000) and below Overlay
        /// (4000). Each added wash takes the next queue, so later washes draw over earlier ones.
        /// </summary>
        const int RenderQueue = 3900;
        const float QuietSeconds = 2.5f;

        readonly List<Wash> _washes = new List<Wash>();
        /// <summary>
        /// Filled per grid vertex by MeasureGrid and read by Alpha for every wash, so the distances
        /// are computed once per effect rather than every frame.
        /// </summary>
        readonly float[] _edge = new float[Cols * Rows];
        readonly float[] _side = new float[Cols * Rows];
        readonly float[] _center = new float[Cols * Rows];
        readonly float[] _jitter = new float[Cols * Rows];

        Camera _camera;
        Transform _overlay;
        GameObject _world;
        float _start;
        /// <summary>
        /// Brightness factor from the destination's lighting, clamped to 0.3..1 in Begin and
        /// applied to wash tints and to colours passed through Lit.
        /// </summary>
        float _light = 1f;

        enum Kind { None, Frost, Heat, Swamp, Mist, Forest, Plains, Ocean }
        enum Pattern { Frost, Haze, Plain }
        enum Look { Creep, Edges, Sides, Ripple }

        /// <summary>
        /// One screen-space layer: the settings supplied in Begin, plus the mesh, renderer,
        /// material and colour buffer that AddWash creates and UpdateWashes rewrites each frame.
        /// </summary>
        sealed class Wash
        {
            public Look Look;
            public Pattern Pattern;
            public Color Tint;
            public bool Additive;
            /// <summary>
            /// Envelope durations in seconds: rise, full strength, fall.
            /// </summary>
            public float Attack, Hold, Release;
            public float Strength;   // edge intensity
            public float Width;      // how far the wash reaches, as a fraction of the screen
            public float Base;       // constant alpha added under the wash
            /// <summary>
            /// Texture repeats per screen height; horizontally AddWash also scales by aspect.
            /// </summary>
            public float Tiling = 1f;

            public Mesh Mesh;
            public MeshRenderer Renderer;
            public Material Material;
            public Color32[] Colors;
        }

        /// <summary>
        /// Entry point for a crossing between two positions, seen through the given camera. It does
        /// nothing when effects are disabled or unconfigured, when there is no camera or world
        /// generator, or when the destination kind is None or matches the origin's. A hop from
        /// Mountain to DeepNorth, both Frost, therefore plays nothing.
        /// </summary>
        internal static void Cross(Vector3 from, Vector3 to, Camera camera)
        {
            if (PortalManagerConfig.EnableTransitionEffects is null
                || !PortalManagerConfig.EnableTransitionEffects.Value
                || camera is null
                || WorldGenerator.instance == null)
            {
                return;
            }

            Kind kind = KindAt(to);
            if (kind == Kind.None || kind == KindAt(from))
            {
                return;
            }

            // Crossings close together play a single effect, not one per hop.
            if (Time.time < _quietUntil)
            {
                return;
            }
            // The quiet window starts only once a crossing qualifies, and before building, so a
            // failing effect still blocks retries for 2.5 s.
            _quietUntil = Time.time + QuietSeconds;

            // Destroy is deferred, so the previous effect may linger until the end of the frame;
            // _active is cleared here so the new instance replaces it immediately.
            Stop();
            try
            {
                // The host is a camera child with an identity local transform, so the overlay and
                // distortion attached under it move with the camera.
                GameObject host = new GameObject("CyronorThreshold");
                host.transform.SetParent(camera.transform, false);
                _active = host.AddComponent<CyronorThreshold>();
                _active.Begin(kind, camera, to);
            }
            catch (Exception error)
            {
                // Any exception during setup is logged with its message and the partial effect is
                // torn down; its OnDestroy releases whatever meshes and materials were already
                // made.
                SolvaliaPlugin.LogWarning(
                    string.Format("Cyronor threshold: {0} effect failed ({1}).", kind, error.Message));
                Stop();
            }
        }

        // Paints the wash textures ahead of time, one per call, so the first crossing
        // does not stall.
        internal static void Prewarm()
        {
            // Each call paints at most one missing texture and returns. The first call paints
            // Frost, the second paints Haze, and the third finds both cached and sets _prewarmed,
            // so later calls return at once.
            if (_prewarmed)
            {
                return;
            }

            foreach (Pattern pattern in Painted)
            {
                if (!Textures.TryGetValue(pattern, out Texture2D painted) || painted == null)
                {
                    Texture(pattern);
                    return;
                }
            }

            _prewarmed = true;
        }

        /// <summary>
        /// Destroys the current effect's host, whose OnDestroy releases its resources and may
        /// unhook PreCull.
        /// </summary>
        internal static void Stop()
        {
            if (_active != null)
            {
                UnityEngine.Object.Destroy(_active.gameObject);
            }
            _active = null;
        }

        // The biome at a position decides the kind of effect.
        static Kind KindAt(Vector3 position)
        {
            // Any biome value not listed maps to None, which Cross treats as no effect at the
            // destination.
            switch (WorldGenerator.instance.GetBiome(position))
            {
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth:
                    return Kind.Frost;
                case Heightmap.Biome.AshLands:
                    return Kind.Heat;
                case Heightmap.Biome.Swamp:
                    return Kind.Swamp;
                case Heightmap.Biome.Mistlands:
                    return Kind.Mist;
                case Heightmap.Biome.BlackForest:
                    return Kind.Forest;
                case Heightmap.Biome.Plains:
                    return Kind.Plains;
                case Heightmap.Biome.Ocean:
                    return Kind.Ocean;
                default:
                    return Kind.None;
            }
        }

        /// <summary>
        /// Builds the whole effect for one kind: lighting, the overlay grid and the world-anchored
        /// particle root, then the kind's washes, bursts and distortion. It finishes by hooking
        /// PreCull and writing the t = 0 colours. AddWash needs _camera and _overlay, and Burst
        /// needs _world, so these are set first.
        /// </summary>
        void Begin(Kind kind, Camera camera, Vector3 position)
        {
            _camera = camera;
            _start = Time.time;
            // Tints follow the local light at the destination.
            ValheimRemoteEnvironment.GetLighting(position, out _, out Color ambient,
                out Color sun);
            // Example: ambient (0.2, 0.2, 0.3) plus sun (0.5, 0.5, 0.4) × 0.6 gives (0.5, 0.5,
            // 0.54), so _light = 0.54. A dark spot whose brightest channel is 0.1 is lifted to the
            // 0.3 floor.
            Color lit = ambient + sun * 0.6f;
            _light = Mathf.Clamp(Mathf.Max(lit.r, Mathf.Max(lit.g, lit.b)), 0.3f, 1f);

            _overlay = new GameObject("CyronorThresholdOverlay").transform;
            _overlay.SetParent(transform, false);
            MeasureGrid(camera.aspect);

            // Particles sit in the world at the camera's position, turned to its heading
            // but not its pitch.
            Quaternion flat = Quaternion.Euler(0f, camera.transform.eulerAngles.y, 0f);
            // This root is not parented to the camera, so bursts stay where the crossing happened;
            // OnDestroy removes it explicitly.
            _world = new GameObject("CyronorThresholdAir");
            _world.transform.SetPositionAndRotation(camera.transform.position, flat);

            // Wind falls back to the camera's right when there is no environment manager, and is
            // then flattened to the horizontal plane.
            Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : camera.transform.right;
            wind.y = 0f;
            // Burst velocities are in the root's local space, so the wind direction is converted
            // into it. A near-zero vector after flattening becomes local +X.
            wind = wind.sqrMagnitude > 0.01f ? _world.transform.InverseTransformDirection(wind.normalized) : Vector3.right;

            switch (kind)
            {
                case Kind.Frost:
                    AddWash(new Wash { Look = Look.Creep, Pattern = Pattern.Frost, Tint = new Color(0.86f, 0.93f, 1f),
                        Attack = 1.3f, Hold = 1.2f, Release = 1.8f, Strength = 0.85f, Width = 0.3f, Tiling = 2.2f });
                    AddWash(new Wash { Look = Look.Edges, Pattern = Pattern.Haze, Tint = new Color(0.8f, 0.88f, 1f),
                        Attack = 0.6f, Hold = 0.8f, Release = 1.8f, Strength = 0.15f, Width = 0.25f });
                    // Burst arguments in order: name, sprite, additive, two start colours, count,
                    // emit seconds, life range, size range, sphere centre, radius, shell
                    // thickness, squash, velocity range, then the optional noise, stretch,
                    // gravity, grow and spin.
                    Burst("ColdMist", CyronorFx.Sprite.Puff, false,
                        Lit(new Color(0.88f, 0.93f, 1f, 0.18f)), Lit(new Color(0.8f, 0.88f, 1f, 0.12f)),
                        6, 0.6f, 2.5f, 3.5f, 1.0f, 1.8f, new Vector3(0f, -1.4f, 3.5f), 3f, 0.5f,
                        new Vector3(1.2f, 0.15f, 1f), new Vector3(-0.25f, -0.02f, -0.25f), new Vector3(0.25f, 0.02f, 0.25f));
                    Burst("IceMotes", CyronorFx.Sprite.Mote, false,
                        Lit(new Color(0.95f, 0.98f, 1f, 0.85f)), Lit(new Color(0.8f, 0.9f, 1f, 0.6f)),
                        40, 1f, 2f, 3.5f, 0.015f, 0.035f, Vector3.zero, 3.5f, 0.45f,
                        Vector3.one, new Vector3(-0.15f, -0.3f, -0.15f), new Vector3(0.15f, -0.05f, 0.15f), 0.3f);
                    break;

                case Kind.Heat:
                    AddWash(new Wash { Look = Look.Edges, Pattern = Pattern.Haze, Tint = new Color(1f, 0.42f, 0.12f),
                        Additive = true, Attack = 0.35f, Hold = 0.9f, Release = 1.8f, Strength = 0.35f, Width = 0.3f });
                    // Embers skip Lit, so they keep full brightness however dark the destination
                    // is.
                    Burst("Embers", CyronorFx.Sprite.Spark, true,
                        new Color(1f, 0.6f, 0.2f, 1f), new Color(1f, 0.3f, 0.05f, 1f),
                        45, 1.2f, 1f, 2f, 0.03f, 0.07f, new Vector3(0f, -0.6f, 0f), 3.5f, 0.5f,
                        new Vector3(1f, 0.5f, 1f), new Vector3(-0.6f, 1.2f, -0.6f), new Vector3(0.6f, 3f, 0.6f), 0.6f, 3f);
                    // The heat distortion drifts upward, while the Ocean one drifts downward.
                    AddDistortion(new Vector3(-0.05f, 0.25f, -0.05f), new Vector3(0.05f, 0.5f, 0.05f));
                    break;

                case Kind.Swamp:
                    AddWash(new Wash { Look = Look.Sides, Pattern = Pattern.Haze, Tint = new Color(0.2f, 0.3f, 0.13f),
                        Attack = 0.5f, Hold = 0.9f, Release = 1.8f, Strength = 0.6f, Width = 0.5f });
                    AddWash(new Wash { Look = Look.Edges, Pattern = Pattern.Haze, Tint = new Color(0.42f, 0.55f, 0.3f),
                        Attack = 0.7f, Hold = 0.6f, Release = 1.6f, Strength = 0.22f, Width = 0.35f, Tiling = 1.6f });
                    Burst("GreenMist", CyronorFx.Sprite.Puff, false,
                        Lit(new Color(0.4f, 0.5f, 0.28f, 0.2f)), Lit(new Color(0.48f, 0.56f, 0.34f, 0.14f)),
                        6, 0.6f, 2.5f, 3.5f, 1.0f, 1.8f, new Vector3(0f, -1.4f, 3.5f), 3f, 0.5f,
                        new Vector3(1.2f, 0.15f, 1f), new Vector3(-0.2f, -0.02f, -0.2f), new Vector3(0.2f, 0.03f, 0.2f));
                    break;

                case Kind.Mist:
                    AddWash(new Wash { Look = Look.Edges, Pattern = Pattern.Haze, Tint = new Color(0.82f, 0.84f, 0.92f),
                        Attack = 0.6f, Hold = 0.8f, Release = 1.6f, Strength = 0.3f, Width = 0.3f });
                    Burst("Wisps", CyronorFx.Sprite.Puff, false,
                        Lit(new Color(0.86f, 0.87f, 0.94f, 0.34f)), Lit(new Color(0.78f, 0.8f, 0.9f, 0.26f)),
                        18, 1.2f, 2.2f, 3f, 0.8f, 1.8f, new Vector3(0f, 0.6f, 10f), 5f, 1f,
                        new Vector3(1.6f, 0.35f, 0.6f), new Vector3(-0.4f, -0.1f, -4.5f), new Vector3(0.4f, 0.1f, -3f), 0.4f, 1.5f);
                    // The trailing arguments leave noise, stretch and gravity at zero and set grow
                    // to 1.3, so these puffs swell by 30% over their life.
                    Burst("GroundMist", CyronorFx.Sprite.Puff, false,
                        Lit(new Color(0.84f, 0.86f, 0.92f, 0.26f)), Lit(new Color(0.78f, 0.8f, 0.88f, 0.2f)),
                        8, 0.8f, 2.5f, 3.5f, 1.5f, 2.8f, new Vector3(0f, -0.8f, 6f), 4f, 0.6f,
                        new Vector3(1.4f, 0.2f, 1f), new Vector3(-0.2f, 0f, -3f), new Vector3(0.2f, 0.05f, -2f), 0f, 0f, 0f, 1.3f);
                    break;

                case Kind.Forest:
                    AddWash(new Wash { Look = Look.Edges, Pattern = Pattern.Haze, Tint = new Color(0.55f, 0.6f, 0.38f),
                        Attack = 0.6f, Hold = 0.6f, Release = 1.6f, Strength = 0.14f, Width = 0.3f });
                    Burst("Pollen", CyronorFx.Sprite.Mote, false,
                        Lit(new Color(0.95f, 0.9f, 0.62f, 0.75f)), Lit(new Color(0.8f, 0.78f, 0.55f, 0.5f)),
                        50, 1.5f, 2.5f, 4f, 0.015f, 0.04f, Vector3.zero, 4f, 0.55f,
                        new Vector3(1f, 0.6f, 1f), wind * 0.4f + new Vector3(-0.1f, -0.05f, -0.1f), wind * 0.9f + new Vector3(0.1f, 0.1f, 0.1f), 0.4f);
                    // Streaks move 3.5 to 5 units per second along the wind, and stretch 5 draws
                    // them as lines.
                    Burst("Wind", CyronorFx.Sprite.Streak, false,
                        Lit(new Color(0.9f, 0.92f, 0.88f, 0.14f)), Lit(new Color(0.85f, 0.88f, 0.84f, 0.08f)),
                        10, 1.4f, 0.6f, 1f, 0.025f, 0.04f, new Vector3(0f, 0.3f, 2.5f), 4f, 0.6f,
                        new Vector3(1f, 0.5f, 1f), wind * 3.5f, wind * 5f, 0f, 5f);
                    break;

                case Kind.Plains:
                    AddWash(new Wash { Look = Look.Edges, Pattern = Pattern.Plain, Tint = new Color(1f, 0.8f, 0.5f),
                        Additive = true, Attack = 0.3f, Hold = 0.3f, Release = 2.2f, Strength = 0.06f, Width = 0.5f, Base = 0.11f });
                    // The trailing arguments give noise 0.5, stretch 0, gravity 0.1, grow 1 and
                    // spin 220 degrees per second.
                    Burst("Grass", CyronorFx.Sprite.Leaf, false,
                        Lit(new Color(0.62f, 0.64f, 0.26f, 0.9f)), Lit(new Color(0.74f, 0.62f, 0.3f, 0.8f)),
                        16, 1.3f, 2.5f, 3.5f, 0.06f, 0.11f, Vector3.zero, 3.5f, 0.5f,
                        new Vector3(1f, 0.5f, 1f), wind * 1.8f + new Vector3(0f, -0.2f, 0f), wind * 3.2f + new Vector3(0f, 0.4f, 0f), 0.5f, 0f, 0.1f, 1f, 220f);
                    Burst("Pollen", CyronorFx.Sprite.Mote, false,
                        Lit(new Color(1f, 0.92f, 0.55f, 0.8f)), Lit(new Color(0.95f, 0.85f, 0.5f, 0.55f)),
                        35, 1.3f, 2.5f, 3.5f, 0.015f, 0.035f, Vector3.zero, 3.5f, 0.5f,
                        new Vector3(1f, 0.6f, 1f), wind * 0.6f, wind * 1.2f + Vector3.up * 0.15f, 0.35f);
                    break;

                case Kind.Ocean:
                    // Rings ripple outward from the centre of the screen over a tinted rim.
                    AddWash(new Wash { Look = Look.Ripple, Pattern = Pattern.Haze, Tint = new Color(0.6f, 0.85f, 0.9f),
                        Attack = 0.15f, Hold = 0.9f, Release = 1.2f, Strength = 0.32f, Width = 0.3f, Base = 0.16f });
                    Burst("Spray", CyronorFx.Sprite.Mote, false,
                        Lit(new Color(0.85f, 0.94f, 1f, 0.7f)), Lit(new Color(0.75f, 0.88f, 0.95f, 0.45f)),
                        30, 0.6f, 1f, 1.8f, 0.015f, 0.035f, Vector3.zero, 3f, 0.45f,
                        new Vector3(1f, 0.6f, 1f), new Vector3(-0.4f, 0.3f, -0.4f), new Vector3(0.4f, 1f, 0.4f), 0f, 0f, 0.25f);
                    AddDistortion(new Vector3(-0.1f, -0.3f, -0.1f), new Vector3(0.1f, -0.1f, 0.1f));
                    break;
            }

            // PreCull is static and serves whichever effect is active, so it is subscribed once
            // across effects, not once per instance.
            if (!_hooked)
            {
                Camera.onPreCull += PreCull;
                _hooked = true;
            }
            // Writes the t = 0 colours straight away. Every envelope is zero at that point, so
            // each wash starts transparent.
            UpdateWashes(0f);
        }

        /// <summary>
        /// Scales RGB by _light and keeps alpha, so particle opacity does not depend on the
        /// destination's light.
        /// </summary>
        Color Lit(Color color)
        {
            return new Color(color.r * _light, color.g * _light, color.b * _light, color.a);
        }

        // Per-point distances to the screen's edges, sides and centre, plus a little
        // noise jitter, measured in screen units.
        void MeasureGrid(float aspect)
        {
            // A random noise offset makes each effect's jitter pattern different.
            float offset = UnityEngine.Random.Range(0f, 100f);
            for (int y = 0; y < Rows; y++)
            {
                for (int x = 0; x < Cols; x++)
                {
                    float u = x / (float)(Cols - 1);
                    float v = y / (float)(Rows - 1);
                    // Distances are in screen-height units: horizontal ones are multiplied by
                    // aspect so a given distance looks the same on both axes.
                    float nearestX = Mathf.Min(u, 1f - u) * aspect;
                    float nearestY = Mathf.Min(v, 1f - v);
                    int i = y * Cols + x;
                    // Harmonic-mean style blend that is near zero when either distance is small,
                    // so the band follows all four sides; 0.0001 avoids dividing by zero at the
                    // corners. Example at the centre with aspect 16/9: nearestX 0.889 and nearestY
                    // 0.5 give edge ≈ 0.64, while anywhere on the border it is 0.
                    _edge[i] = 2f * nearestX * nearestY / (nearestX + nearestY + 0.0001f);
                    _side[i] = nearestX;
                    _center[i] = new Vector2((u - 0.5f) * aspect, v - 0.5f).magnitude;
                    // Perlin noise is recentred to about -0.5..0.5, and each Look scales it by a
                    // small factor to roughen its boundary.
                    _jitter[i] = Mathf.PerlinNoise(u * 5f * aspect + offset, v * 5f + offset) - 0.5f;
                }
            }
        }

        /// <summary>
        /// Builds one wash's camera-facing grid mesh, material and renderer under the overlay. The
        /// wash is silently skipped when the overlay or a shader is missing, and an additive wash
        /// falls back to the alpha shader if no additive one is available.
        /// </summary>
        void AddWash(Wash wash)
        {
            if (_camera == null || _overlay == null)
            {
                return;
            }

            Shader shader = wash.Additive ? (CyronorFx.AdditiveShader ?? CyronorFx.AlphaShader) : CyronorFx.AlphaShader;
            if (shader == null)
            {
                return;
            }

            float aspect = _camera.aspect;
            Vector2 drift = new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
            Vector3[] vertices = new Vector3[Cols * Rows];
            Vector2[] uvs = new Vector2[Cols * Rows];
            for (int y = 0; y < Rows; y++)
            {
                for (int x = 0; x < Cols; x++)
                {
                    float u = x / (float)(Cols - 1);
                    float v = y / (float)(Rows - 1);
                    // The mesh spans -0.5..0.5 on both axes; PreCull scales the overlay so this
                    // unit quad fills the view.
                    vertices[y * Cols + x] = new Vector3(u - 0.5f, v - 0.5f, 0f);
                    // Multiplying u by aspect keeps texels square on screen and Tiling sets
                    // repeats per screen height. The random drift shows a different part of the
                    // texture each time.
                    uvs[y * Cols + x] = new Vector2(u * aspect, v) * wash.Tiling + drift;
                }
            }
            // Two triangles per cell gives 32 × 18 × 6 = 3456 indices.
            int[] triangles = new int[(Cols - 1) * (Rows - 1) * 6];
            int cell = 0;
            for (int y = 0; y < Rows - 1; y++)
            {
                for (int x = 0; x < Cols - 1; x++)
                {
                    int i = y * Cols + x;
                    triangles[cell++] = i;
                    triangles[cell++] = i + Cols;
                    triangles[cell++] = i + 1;
                    triangles[cell++] = i + 1;
                    triangles[cell++] = i + Cols;
                    triangles[cell++] = i + Cols + 1;
                }
            }

            // The colour array is kept on the wash and rewritten in place by UpdateWashes each
            // frame.
            wash.Colors = new Color32[vertices.Length];
            wash.Mesh = new Mesh { name = "CyronorThreshold_" + wash.Pattern, vertices = vertices, uv = uvs, triangles = triangles, colors32 = wash.Colors };
            // Marks the mesh as frequently updated, since its vertex colours change every frame.
            wash.Mesh.MarkDynamic();
            // Fixed bounds of 2 units around the origin enclose the flat unit quad in local space.
            wash.Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);

            wash.Material = new Material(shader)
            {
                name = "CyronorThreshold_" + wash.Pattern,
                mainTexture = Texture(wash.Pattern),
                renderQueue = RenderQueue + _washes.Count,
            };
            // The wash colour is carried in the vertex colours set by UpdateWashes, so the
            // material is given white.
            CyronorFx.Tint(wash.Material, Color.white);
            if (wash.Material.HasProperty("_InvFade"))
            {
                wash.Material.SetFloat("_InvFade", 3f);
            }

            GameObject node = new GameObject("CyronorThreshold_" + wash.Pattern);
            node.transform.SetParent(_overlay, false);
            node.AddComponent<MeshFilter>().sharedMesh = wash.Mesh;
            wash.Renderer = node.AddComponent<MeshRenderer>();
            wash.Renderer.sharedMaterial = wash.Material;
            wash.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            wash.Renderer.receiveShadows = false;
            wash.Renderer.lightProbeUsage = LightProbeUsage.Off;
            wash.Renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _washes.Add(wash);
        }

        /// <summary>
        /// Adds one non-looping particle system under the world root and starts it. Emission
        /// spreads count particles over emitSeconds and maxParticles caps them at count, so 40 ice
        /// motes over 1 s gives 40 per second. Start speed is zero, so all movement comes from the
        /// velocity range, noise and gravity.
        /// </summary>
        void Burst(string name, CyronorFx.Sprite sprite, bool additive, Color colorA, Color colorB,
            int count, float emitSeconds, float lifeMin, float lifeMax, float sizeMin, float sizeMax,
            Vector3 center, float radius, float shell, Vector3 squash, Vector3 velocityMin, Vector3 velocityMax,
            float noise = 0f, float stretch = 0f, float gravity = 0f, float grow = 1f, float spin = 0f)
        {
            if (_world == null)
            {
                return;
            }

            GameObject node = new GameObject("CyronorThreshold_" + name);
            node.transform.SetParent(_world.transform, false);
            ParticleSystem particles = node.AddComponent<ParticleSystem>();
            // A new ParticleSystem can start playing at once because playOnAwake defaults to true,
            // and Unity rejects changing main.duration while playing, so the system is stopped and
            // cleared before it is configured.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = emitSeconds;
            // World simulation leaves emitted particles where they were born.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
            main.gravityModifier = gravity;
            main.maxParticles = count;

            var emission = particles.emission;
            emission.rateOverTime = count / emitSeconds;

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            shape.radiusThickness = shell;
            shape.position = center;
            shape.scale = squash;

            var motion = particles.velocityOverLifetime;
            motion.enabled = true;
            // Local velocity follows the root's flat heading, which matches the wind vector
            // converted in Begin.
            motion.space = ParticleSystemSimulationSpace.Local;
            motion.x = new ParticleSystem.MinMaxCurve(velocityMin.x, velocityMax.x);
            motion.y = new ParticleSystem.MinMaxCurve(velocityMin.y, velocityMax.y);
            motion.z = new ParticleSystem.MinMaxCurve(velocityMin.z, velocityMax.z);

            // Each particle fades in and back out over its life.
            var fade = particles.colorOverLifetime;
            fade.enabled = true;
            Gradient lifetime = new Gradient();
            // Alpha rises from 0 to 1 by 20% of life, holds until 55%, then falls to 0 at death.
            // The colour keys stay white, so the start colours pass through.
            lifetime.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
            fade.color = lifetime;

            // Growth, billowing and spin are what give the burst body instead of reading
            // as falling leaves or stars.
            if (!Mathf.Approximately(grow, 1f))
            {
                var size = particles.sizeOverLifetime;
                size.enabled = true;
                // The size multiplier runs linearly from 1 at birth to grow at death.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, grow));
            }
            if (noise > 0f)
            {
                var wobble = particles.noise;
                wobble.enabled = true;
                wobble.strength = noise;
                wobble.frequency = 0.5f;
                wobble.scrollSpeed = 0.2f;
                wobble.quality = ParticleSystemNoiseQuality.Low;
            }
            var roll = particles.rotationOverLifetime;
            roll.enabled = true;
            // Spin is given in degrees per second and converted to radians. Puffs without an
            // explicit spin turn up to 14°/s either way, other sprites not at all, and each
            // particle gets a rate between -angle and +angle.
            float angle = (spin > 0f ? spin : (sprite == CyronorFx.Sprite.Puff ? 14f : 0f)) * Mathf.Deg2Rad;
            roll.z = new ParticleSystem.MinMaxCurve(-angle, angle);

            ParticleSystemRenderer renderer = node.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = CyronorFx.ParticleMaterial(sprite, additive);
            // With stretch, particles render as streaks whose length grows with speed; stretch 5
            // gives velocityScale 0.25.
            renderer.renderMode = stretch > 0f ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            if (stretch > 0f)
            {
                renderer.lengthScale = 1f;
                renderer.velocityScale = stretch * 0.05f;
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Caps on-screen size as a fraction of the viewport, per sprite, which keeps particles
            // near the camera from filling the view.
            renderer.maxParticleSize = sprite == CyronorFx.Sprite.Puff ? 0.15f : (sprite == CyronorFx.Sprite.Leaf ? 0.04f : (sprite == CyronorFx.Sprite.Streak ? 0.08f : 0.02f));
            renderer.sortingFudge = sprite == CyronorFx.Sprite.Puff ? 20f : 0f;
            particles.Play();
        }

        // Reuses the game's heat-distortion prefab, stripped down to its particle
        // systems and played once in front of the camera.
        void AddDistortion(Vector3 velocityMin, Vector3 velocityMax)
        {
            // Nothing is added if the prefab cannot be loaded.
            GameObject prefab = CyronorAtmosphere.LoadHeatPrefab();
            if (prefab == null)
            {
                return;
            }

            // Instantiated under the camera-attached host, so the distortion moves with the view.
            GameObject node = UnityEngine.Object.Instantiate(prefab, transform);
            node.name = "CyronorThreshold_Distortion";
            node.transform.localPosition = Vector3.zero;
            node.transform.localRotation = Quaternion.identity;
            // Every other component is removed so that only particle emission and rendering
            // remain; Destroy takes effect at the end of the frame.
            foreach (Component part in node.GetComponentsInChildren<Component>(true))
            {
                if (part is Transform || part is ParticleSystem || part is ParticleSystemRenderer)
                {
                    continue;
                }
                UnityEngine.Object.Destroy(part);
            }

            foreach (ParticleSystem child in node.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopped and cleared before reconfiguring, for the same reason as in Burst, then
                // reset to sit at the host's origin.
                child.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                child.transform.localPosition = Vector3.zero;
                child.transform.localRotation = Quaternion.identity;
                child.transform.localScale = Vector3.one;

                var main = child.main;
                main.loop = false;
                main.playOnAwake = false;
                main.prewarm = false;
                main.duration = 1.2f;
                // Local simulation keeps distortion particles moving with the camera.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 1.9f);
                main.gravityModifier = 0f;
                main.maxParticles = 10;

                var emission = child.emission;
                // Emits 8 per second over 1.2 s, capped at 10 particles, each living 1.4 to 2.2 s.
                emission.rateOverTime = 8f;
                emission.rateOverDistance = 0f;

                ParticleSystem.ShapeModule shape = child.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                // A thin 2.6 × 1.4 box 1.6 units ahead of the camera.
                shape.position = new Vector3(0f, 0f, 1.6f);
                shape.rotation = Vector3.zero;
                shape.scale = new Vector3(2.6f, 1.4f, 0.3f);

                ParticleSystem.VelocityOverLifetimeModule motion = child.velocityOverLifetime;
                motion.enabled = true;
                motion.space = ParticleSystemSimulationSpace.Local;
                motion.x = new ParticleSystem.MinMaxCurve(velocityMin.x, velocityMax.x);
                motion.y = new ParticleSystem.MinMaxCurve(velocityMin.y, velocityMax.y);
                motion.z = new ParticleSystem.MinMaxCurve(velocityMin.z, velocityMax.z);

                ParticleSystemRenderer renderer = child.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.maxParticleSize = 1.2f;
                }
            }

            // Activated in case the prefab is stored inactive. Each system is then played with
            // withChildren false, because the loop starts every one of them itself.
            node.SetActive(true);
            foreach (ParticleSystem child in node.GetComponentsInChildren<ParticleSystem>(true))
            {
                child.Play(false);
            }
        }

        /// <summary>
        /// Ends the effect once Lifetime has passed or its camera has been destroyed; otherwise it
        /// advances every wash.
        /// </summary>
        void LateUpdate()
        {
            float elapsed = Time.time - _start;
            if (_camera == null || elapsed > Lifetime)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            UpdateWashes(elapsed);
        }

        /// <summary>
        /// Releases what this instance owns: the world root, which is not under the host, and the
        /// meshes and materials made in AddWash, which are not freed along with GameObjects. Cached
        /// textures are shared and are left alone.
        /// </summary>
        void OnDestroy()
        {
            if (_active == this)
            {
                _active = null;
            }
            // Unhooks only when no newer effect has taken over.
            if (_active == null && _hooked)
            {
                Camera.onPreCull -= PreCull;
                _hooked = false;
            }
            if (_world != null)
            {
                UnityEngine.Object.Destroy(_world);
            }
            foreach (Wash wash in _washes)
            {
                if (wash.Mesh != null) UnityEngine.Object.Destroy(wash.Mesh);
                if (wash.Material != null) UnityEngine.Object.Destroy(wash.Material);
            }
            _washes.Clear();
        }

        /// <summary>
        /// For time t since Begin, writes each wash's tint and per-vertex alpha into its colour
        /// buffer and uploads it. RGB is the same for all vertices of a wash; only alpha varies.
        /// </summary>
        void UpdateWashes(float t)
        {
            foreach (Wash wash in _washes)
            {
                if (wash.Mesh == null || wash.Colors == null) continue;
                float envelope = Envelope(wash, t);
                Color tint = wash.Tint * _light;
                byte red = (byte)(Mathf.Clamp01(tint.r) * 255f);
                byte green = (byte)(Mathf.Clamp01(tint.g) * 255f);
                byte blue = (byte)(Mathf.Clamp01(tint.b) * 255f);
                for (int i = 0; i < wash.Colors.Length; i++)
                {
                    // Alpha is clamped to 0..1 before conversion to a byte.
                    wash.Colors[i] = new Color32(red, green, blue, (byte)(Mathf.Clamp01(Alpha(wash, i, t, envelope)) * 255f));
                }
                // Reassigning colours32 uploads the edited array to the mesh.
                wash.Mesh.colors32 = wash.Colors;
                if (wash.Renderer != null)
                {
                    // The renderer turns off once the envelope has decayed to zero. The Attack
                    // check keeps it on at t = 0, where the envelope is also zero.
                    wash.Renderer.enabled = envelope > 0f || t < wash.Attack;
                }
            }
        }

        /// <summary>
        /// Attack-hold-release curve in 0..1 with smoothstep ramps. Example for Frost creep (1.3,
        /// 1.2, 1.8): t = 0.65 gives 0.5, t = 2.0 gives 1, t = 3.4 gives 1 - Smooth(0.9 / 1.8) =
        /// 0.5, and from 4.3 s on it is 0.
        /// </summary>
        static float Envelope(Wash wash, float t)
        {
            if (t < wash.Attack)
            {
                return Smooth(0f, wash.Attack, t);
            }
            t -= wash.Attack;
            if (t < wash.Hold)
            {
                return 1f;
            }
            return 1f - Smooth(0f, wash.Release, t - wash.Hold);
        }

        /// <summary>
        /// Per-vertex alpha for a wash at grid index i, before clamping. Each Look reads different
        /// precomputed distances and jitter.
        /// </summary>
        float Alpha(Wash wash, int i, float t, float envelope)
        {
            float edge = _edge[i];
            switch (wash.Look)
            {
                case Look.Creep:
                {
                    // A ragged front creeps in from the screen edges as the envelope
                    // grows, fainter the further in it reaches.
                    float reach = envelope * wash.Width;
                    float at = edge + _jitter[i] * 0.16f;
                    float front = Mathf.Clamp01((reach - at) / 0.05f);
                    return wash.Strength * front * Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(at / wash.Width));
                }
                case Look.Ripple:
                {
                    // Three rings travel outward from the centre over time, on top of
                    // a steady band around the rim.
                    float speed = 0.06f + t * 0.55f;
                    float at = _center[i] + _jitter[i] * 0.03f;
                    float ring = Ring(at, speed) + 0.6f * Ring(at, speed - 0.2f) + 0.35f * Ring(at, speed - 0.4f);
                    float rim = 1f - Smooth(0f, wash.Width, edge + _jitter[i] * 0.1f);
                    // Rings fade with distance from the centre, down to 40% at one unit out, and
                    // Base adds the rim band.
                    return envelope * (wash.Strength * ring * (1f - 0.6f * Mathf.Clamp01(at)) + wash.Base * rim);
                }
                case Look.Sides:
                {
                    // Works like the default look, but measured only to the left and right edges.
                    float sides = 1f - Smooth(0f, wash.Width, _side[i] + _jitter[i] * 0.15f);
                    return envelope * (wash.Base + wash.Strength * sides);
                }
                default:
                {
                    // Border band at full Strength on the edge, falling smoothly to zero Width in
                    // from it, plus Base everywhere.
                    float border = 1f - Smooth(0f, wash.Width, edge + _jitter[i] * 0.12f);
                    return envelope * (wash.Base + wash.Strength * border);
                }
            }
        }

        /// <summary>
        /// Gaussian ring about 0.045 units wide centred at radius. A non-positive radius yields
        /// nothing, which holds the trailing rings back until their radius turns positive.
        /// </summary>
        static float Ring(float d, float radius)
        {
            if (radius <= 0f)
            {
                return 0f;
            }
            float x = (d - radius) / 0.045f;
            return Mathf.Exp(-x * x);
        }

        /// <summary>
        /// Clamped smoothstep of x over from..to: x at or below from gives 0, and x at or beyond to
        /// gives 1.
        /// </summary>
        static float Smooth(float from, float to, float x)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((x - from) / (to - from)));
        }

        // Places the overlay just beyond the near plane of the effect's own camera,
        // sized to fill its view, and hides it from every other camera.
        static void PreCull(Camera camera)
        {
            // Runs before every camera culls.
            CyronorThreshold active = _active;
            if (active == null || active._overlay == null)
            {
                return;
            }

            bool mine = camera == active._camera;
            // Toggling the overlay per camera hides it from every camera but its own.
            active._overlay.gameObject.SetActive(mine);
            if (!mine)
            {
                return;
            }

            // Example: a near plane of 0.1 and a vertical FOV of 65° give d = 0.14 and height = 2
            // × 0.14 × tan 32.5° × 1.04 ≈ 0.185. The 1.04 factor overfills slightly so the quad's
            // edges never show.
            float d = camera.nearClipPlane * 1.3f + 0.01f;
            float height = 2f * d * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.04f;
            active._overlay.localPosition = new Vector3(0f, 0f, d);
            active._overlay.localRotation = Quaternion.identity;
            active._overlay.localScale = new Vector3(height * camera.aspect, height, 1f);
        }

        /// <summary>
        /// Painted textures shared by all effects and never released here. An entry is repainted if
        /// its texture was destroyed.
        /// </summary>
        static readonly Dictionary<Pattern, Texture2D> Textures = new Dictionary<Pattern, Texture2D>();
        /// <summary>
        /// Patterns that need painting; Plain uses Unity's built-in white texture.
        /// </summary>
        static readonly Pattern[] Painted = { Pattern.Frost, Pattern.Haze };

        static Texture2D Texture(Pattern pattern)
        {
            if (pattern == Pattern.Plain)
            {
                return Texture2D.whiteTexture;
            }
            if (Textures.TryGetValue(pattern, out Texture2D cached) && cached != null)
            {
                return cached;
            }

            // Frost is painted at 256 × 256 and Haze at 128 × 128, with Haze alpha mapped into
            // 0.1..1 through a smoothstep of the noise. Both use repeat wrapping, so tiled UVs
            // wrap.
            Texture2D painted = pattern == Pattern.Frost
                ? CyronorFx.Paint(256, 256, FrostAlpha, TextureWrapMode.Repeat)
                : CyronorFx.Paint(128, 128, (u, v) => 0.1f + 0.9f * Smooth(0.25f, 0.85f, CyronorFx.Fbm(u, v, 4, 4)), TextureWrapMode.Repeat);
            painted.name = "CyronorThreshold_" + pattern;
            Textures[pattern] = painted;
            return painted;
        }

        // Frost is mostly ridged noise, which reads as crystals, over a faint
        // smooth wash and a small constant floor.
        static float FrostAlpha(float u, float v)
        {
            // For values below 1, the fifth power pushes lower values down much more than higher
            // ones, leaving sparse bright ridges.
            float crystals = Mathf.Pow(CyronorFx.Ridged(u, v, 4, 6), 5f);
            float wash = CyronorFx.Fbm(u, v, 3, 24);
            return crystals * 1.1f + Smooth(0.45f, 0.8f, wash) * 0.35f + 0.12f;
        }
    }
}
