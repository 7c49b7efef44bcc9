/*
 * Puts a frost shell and a ring of icicles on a portal frame when the camera is within range of
 * either end of a linked pair and the climate module says the far end freezes. Update asks Refresh
 * for a new target every few seconds, eases the visible strength toward it, and redraws only when
 * strength has drifted far enough from what the renderer last received. Build creates the child
 * objects on first need, and Thaw tears them down when strength and target both reach zero. The
 * shell mesh is built once and shared by all instances, while each instance owns its icicle mesh
 * and material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Frost on the arch while the linked destination freezes: a shell over the frame parts
    /// and icicles hanging from the crown, both children of the visual. Thaw destroys the
    /// parts, the icicle mesh and the material.
    /// </summary>
    internal sealed class CyronorFrost : MonoBehaviour
    {
        /// <summary>
        /// Refresh runs on this interval rather than every frame, so a change in link, distance or
        /// climate can take up to two seconds to show.
        /// </summary>
        private const float CheckSeconds = 2f;
        private const float ActiveDistance = 90f;
        /// <summary>
        /// Seconds for a full 0 to 1 fade, because Update moves strength by deltaTime /
        /// SpreadSeconds per frame.
        /// </summary>
        private const float SpreadSeconds = 14f;
        private const float ShellLift = 0.012f; // off the frame surface, against z-fighting
        private const int IcicleCount = 22;
        private const int IcicleSides = 6;
        internal static readonly bool Enabled = false;

        /// <summary>
        /// Smallest change in strength or light that triggers a redraw, which keeps material and
        /// mesh writes out of most frames.
        /// </summary>
        private const float RebuildStep = 0.02f;
        /// <summary>
        /// Shared across every instance: the first frame geometry that builds successfully is
        /// reused for all later portals, and after a failure, ShellMesh returns null without trying
        /// again.
        /// </summary>
        private static Mesh _shellMesh;
        private static bool _shellFailed;
        private static readonly string[] FrostedParts = { "Wood_", "Stone_", "Rope_" };
        /// <summary>
        /// Keys that have already been logged once, so the build message appears once per process
        /// and not once per portal.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);

        private Cyronor _portal;
        private GameObject _shell;
        private GameObject _icicles;
        private Mesh _icicleMesh;
        private readonly List<Icicle> _icicleShapes = new List<Icicle>();
        private Material _material;
        private float _strength;        // 0..1, what is on screen
        private float _target;
        /// <summary>
        /// -1 sits outside the 0..1 range, so any strength differs from it by at least RebuildStep
        /// and the next Update redraws.
        /// </summary>
        private float _written = -1f;   // strength the renderer holds
        private float _light = 1f;      // rough light at the portal
        private bool _wasNear;
        private float _nextCheck;

        private void Awake()
        {
            _portal = GetComponent<Cyronor>();
        }

        private void OnDestroy()
        {
            Thaw();
        }

        private void Update()
        {
            // Runs on the first frame because _nextCheck starts at zero.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckSeconds;
                Refresh();
            }

            // Nothing is shown and nothing is wanted, so any objects that remain are released and
            // no further work is done this frame.
            if (_strength <= 0f && _target <= 0f)
            {
                if (_shell != null)
                {
                    Thaw();
                }
                return;
            }

            // At 60 fps each step is about 0.0012, so RebuildStep lets roughly every seventeenth
            // frame through to Show.
            _strength = Mathf.MoveTowards(_strength, _target, Time.deltaTime / SpreadSeconds);
            if (_strength <= 0f && _target <= 0f)
            {
                Thaw();
                return;
            }
            // && binds tighter than ||, so the second test forces a last redraw when strength
            // lands on 1. For example, with 0.99 written, the final step of 0.01 is below
            // RebuildStep but still gets drawn.
            if (Mathf.Abs(_strength - _written) >= RebuildStep || _strength >= 1f && _written < 1f)
            {
                Show();
            }
        }

        private void Refresh()
        {
            // Runs only on the CheckSeconds interval. It sets the target strength and, when
            // frozen, makes sure the objects exist and updates the light level.
            OdinPortalVisual visual = _portal?.m_odinVisual;
            Vector3 exit;
            bool linked = Destination(out exit);
            Camera camera = Utils.GetMainCamera();
            // Range is tested against both this portal and its exit, so standing near the far end
            // also counts as near.
            bool near = camera != null
                && (Near(camera.transform.position, transform.position) || Near(camera.transform.position, exit));

            // True only on the check where the camera enters range after being out of range.
            bool appeared = near && !_wasNear;
            _wasNear = near;

            bool frozen = near && linked && visual != null && _portal != null
                && CyronorClimateSpread.Spreads(_portal.Zdo)
                && CyronorClimate.Freezes(exit, transform.position);
            _target = frozen ? 1f : 0f;
            if (!near)
            {
                // Out of range, the fade is dropped at once, so coming back does not replay an old
                // fade.
                _strength = 0f;
            }
            if (!frozen)
            {
                return;
            }
            if (appeared)
            {
                _strength = 1f;     // an arrival sees the landing as it is
            }

            // When Build fails, the target returns to zero, so Update fades out and thaws instead
            // of waiting for objects that will never exist.
            if (_shell == null && !Build(visual.transform))
            {
                _target = 0f;
            }
            Color fog, ambient, sun;
            ValheimRemoteEnvironment.GetLighting(transform.position, out fog, out ambient, out sun);
            Color light = ambient + sun * 0.6f;
            // Brightest channel of ambient plus 60% of sun, kept within 0.22..1. For example,
            // ambient (0.3,0.3,0.4) and sun (0.5,0.5,0.4) give (0.6,0.6,0.64), so _light becomes
            // 0.64.
            float wanted = Mathf.Clamp(Mathf.Max(light.r, Mathf.Max(light.g, light.b)), 0.22f, 1f);
            if (Mathf.Abs(wanted - _light) > RebuildStep)
            {
                _light = wanted;
                // Resetting _written makes the next Update call Show with the new tint even when
                // strength has not moved.
                _written = -1f;
            }
        }

        private static bool Near(Vector3 a, Vector3 b)
        {
            // Compares squared lengths against 90² = 8100, which avoids a square root.
            return (a - b).sqrMagnitude < ActiveDistance * ActiveDistance;
        }

        private bool Destination(out Vector3 exit)
        {
            exit = default;
            CyronorManager manager = SolvaliaPlugin.Manager;
            Solvalia.Core.Portal near;
            Solvalia.Core.Portal far;
            // Succeeds only when the manager reports a linked pair for this portal; the exit is
            // the far portal's position converted to Unity space.
            if (_portal == null || manager == null || !manager.TryGetLinkedPair(_portal.Id, out near, out far))
            {
                return false;
            }
            exit = ValheimPortalMath.ToUnity(far.Pose.Position);
            return true;
        }

        private void Show()
        {
            // Recorded before the material check, so Update does not retry every frame while the
            // material is missing.
            _written = _strength;
            if (_material == null)
            {
                return;
            }
            CyronorFx.Tint(_material, new Color(_light, _light, _light, Mathf.SmoothStep(0f, 1f, _strength)));
            // Icicles start growing at strength 0.3 and reach full size at 1. SmoothStep clamps,
            // so below 0.3 grow is 0. For example, 0.65 gives (0.35/0.7) = 0.5, which eases to
            // 0.5.
            UpdateIcicles(Mathf.SmoothStep(0f, 1f, (_strength - 0.3f) / 0.7f));
        }

        private bool Build(Transform visual)
        {
            Shader shader = CyronorFx.AlphaShader;
            // May build the shared shell from this visual the first time, so the visual's frame
            // children must already exist.
            Mesh mesh = ShellMesh(visual);
            if (shader == null || mesh == null)
            {
                return false;
            }
            // An existing material is reused. Thaw clears the field after destroying it, so a
            // destroyed material is never kept here.
            if (_material is null)
            {
                _material = new Material(shader) { name = "CyronorFrost", mainTexture = Texture2D.whiteTexture };
            }
            CyronorFx.PrepareDepthTest(_material);
            // Starts fully transparent, and the forced Show that follows sets the real alpha.
            CyronorFx.Tint(_material, new Color(1f, 1f, 1f, 0f));
            _shell = Part("CyronorFrost", visual, mesh);
            BuildIcicles();
            // The icicle part needs _icicleMesh, so BuildIcicles has to run before this line.
            _icicles = Part("CyronorIcicles", visual, _icicleMesh);

            _written = -1f;
            if (Logged.Add("frost"))
            {
                SolvaliaPlugin.LogInfo($"Cyronor frost: shell of {mesh.vertexCount} vertices, {IcicleCount} icicles.");
            }
            return true;
        }

        private GameObject Part(string name, Transform visual, Mesh mesh)
        {
            GameObject part = new GameObject(name);
            // worldPositionStays false leaves the child at identity under the visual, which
            // matches the visual-local space both meshes are built in.
            part.transform.SetParent(visual, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return part;
        }

        private void Thaw()
        {
            if (_shell != null)
            {
                // The static shell mesh is left alone because other portals share it; only this
                // instance's objects, icicle mesh and material are destroyed.
                Destroy(_shell);
            }
            if (_icicles != null)
            {
                Destroy(_icicles);
            }
            if (_icicleMesh != null)
            {
                Destroy(_icicleMesh);
            }
            if (_material != null)
            {
                Destroy(_material);
            }
            _shell = _icicles = null;
            _icicleMesh = null;
            _material = null;
            _strength = 0f;
            _written = -1f;
        }

        private static Mesh ShellMesh(Transform visual)
        {
            if (_shellMesh != null || _shellFailed)
            {
                return _shellMesh;
            }
            try
            {
                List<Vector3> vertices = new List<Vector3>();
                List<Color> colors = new List<Color>();
                List<int> indices = new List<int>();
                foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Only direct children of the visual whose names match a frosted prefix take
                    // part, so nested parts and other names stay bare.
                    if (filter.transform.parent != visual || !Frosted(filter.name))
                    {
                        continue;
                    }
                    Mesh source = filter.sharedMesh;
                    // Meshes that cannot be read from the CPU, and meshes without one normal per
                    // vertex, are skipped instead of failing the whole shell.
                    if (source == null || !source.isReadable)
                    {
                        continue;
                    }
                    // Maps part-local coordinates into the visual's space, so the merged shell
                    // lines up when parented at identity.
                    Matrix4x4 toVisual = visual.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    Vector3[] positions = source.vertices;
                    Vector3[] normals = source.normals;
                    if (normals.Length != positions.Length)
                    {
                        continue;
                    }
                    int baseIndex = vertices.Count;
                    for (int v = 0; v < positions.Length; v++)
                    {
                        Vector3 normal = toVisual.MultiplyVector(normals[v]).normalized;
                        Vector3 point = toVisual.MultiplyPoint3x4(positions[v]) + normal * ShellLift;
                        // Upness eases from 0 at normal.y 0.25 to 1 at 0.85. For example, normal.y
                        // 0.55 gives 0.5; with lumps 0.8, snow is 0.4 and the shade factor is
                        // lerp(0.82, 1, 0.4) = 0.892.
                        float upness = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.85f, normal.y));
                        float lumps = 0.55f
                            + 0.45f * Mathf.PerlinNoise(point.x * 6f + point.y * 2f + 7f, point.z * 6f + point.y * 3f + 3f);
                        float snow = upness * lumps;
                        // Noise in 0.2..0.4 gives steep and downward faces a thin frost, and
                        // upward faces take the larger snow value as alpha.
                        float noise = 0.2f + 0.2f * Mathf.PerlinNoise(point.x * 11f + 1f, point.y * 11f + point.z * 7f + 5f);
                        float factor = Mathf.Lerp(0.82f, 1f, snow); // self-shade under the cap
                        colors.Add(new Color(factor * 0.9f, factor * 0.95f, 1f, Mathf.Clamp01(Mathf.Max(snow, noise))));
                        vertices.Add(point);
                    }
                    for (int t = 0; t < source.subMeshCount; t++)
                    {
                        foreach (int index in source.GetTriangles(t))
                        {
                            // All submeshes of a part are merged into one list, offset by the
                            // part's first vertex in the combined buffer.
                            indices.Add(index + baseIndex);
                        }
                    }
                }
                if (vertices.Count == 0)
                {
                    // Throwing sends an empty result through the same path as any other failure,
                    // which sets _shellFailed and logs a warning.
                    throw new InvalidOperationException("no readable frame parts");
                }
                Mesh mesh = new Mesh();
                mesh.name = "CyronorFrostShell";
                mesh.hideFlags = HideFlags.HideAndDontSave;
                // Switches to 32-bit indices before vertices are set, because the default 16-bit
                // format cannot address more than 65535 vertices.
                if (vertices.Count > 65000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(indices, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                _shellMesh = mesh;
            }
            catch (Exception error)
            {
                _shellFailed = true;
                SolvaliaPlugin.LogWarning("Cyronor frost: no frost on the frame (" + error.Message + ").");
            }
            return _shellMesh;
        }

        private static bool Frosted(string name)
        {
            foreach (string part in FrostedParts)
            {
                // Ordinal prefix match, so case matters.
                if (name.StartsWith(part, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private readonly struct Icicle
        {
            internal Icicle(Vector3 root, float length, float radius)
            {
                Root = root;
                Length = length;
                Radius = radius;
            }

            internal Vector3 Root { get; }
            internal float Length { get; }
            internal float Radius { get; }
        }

        private void BuildIcicles()
        {
            _icicleShapes.Clear();
            System.Random random = new System.Random(1931);
            Vector3 hinge = OdinPortalAsset.OpeningCenter;
            float halfWidth = 0.93f;
            float halfHeight = 1.01f;
            for (int i = 0; i < IcicleCount; i++)
            {
                // Each icicle gets an even slot along the arch, jittered by up to ±0.3 of a slot.
                // The fixed seed gives the same layout on every build. With no jitter, i = 10
                // gives t = 10.5/22 ≈ 0.477 and an angle of about 86.9°, close to the crown.
                float t = (i + 0.5f + ((float)random.NextDouble() - 0.5f) * 0.6f) / IcicleCount;
                float degrees = Mathf.Lerp(22f, 158f, t);
                float radians = degrees * Mathf.Deg2Rad;
                float up = Mathf.Sin(radians);
                // Alternates between roughly +0.07 and -0.07 in depth, with ±0.025 jitter, so
                // icicles hang from both faces of the frame.
                float sideways = (i % 2 == 0 ? -1f : 1f) * 0.07f + ((float)random.NextDouble() - 0.5f) * 0.05f;
                Vector3 root = hinge + new Vector3(
                    Mathf.Cos(radians) * halfWidth * 0.985f,
                    Mathf.Sin(radians) * halfHeight * 0.985f + 0.02f,
                    sideways);
                // Squaring the height makes icicles shorter toward the sides. At 22°, up ≈ 0.375
                // and up² ≈ 0.14, so the length stays at or below 0.071; at the crown it falls
                // between 0.1175 and 0.2.
                float length = Mathf.Lerp(0.05f, 0.2f, up * up * (0.45f + 0.55f * (float)random.NextDouble()));
                float radius = Mathf.Lerp(0.011f, 0.024f, (float)random.NextDouble()) * (0.7f + 0.3f * up);
                _icicleShapes.Add(new Icicle(root, length, radius));
            }

            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> indices = new List<int>();
            foreach (Icicle icicle in _icicleShapes)
            {
                int baseIndex = vertices.Count;
                for (int side = 0; side < IcicleSides; side++)
                {
                    // Each icicle has six ring vertices followed by one tip, seven in total.
                    // UpdateIcicles writes them in that same order, so the two layouts must match.
                    vertices.Add(icicle.Root);
                    colors.Add(new Color(0.86f, 0.93f, 1f, 0.85f));
                }
                vertices.Add(icicle.Root); // tip, moved by UpdateIcicles
                colors.Add(new Color(0.8f, 0.9f, 1f, 0.55f));
                for (int side = 0; side < IcicleSides; side++)
                {
                    // A fan of six triangles from consecutive ring vertices to the tip; the modulo
                    // closes the ring back to vertex 0.
                    indices.AddRange(new[] { baseIndex + side, baseIndex + (side + 1) % IcicleSides, baseIndex + IcicleSides });
                }
            }
            _icicleMesh = new Mesh();
            _icicleMesh.name = "CyronorIcicles";
            _icicleMesh.MarkDynamic();
            _icicleMesh.hideFlags = HideFlags.HideAndDontSave;
            _icicleMesh.SetVertices(vertices);
            _icicleMesh.SetColors(colors);
            _icicleMesh.SetTriangles(indices, 0);
            // Every vertex starts at the root, so this call places the ring and the tip at their
            // smallest size.
            UpdateIcicles(0f);
        }

        private void UpdateIcicles(float grow)
        {
            if (_icicleMesh == null || _icicleShapes.Count == 0)
            {
                return;
            }
            // 22 × 7 = 154 positions, which replaces the whole vertex buffer.
            Vector3[] vertices = new Vector3[_icicleShapes.Count * (IcicleSides + 1)];
            int index = 0;
            foreach (Icicle icicle in _icicleShapes)
            {
                // Icicles never fall below 40% of their radius, so even at grow 0 a small stub is
                // left.
                float radius = icicle.Radius * Mathf.Lerp(0.4f, 1f, grow);
                for (int side = 0; side < IcicleSides; side++)
                {
                    float angle = side * Mathf.PI * 2f / IcicleSides;
                    vertices[index++] = icicle.Root + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                }
                // The extra 0.005 keeps the tip below the ring at grow 0, so the cone never
                // collapses flat.
                vertices[index++] = icicle.Root + Vector3.down * (icicle.Length * grow + 0.005f);
            }
            _icicleMesh.vertices = vertices;
            _icicleMesh.RecalculateNormals();
            _icicleMesh.RecalculateBounds();
        }
    }
}
