/*
 * Holds one captured frozen view, made of a texture and a depth mesh, together with capture time
 * and light bookkeeping that other code reads and writes. Its static math rebuilds the scene as a
 * grid of points along rays from an eye behind the origin. Destroy releases the Unity objects the
 * instance owns.
 */
using System;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    /// The raw layout this item implements, and pure math for it.
    /// </summary>
    internal sealed class SolvaliaSnapshot
    {
        internal const int Width = 640;
        internal const int Height = 480;
        internal const int GridWidth = 48;  // grid points
        internal const int GridHeight = 36; // 47 x 35 quads
        internal const float EyeBack = 2.5f;
        internal const float FieldOfView = 100f;
        /// <summary>
        /// 640 / 480 ≈ 1.333, which widens the horizontal ray spread.
        /// </summary>
        internal const float Aspect = Width / (float)Height;
        internal const float HdrScale = 3f;

        internal Texture2D Texture;
        internal Mesh Mesh;
        /// <summary>
        /// Negative infinity makes any age test against the current time treat the view as never
        /// captured.
        /// </summary>
        internal float CapturedAt = float.NegativeInfinity;
        internal float CaptureLight;
        internal float NextLightCheck;
        internal float LightRatio = 1f;

        internal void Destroy()
        {
            if (Texture != null)
            {
                UnityEngine.Object.Destroy(Texture);
            }
            if (Mesh != null)
            {
                UnityEngine.Object.Destroy(Mesh);
            }
        }

        /// <summary>
        /// Ray through screen fraction (u, v) in synthetic-camera space.
        /// </summary>
        internal static UnityEngine.Vector3 LocalRay(float u, float v)
        {
            // tan(50°) ≈ 1.192. At u = 0 the ray starts as (-1.589, v term, 1) before
            // normalization, so depths count distance along each ray rather than straight-ahead z.
            float tangent = UnityEngine.Mathf.Tan(FieldOfView * 0.5f * UnityEngine.Mathf.Deg2Rad);
            return new UnityEngine.Vector3(
                (2f * u - 1f) * tangent * Aspect,
                (2f * v - 1f) * tangent,
                UnityEngine.Vector3.forward.z).normalized;
        }

        /// <summary>
        /// Expects at least GridWidth × GridHeight = 1728 depths, ordered row by row with index y *
        /// GridWidth + x.
        /// </summary>
        internal static UnityEngine.Mesh BuildMesh(float[] depths)
        {
            UnityEngine.Vector3 eye = new UnityEngine.Vector3(0f, 0f, -EyeBack);
            UnityEngine.Vector3[] vertices = new UnityEngine.Vector3[GridWidth * GridHeight];
            UnityEngine.Vector2[] uv = new UnityEngine.Vector2[vertices.Length];
            UnityEngine.Color32[] colors = new UnityEngine.Color32[vertices.Length];
            for (int y = 0; y < GridHeight; y++)
            {
                for (int x = 0; x < GridWidth; x++)
                {
                    int i = y * GridWidth + x;
                    float u = x / (GridWidth - 1f);
                    float v = y / (GridHeight - 1f);
                    // Points are placed along rays from an eye 2.5 units behind the origin, and uv
                    // keeps the grid fraction for sampling the texture.
                    vertices[i] = eye + LocalRay(u, v) * depths[i];
                    uv[i] = new UnityEngine.Vector2(u, v);
                    colors[i] = new UnityEngine.Color32(255, 255, 255, 255);
                }
            }

            // Far triangles first, back to front.
            System.ValueTuple<float, int>[] order = new System.ValueTuple<float, int>[(GridWidth - 1) * (GridHeight - 1) * 2];
            int n = 0;
            for (int y = 0; y < GridHeight - 1; y++)
            {
                for (int x = 0; x < GridWidth - 1; x++)
                {
                    int i = y * GridWidth + x;
                    // The key is the sum of the three corner depths, which is proportional to
                    // their mean. The id packs the quad index times two plus the triangle half, so
                    // 47 × 35 × 2 = 3290 entries.
                    order[n++] = new System.ValueTuple<float, int>(depths[i] + depths[i + 1] + depths[i + GridWidth + 1], i * 2);
                    order[n++] = new System.ValueTuple<float, int>(depths[i] + depths[i + GridWidth + 1] + depths[i + GridWidth], i * 2 + 1);
                }
            }
            // Descending sort, so the largest depth sum comes first in the index buffer.
            System.Array.Sort(order, (left, right) => right.Item1.CompareTo(left.Item1));

            int[] triangles = new int[order.Length * 3];
            int t = 0;
            foreach (System.ValueTuple<float, int> quad in order)
            {
                int i = quad.Item2 / 2;
                // Even ids form the triangle (i, i+GW+1, i+1) and odd ids form (i, i+GW, i+GW+1),
                // so together they split each quad along its diagonal.
                if ((quad.Item2 & 1) == 0)
                {
                    triangles[t++] = i;
                    triangles[t++] = i + GridWidth + 1;
                    triangles[t++] = i + 1;
                }
                else
                {
                    triangles[t++] = i;
                    triangles[t++] = i + GridWidth;
                    triangles[t++] = i + GridWidth + 1;
                }
            }
            UnityEngine.Mesh mesh = new UnityEngine.Mesh();
            mesh.name = "CyronorFrozenView";
            // 1728 vertices fit the default 16-bit index format, so no format change is needed.
            mesh.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.colors32 = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
