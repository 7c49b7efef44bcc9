/*
 * Builds two ring meshes that follow a closed outline, given as one radius per evenly spaced
 * angle, and refreshes them each frame for a camera. One is a lens band whose UVs are the screen
 * positions of points pushed outward past the rim. The other is a thin highlight band whose alpha
 * depends on which way each rim segment faces on screen. The constructor precomputes everything
 * that depends only on the outline, in the opening's local XY plane. Update then transforms those
 * points with the opening's matrix, moves vertices a little toward the eye, and writes the reused
 * arrays back into the meshes. Update returns false and leaves both meshes untouched when distance
 * fades both effects out.
 */
using UnityEngine;

namespace Solvalia.Valheim
{
    internal sealed class CyronorGlassEdge
    {
        /// <summary>
        /// Inward offsets from the rim, one per highlight row; HighlightProfile gives each row's
        /// alpha by the same index, so the two arrays must stay the same length. Alpha is zero at
        /// the rim and on the innermost row, and peaks 0.008 inside.
        /// </summary>
        private static readonly float[] HighlightDepth = { 0f, 0.008f, 0.018f, 0.04f };

        private static readonly float[] HighlightProfile = { 0f, 1f, 0.45f, 0f };

        /// <summary>
        /// Light comes from the screen's upper left: about (−0.707, 0.707).
        /// </summary>
        private static readonly Vector2 LightDirection = new Vector2(-1f, 1f).normalized;

        internal static readonly Color Tint = new Color(1.08f, 1.08f, 1.1f, 1f);

        /// <summary>
        /// Lens shade where the band has no curvature (drop 0).
        /// </summary>
        private static readonly float Base = 0.9259259f;

        private const int LensRows = 9;

        /// <summary>
        /// Applied to every radius, so the rim sits 0.04 inside the given outline, but never under
        /// MinRadius.
        /// </summary>
        private const float EdgeOffset = -0.04f;

        private const float MinRadius = 0.05f;

        private const float PullForward = 0.3f;

        /// <summary>
        /// Both effects are full up to 30 units from the opening and fade out smoothly by 60.
        /// </summary>
        private const float FadeStart = 30f;

        private const float FadeEnd = 60f;

        /// <summary>
        /// The bevel is 10% of the mean rim radius, clamped to [0.07, 0.2]. Example: mean radius 1
        /// gives 0.1; radius 0.5 gives 0.05, raised to 0.07.
        /// </summary>
        private const float BevelShare = 0.1f;

        private const float MinBevel = 0.07f;

        private const float MaxBevel = 0.2f;

        private const float Reach = 1.2f;

        private const float HighlightOpacity = 0.6f;

        private const float HighlightAmbient = 0.15f;

        private const float HighlightBack = 0.45f;

        private readonly int _columns;

        private readonly Vector3[] _rim;

        private readonly Vector3[] _normal;

        private readonly Vector3[] _lensPlane;

        private readonly Vector3[] _lensSample;

        private readonly float[] _lensShade;

        private readonly Vector3[] _lensVertices;

        private readonly Vector2[] _lensUv;

        private readonly Color[] _lensColors;

        private readonly Vector3[] _highlightPlane;

        private readonly Vector3[] _highlightVertices;

        private readonly Color[] _highlightColors;

        internal Mesh Lens { get; }


        internal Mesh Highlight { get; }

        /// <summary>
        /// radii[k] is the outline distance at angle 2πk/n, counter-clockwise from +X; the array
        /// length sets the column count of both meshes.
        /// </summary>
        internal CyronorGlassEdge(float[] radii)
        {
            _columns = radii.Length;
            _rim = new Vector3[_columns];
            _normal = new Vector3[_columns];
            var circle = new Vector3[_columns];
            float perimeter = 0f;
            for (var column = 0; column < _columns; column++)
            {
                float angle = 2f * Mathf.PI * column / _columns;
                circle[column] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                _rim[column] = circle[column] * Mathf.Max(MinRadius, radii[column] + EdgeOffset);
                // Accumulates the mean rim radius, not a true perimeter; it only feeds the bevel
                // size.
                perimeter += _rim[column].magnitude / _columns;
            }

            for (var column = 0; column < _columns; column++)
            {
                // The tangent comes from the two neighbouring rim points, wrapping at both ends.
                Vector3 along = (_rim[(column + 1) % _columns] -
                                 _rim[(column + _columns - 1) % _columns]).normalized;
                // The tangent is turned a quarter turn, then flipped if needed so it points away
                // from the origin.
                var outward = new Vector3(along.y, -along.x, 0f);
                _normal[column] = Vector3.Dot(outward, _rim[column]) < 0f ? -outward : outward;
            }

            float bevel = Mathf.Clamp(perimeter * BevelShare, MinBevel, MaxBevel);

            int lensVertexCount = _columns * LensRows;
            _lensPlane = new Vector3[lensVertexCount];
            _lensSample = new Vector3[lensVertexCount];
            _lensShade = new float[lensVertexCount];
            _lensVertices = new Vector3[lensVertexCount];
            _lensUv = new Vector2[lensVertexCount];
            _lensColors = new Color[lensVertexCount];
            for (var row = 0; row < LensRows; row++)
            {
                // edge eases from 0 on row 0 to 1 on row 8, and drop follows a quarter circle. Row
                // 0 sits one bevel inside the rim with drop 0; row 8 sits on the rim with drop 1.
                // Example: row 4 gives edge sin(π/4) ≈ 0.707 and drop ≈ 0.293.
                float edge = Mathf.Sin(row / (float)(LensRows - 1) * Mathf.PI * 0.5f);
                float drop = 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - (edge * edge)));
                for (var column = 0; column < _columns; column++)
                {
                    int i = row * _columns + column;
                    float radius = Mathf.Max(MinRadius, _rim[column].magnitude - (bevel * (1f - edge)));
                    _lensPlane[i] = circle[column] * radius;
                    // Inner rows sample straight behind themselves; outer rows sample up to 1.2
                    // bevels beyond the rim, along the outward normal.
                    _lensSample[i] = _normal[column] * (bevel * Reach * drop);
                    _lensShade[i] = drop;
                }
            }

            int highlightRows = HighlightDepth.Length;
            _highlightPlane = new Vector3[_columns * highlightRows];
            _highlightVertices = new Vector3[_highlightPlane.Length];
            _highlightColors = new Color[_highlightPlane.Length];
            for (var row = 0; row < highlightRows; row++)
            {
                for (var column = 0; column < _columns; column++)
                {
                    _highlightPlane[row * _columns + column] =
                        circle[column] *
                        Mathf.Max(MinRadius, _rim[column].magnitude - HighlightDepth[row]);
                }
            }

            // The vertex, UV and colour arrays are still all zero here; the first Update that
            // draws fills them.
            Lens = CreateMesh("CyronorGlassLens", _lensVertices, LensRows, _columns);
            Lens.uv = _lensUv;
            Lens.colors = _lensColors;
            Highlight = CreateMesh("CyronorGlassHighlight", _highlightVertices, highlightRows, _columns);
            Highlight.uv = new Vector2[_highlightVertices.Length];
            Highlight.colors = _highlightColors;
        }

        private static Mesh CreateMesh(string name, Vector3[] vertices, int rows, int columns)
        {
            // Each ring closes by wrapping the last column to 0, giving two triangles per quad
            // over rows − 1 bands. Example: 32 columns and 9 rows make 32 × 8 × 6 = 1536 indices.
            var triangles = new int[columns * (rows - 1) * 6];
            var at = 0;
            for (var row = 0; row < rows - 1; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    int around = (column + 1) % columns;
                    int a = row * columns + column;
                    int b = row * columns + around;
                    int c = (row + 1) * columns + column;
                    int d = (row + 1) * columns + around;
                    triangles[at++] = a;
                    triangles[at++] = c;
                    triangles[at++] = d;
                    triangles[at++] = a;
                    triangles[at++] = d;
                    triangles[at++] = b;
                }
            }

            var mesh = new Mesh
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave
            };
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // Update writes world-space vertices every frame and never recomputes bounds, so this
            // very large fixed box keeps the mesh from being culled.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            return mesh;
        }

        internal bool Update(Transform opening, Camera observer, float refraction, float highlight)
        {
            Vector3 eye = observer.transform.position;
            // Example: at 45 units, InverseLerp gives 0.5, SmoothStep gives 0.5, so far is 0.5 and
            // both strengths are halved.
            float far = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(FadeStart, FadeEnd, Vector3.Distance(eye, opening.position)));
            refraction *= far;
            highlight *= far;
            if (refraction <= 0.001f && highlight <= 0.001f)
            {
                return false;
            }

            Matrix4x4 toWorld = opening.localToWorldMatrix;
            // Built from this camera's own matrices, so the UVs match its current view.
            Matrix4x4 viewProjection = observer.projectionMatrix * observer.worldToCameraMatrix;
            float near = observer.nearClipPlane;

            if (refraction > 0.001f)
            {
                for (var i = 0; i < _lensPlane.Length; i++)
                {
                    Vector3 at = toWorld.MultiplyPoint3x4(_lensPlane[i]);
                    // The displaced point's screen position becomes the UV, so the lens shows the
                    // screen content found outward of each vertex; refraction scales that offset.
                    Vector3 behind = toWorld.MultiplyPoint3x4(_lensPlane[i] + _lensSample[i] * refraction);
                    _lensUv[i] = ScreenUv(viewProjection, behind);
                    _lensVertices[i] = PullTowards(at, eye, near);
                    // Shade runs from Base up to halfway between Base and 1, reached at drop 1
                    // with refraction of 1 or more.
                    float shade = Mathf.Lerp(Base, 1f, 0.5f * _lensShade[i] * Mathf.Clamp01(refraction));
                    _lensColors[i] = new Color(shade, shade, shade, 1f);
                }

                Lens.vertices = _lensVertices;
                Lens.uv = _lensUv;
                Lens.colors = _lensColors;
            }

            if (highlight > 0.001f)
            {
                float aspect = observer.aspect;
                for (var column = 0; column < _columns; column++)
                {
                    Vector2 centre = Ndc(viewProjection, toWorld.MultiplyPoint3x4(_rim[column]));
                    Vector2 normal = Ndc(viewProjection,
                        toWorld.MultiplyPoint3x4(_rim[column] + _normal[column] * MinRadius));
                    // Multiplying x by the aspect ratio measures the direction in square screen
                    // units before it is compared with the light.
                    var toScreen = new Vector2((normal.x - centre.x) * aspect, normal.y - centre.y);
                    float facing = 0f;
                    if (toScreen.sqrMagnitude > 1e-12f)
                    {
                        float value = Vector2.Dot(toScreen.normalized, LightDirection);
                        // Segments facing the light get value^1.5; those facing away get 0.45 of
                        // the mirrored amount. Example: facing 1 and highlight 1 give strength 0.6
                        // × 1.15 = 0.69.
                        facing = value > 0f
                            ? Mathf.Pow(value, 1.5f)
                            : HighlightBack * Mathf.Pow(-value, 1.5f);
                    }

                    float strength = Mathf.Clamp01(HighlightOpacity * highlight *
                                                   (HighlightAmbient + facing));
                    for (var row = 0; row < HighlightDepth.Length; row++)
                    {
                        int i = row * _columns + column;
                        Vector3 at = toWorld.MultiplyPoint3x4(_highlightPlane[i]);
                        _highlightVertices[i] = PullTowards(at, eye, near);
                        _highlightColors[i] = new Color(1f, 1f, 1f,
                            strength * HighlightProfile[row]);
                    }
                }

                Highlight.vertices = _highlightVertices;
                Highlight.colors = _highlightColors;
            }

            return true;
        }

        /// <summary>
        /// Moves a point up to 0.3 toward the eye, but never more than half its distance beyond the
        /// near plane; points already inside the near distance stay put. Example: distance 1 and
        /// near 0.3 give a step of min(0.3, 0.35) = 0.3.
        /// </summary>
        private static Vector3 PullTowards(Vector3 world, Vector3 eye, float near)
        {
            Vector3 toward = eye - world;
            float distance = toward.magnitude;
            float step = Mathf.Min(PullForward, (distance - near) * 0.5f);
            return step > 0f ? world + toward * (step / distance) : world;
        }

        private static Vector2 Ndc(Matrix4x4 viewProjection, Vector3 world)
        {
            Vector4 clip = viewProjection * new Vector4(world.x, world.y, world.z, 1f);
            // Clamping w avoids dividing by zero and flipping the sign for points at or behind the
            // camera; such points project far off screen.
            float w = Mathf.Max(1e-05f, clip.w);
            return new Vector2(clip.x / w, clip.y / w);
        }

        private static Vector2 ScreenUv(Matrix4x4 viewProjection, Vector3 world)
        {
            Vector2 ndc = Ndc(viewProjection, world);
            // Maps NDC −1..1 to UV 0..1.
            return new Vector2(ndc.x * 0.5f + 0.5f, ndc.y * 0.5f + 0.5f);
        }

        internal void Destroy()
        {
            // Object.Destroy is deferred to the end of the frame; neither mesh may be used after
            // this call.
            Object.Destroy(Lens);
            Object.Destroy(Highlight);
        }
    }
}
