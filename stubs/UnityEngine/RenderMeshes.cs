// Stand-in for Unity's Mesh, MeshFilter and the renderers (the engine is not available here): meshes keep their vertex data, sub-meshes and bounds; renderers keep their materials and settings and report world bounds from their mesh.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Color32[] _colors = Array.Empty<Color32>();
        readonly Vector2[][] _uvs = new Vector2[8][];
        readonly List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here. In Unity, a mesh imported without read/write access reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
            }
        }

        /// <summary>
        /// Unity logs an error when a new vertex array has fewer vertices than the triangles
        /// reference. This setter, like SetVertices, accepts any array and leaves the triangles as
        /// they are.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])(_uvs[0] ?? Array.Empty<Vector2>()).Clone(); set => _uvs[0] = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color32[] colors32 { get => (Color32[])_colors.Clone(); set => _colors = (Color32[])(value ?? Array.Empty<Color32>()).Clone(); }
        public Color[] colors
        {
            get { var result = new Color[_colors.Length]; for (int i = 0; i < result.Length; i++) result[i] = Texture2D.ToColor(_colors[i]); return result; }
            set { var c = value ?? Array.Empty<Color>(); _colors = new Color32[c.Length]; for (int i = 0; i < c.Length; i++) _colors[i] = c[i]; }
        }

        // All sub-meshes' triangles together; setting them leaves one sub-mesh and recalculates the bounds.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            set
            {
                int[] checkedIndices = CheckIndices(value ?? Array.Empty<int>());
                if (checkedIndices == null) return;
                _subMeshes.Clear();
                _subMeshes.Add(checkedIndices);
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])SubMesh(submesh).Clone();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SubMesh(submesh);
            int[] checkedIndices = CheckIndices(triangles.ToArray());
            if (checkedIndices == null) return;
            _subMeshes[submesh] = checkedIndices;
            RecalculateBounds();
        }

        int[] SubMesh(int submesh)
        {
            // An index outside the sub-meshes throws here for both GetTriangles and SetTriangles.
            // Unity instead logs an error, returning an empty array from GetTriangles and leaving
            // the mesh unchanged on a set.
            if (submesh < 0 || submesh >= _subMeshes.Count) throw new IndexOutOfRangeException("Sub-mesh index " + submesh + " is out of range (sub-mesh count " + _subMeshes.Count + ").");
            return _subMeshes[submesh];
        }

        // Like Unity, bad indices are reported and leave the mesh as it was.
        int[] CheckIndices(int[] indices)
        {
            string problem = indices.Length % 3 != 0 ? "the number of indices is not a multiple of 3"
                : _vertices.Length > 65536 && indexFormat == IndexFormat.UInt16 ? "a 16-bit index buffer cannot address " + _vertices.Length + " vertices"
                : Array.Exists(indices, i => i < 0 || i >= _vertices.Length) ? "some indices are referencing out of bounds vertices" : null;
            if (problem == null) return (int[])indices.Clone();
            Debug.LogError("Failed setting triangles of mesh '" + name + "': " + problem + ".");
            return null;
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(_vertices); }
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void GetColors(List<Color32> colors) { colors.Clear(); colors.AddRange(_colors); }

        /// <summary>
        /// This does nothing here, since the stub has no GPU buffers whose usage it could change.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _colors = Array.Empty<Color32>();
            Array.Clear(_uvs);
            _subMeshes.Clear();
            _subMeshes.Add(Array.Empty<int>());
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the normalised sum of the area-weighted normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (var indices in _subMeshes)
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sums[a] += n; sums[b] += n; sums[c] += n;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }

        // Stand-in only: copies every vertex stream, the sub-meshes and the bounds of another mesh.
        public void CopyFrom(Mesh source)
        {
            _vertices = (Vector3[])source._vertices.Clone();
            _normals = (Vector3[])source._normals.Clone();
            _colors = (Color32[])source._colors.Clone();
            for (int i = 0; i < _uvs.Length; i++) _uvs[i] = (Vector2[])source._uvs[i]?.Clone();
            _subMeshes.Clear();
            foreach (var s in source._subMeshes) _subMeshes.Add((int[])s.Clone());
            indexFormat = source.indexFormat;
            bounds = source.bounds;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !_instanced)
                {
                    var copy = new Mesh { name = sharedMesh.name + " Instance" };
                    copy.CopyFrom(sharedMesh);
                    sharedMesh = copy;
                    _instanced = true;
                }
                return sharedMesh;
            }
            set { sharedMesh = value; _instanced = true; }
        }
        bool _instanced;
    }

    public partial class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        readonly HashSet<Material> _instances = new HashSet<Material>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        // The first material, copied for this renderer alone the first time it is asked for (Unity's instancing).
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || _instances.Contains(shared)) return shared;
                var copy = new Material(shared) { name = shared.name + " (Instance)" };
                _instances.Add(copy);
                sharedMaterial = copy;
                return copy;
            }
            set => sharedMaterial = value;
        }

        public virtual Mesh boundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // The world-space box around the mesh's local bounds (a point at the position when there is no mesh).
        public Bounds bounds
        {
            get
            {
                Mesh mesh = boundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                Vector3 max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3(
                        (i & 1) == 0 ? -local.extents.x : local.extents.x,
                        (i & 2) == 0 ? -local.extents.y : local.extents.y,
                        (i & 4) == 0 ? -local.extents.z : local.extents.z);
                    Vector3 world = toWorld.MultiplyPoint3x4(corner);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Mesh boundsMesh => sharedMesh;

        // No bones move here, so the baked mesh is the bind pose.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) mesh.Clear(); else mesh.CopyFrom(sharedMesh);
        }
    }
}
