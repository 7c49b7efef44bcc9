/*
 * Parses OBJ text line by line into one mesh per named group, with one submesh for each material
 * used in that group. Positions, normals and UVs are collected in lists shared across groups
 * because OBJ face indices are file-wide. Each group's Builder copies referenced vertices into its
 * own lists and deduplicates them by face token. X is negated on positions and normals, and each
 * triangle's winding is reversed to match that mirror. Faces before any "g" line go to
 * "OdinPortal_Unnamed", and faces with no preceding "usemtl" use "MAT_Wood".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solvalia.Valheim;

/// <summary>Small OBJ reader that preserves named groups and their face materials.</summary>
internal static class OdinPortalObjMesh
{
    internal sealed class Part { internal Mesh Mesh; internal string Name = string.Empty; internal string[] Materials = Array.Empty<string>(); }
    static readonly char[] Spaces = new[] { ' ', '\t', '\r' };

    internal static List<Part> Build(string text)
    {
        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var parts = new List<Part>();
        Builder current = null;
        int material = -1;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] fields = line.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);
            switch (fields[0])
            {
                case "v": if (fields.Length >= 4) positions.Add(new Vector3(-Number(fields[1]), Number(fields[2]), Number(fields[3]))); break;
                case "vn": if (fields.Length >= 4) normals.Add(new Vector3(-Number(fields[1]), Number(fields[2]), Number(fields[3]))); break;
                case "vt": if (fields.Length >= 3) uvs.Add(new Vector2(Number(fields[1]), Number(fields[2]))); break;
                case "g":
                    if (fields.Length < 2) break;
                    Part part = current?.Finish(); if (part != null) parts.Add(part);
                    current = new Builder(fields[1]);
                    // A new group starts without a material, so its faces fall back to the default
                    // unless a usemtl follows.
                    material = -1;
                    break;
                case "usemtl":
                    if (fields.Length < 2) break;
                    current ??= new Builder("OdinPortal_Unnamed");
                    material = current.Material(fields[1]);
                    break;
                case "f":
                    if (fields.Length < 4) break;
                    current ??= new Builder("OdinPortal_Unnamed");
                    if (material < 0) material = current.Material("MAT_Wood");
                    int[] polygon = new int[fields.Length - 1];
                    for (int i = 1; i < fields.Length; i++) polygon[i - 1] = current.Vertex(fields[i], positions, normals, uvs);
                    var indices = current.Indices[material];
                    // Fan triangulation: polygon [a,b,c,d] yields (a,c,b) and (a,d,c), n minus 2
                    // triangles each with reversed winding.
                    for (int i = 1; i + 1 < polygon.Length; i++)
                    { indices.Add(polygon[0]); indices.Add(polygon[i + 1]); indices.Add(polygon[i]); }
                    break;
            }
        }
        Part tail = current?.Finish();
        if (tail != null) parts.Add(tail);
        return parts;
    }

    /// <summary>
    /// OBJ indices are 1-based, and negative ones count back from the end. With count 10, 3 gives 2
    /// and -1 gives 9. A value of 0, an out-of-range value, or an empty or missing slot such as in
    /// "1//3" gives -1.
    /// </summary>
    static int Index(string[] fields, int slot, int count)
    {
        if (slot >= fields.Length || !int.TryParse(fields[slot],
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw)) return -1;
        int index = raw > 0 ? raw - 1 : count + raw;
        return index < 0 || index >= count ? -1 : index;
    }

    /// <summary>
    /// A malformed number throws from float.Parse and ends the whole Build call.
    /// </summary>
    static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    sealed class Builder
    {
        internal readonly string Name;
        internal readonly List<Vector3> Positions = new List<Vector3>(), Normals = new List<Vector3>();
        internal readonly List<Vector2> Uvs = new List<Vector2>();
        internal readonly Dictionary<string, int> Remap = new Dictionary<string, int>(StringComparer.Ordinal);
        internal readonly List<string> Materials = new List<string>();
        internal readonly List<List<int>> Indices = new List<List<int>>();

        internal Builder(string name) => Name = name;

        internal int Material(string name)
        {
            int found = Materials.IndexOf(name);
            if (found >= 0) return found;
            Materials.Add(name);
            Indices.Add(new List<int>());
            return Materials.Count - 1;
        }

        internal int Vertex(string token, List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs)
        {
            // The raw token is the key, so spellings that differ but point at the same data (such
            // as "-1" and "5") produce separate vertices.
            if (Remap.TryGetValue(token, out int existing)) return existing;
            string[] fields = token.Split('/');
            int position = OdinPortalObjMesh.Index(fields, 0, positions.Count);
            int uv = OdinPortalObjMesh.Index(fields, 1, uvs.Count);
            int normal = OdinPortalObjMesh.Index(fields, 2, normals.Count);
            // Missing references fall back to a zero position, an up normal and a zero UV.
            Positions.Add(position >= 0 ? positions[position] : Vector3.zero);
            Normals.Add(normal >= 0 ? normals[normal] : Vector3.up);
            Uvs.Add(uv >= 0 ? uvs[uv] : Vector2.zero);
            int index = Positions.Count - 1;
            Remap.Add(token, index);
            return index;
        }

        internal Part Finish()
        {
            // Returns null for a group with no vertices or no material. A material with no faces
            // still becomes an empty submesh.
            if (Positions.Count == 0 || Indices.Count == 0) return null;
            var mesh = new Mesh { name = Name };
            // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
            // cannot address more than 65535.
            if (Positions.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(Positions);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, Uvs);
            mesh.subMeshCount = Indices.Count;
            for (int i = 0; i < Indices.Count; i++) mesh.SetTriangles(Indices[i], i);
            mesh.RecalculateBounds();
            return new Part { Name = Name, Mesh = mesh, Materials = Materials.ToArray() };
        }
    }
}
