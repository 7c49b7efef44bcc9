/*
 * Keeps one portal opening in sync with its linked pair. It builds three meshes from per-ray
 * radii: a thin prism used as a mask, a ruled surface disc whose UVs are reprojected, and a fill
 * disc. Each frame it decides whether a glowing impression should stand in for the live view. It
 * also renders the observer's pose, carried through the pair, into a cropped render texture.
 * Evaluate must run before Render, because Render sizes its texture from the screen rectangle that
 * Evaluate stores in Metrics. UpdateReprojection then reads the projection matrix that Render
 * saved.
 */
using System;
using Solvalia;
using Solvalia.Core;
using Solvalia.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solvalia.Valheim;

/// <summary>
/// One oriented portal plane and its dedicated render texture.
/// </summary>
public sealed class CyronorView : MonoBehaviour
{
    /// <summary>
    /// Added to every incoming radius, so the rendered opening is slightly larger than the given
    /// shape; SameRadii compares against the same offset.
    /// </summary>
    private const float RenderMargin = 0.04f;
    /// <summary>
    /// Moves the oblique clip plane this far from the destination plate toward the rendering
    /// camera.
    /// </summary>
    private const float ClipPlaneOffset = 0.005f;
    /// <summary>
    /// Extra prism depth beyond the near-corner distance when the observer is almost inside the
    /// aperture.
    /// </summary>
    private const float MinObliqueDistance = 0.05f;
    private const int SurfaceRings = 4;
    /// <summary>
    /// Only every fourth ray becomes an outline point for projection: 64 rays give (64+3)/4 = 16
    /// points, and 10 rays give 3 points at rays 0, 4 and 8.
    /// </summary>
    private const int OutlineStride = 4;

    private string _sourceId = string.Empty;
    private CyronorManager? _manager;
    private Mesh? _maskMesh;
    private Mesh? _surfaceMesh;
    /// <summary>
    /// Expanded radii, one per ray; ray i lies at angle 2πi/n in the local XY plane.
    /// </summary>
    private float[] _radii = Array.Empty<float>();
    /// <summary>
    /// Largest expanded radius, used by WorldBounds and the near-reach tests; it holds 1.5 until
    /// SetShape recomputes it.
    /// </summary>
    private float _maxRadius = 1.5f;
    /// <summary>
    /// Local surface vertex positions, kept so their UVs can be recomputed on every reprojection;
    /// _surfaceUv has the same length.
    /// </summary>
    private Vector3[] _surfaceVertices = Array.Empty<Vector3>();
    private Vector2[] _surfaceUv = Array.Empty<Vector2>();
    private Vector3[] _outline = Array.Empty<Vector3>();
    private CyronorGlassEdge? _glass;
    private RenderTexture? _texture;
    private CyronorRenderSurface? _surfaceMarker;
    /// <summary>
    /// Ensures that only the first render exception of this view is logged.
    /// </summary>
    private bool _renderFailureLogged;

    /// <summary>Horizontal slack before a view fill switches off or back on.</summary>
    private const float FillDistanceHysteresis = 8f;

    /// <summary>How often the impression texture repaints currents and glints.</summary>
    private const float ImpressionRepaintSeconds = 5f;

    /// <summary>Night-glow brightness swing of the open aperture.</summary>
    private const float GlowPulse = 0.14f;

    /// <summary>
    /// Vertex colours of the fill disc: alpha falls from 0.95 at the centre to 0.15 at the rim.
    /// </summary>
    private static readonly Color FillRim = new(1f, 1f, 1f, 0.15f);
    private static readonly Color FillGlowTint = new(1f, 0.98f, 0.95f, 1f);
    private static readonly Color FillCenter = new(1f, 1f, 1f, 0.95f);
    /// <summary>
    /// Shared by every view and looked up at most once after it is first found.
    /// </summary>
    private static Shader? _fillShader;

    private Material? _fillMaterial;
    private Texture2D? _impression;
    private MeshRenderer? _fill;
    private Mesh? _fillMesh;
    private bool _fillShown;
    private bool _impressionSuppressed;
    /// <summary>
    /// Sealed state seen last frame; a change forces an immediate fill decision.
    /// </summary>
    private bool _sealedHere;
    /// <summary>
    /// Time of the next throttled fill decision in Update.
    /// </summary>
    private float _nextFillCheck;
    private float _nextImpressionPaint;
    /// <summary>
    /// Fog density sampled at the destination, refreshed during fill decisions and read by FogVeil.
    /// </summary>
    private float _farFogDensity;

    /// <summary>
    /// Written by Evaluate, and read by Render and UpdateGlassEdge.
    /// </summary>
    internal PortalViewMetrics Metrics;
    /// <summary>
    /// Render reads ResolutionScale from here; this class never assigns it.
    /// </summary>
    internal PortalViewSchedule Schedule;

    public string SourceId => _sourceId;

    /// <summary>Whether the metamaterial impression should currently be visible.</summary>
    internal bool FillShown => _fillShown;

    /// <summary>
    /// Crossing-time fog veil for content reached through this portal, from a point on
    /// the observer's side of the plane.
    /// </summary>
    internal Color FogVeil(Vector3 observer) =>
        CyronorFogVeil.Veil(Vector3.Distance(observer, transform.position), _farFogDensity);

    public Mesh? MaskMesh => _maskMesh;
    public Mesh? SurfaceMesh => _surfaceMesh;
    public RenderTexture? Texture => _texture;
    /// <summary>
    /// Local-to-world matrix of the mask prism, with its depth and facing set by UpdateMaskMatrix.
    /// </summary>
    public Matrix4x4 MaskMatrix { get; private set; }
    internal Matrix4x4 TextureViewProjection { get; private set; }
    /// <summary>
    /// Centre and half-size, in the observer's normalised device coordinates, of the screen region
    /// the current texture covers.
    /// </summary>
    internal Vector2 TextureCenter { get; private set; }
    internal Vector2 TextureHalfSize { get; private set; }
    /// <summary>
    /// A value of -1 means no texture is held.
    /// </summary>
    public int LastRenderedFrame { get; private set; } = -1;
    internal int LastVisibleFrame { get; private set; } = -1;

    /// <summary>
    /// Throws on a null manager or id before touching any state, names the object after the id, and
    /// adds the render-surface marker before SetShape so the marker receives the first opening
    /// mesh.
    /// </summary>
    internal void Initialize(CyronorManager manager, string sourceId, Vector3 localCenter, float[] radii)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _sourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
        name = "CyronorView_" + sourceId;
        _surfaceMarker = gameObject.AddComponent<CyronorRenderSurface>();
        _surfaceMarker.PortalId = sourceId;
        SetShape(localCenter, radii);
    }

    /// <summary>
    /// The local pose is reset on every call, even when the radii are unchanged and no mesh is
    /// rebuilt.
    /// </summary>
    internal void SetShape(Vector3 localCenter, float[] radii)
    {
        transform.localPosition = localCenter;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;

        // A rebuild is skipped only when meshes already exist and every radius matches within
        // tolerance.
        if (_maskMesh != null && SameRadii(radii))
        {
            return;
        }

        _radii = ValheimPortalGeometry.Expand(radii, RenderMargin);
        _maxRadius = 0f;
        foreach (float radius in _radii)
        {
            _maxRadius = Mathf.Max(_maxRadius, radius);
        }
        // Old meshes are destroyed before replacement, so a shape change does not leak mesh
        // objects.
        if (_maskMesh != null)
        {
            Destroy(_maskMesh);
        }
        if (_surfaceMesh != null)
        {
            Destroy(_surfaceMesh);
        }
        _maskMesh = CreatePrismMesh(_radii);
        _surfaceMesh = CreateSurfaceMesh(_radii, out _surfaceVertices);
        _glass?.Destroy();
        _glass = new CyronorGlassEdge(_radii);
        _surfaceUv = new Vector2[_surfaceVertices.Length];
        // Ceiling division ensures the last partial stride still contributes a point.
        _outline = new Vector3[(_radii.Length + OutlineStride - 1) / OutlineStride];
        for (int index = 0; index < _outline.Length; index++)
        {
            int sample = index * OutlineStride;
            // The angle uses the sample's own ray index, so every outline point sits exactly on a
            // vertex of the mask collar.
            float angle = Mathf.PI * 2f * sample / _radii.Length;
            _outline[index] = new Vector3(
                Mathf.Cos(angle) * _radii[sample],
                Mathf.Sin(angle) * _radii[sample],
                0f);
        }
        if (_surfaceMarker != null)
        {
            _surfaceMarker.OpeningMesh = _surfaceMesh;
        }
        // The fill mesh is rebuilt only if one already exists; otherwise EnsureFill creates it
        // later from the current radii.
        if (_fillMesh != null)
        {
            Destroy(_fillMesh);
            _fillMesh = CreateFillMesh(_radii);
            if (_fill != null)
            {
                _fill.GetComponent<MeshFilter>().sharedMesh = _fillMesh;
            }
        }
    }

    /// <summary>
    /// Runs in three stages: tinting the fill for time of day and fog, repainting the impression on
    /// its timer, and a fill decision throttled to four times a second unless the sealed state
    /// changes.
    /// </summary>
    private void Update()
    {
        // Metamaterial night glow: the collar is visibly threshold-lit after dark,
        // pulsing with a slow per-portal phase so an array of portals does not breathe
        // in unison.
        if (_fillShown && _fillMaterial != null)
        {
            // Dawn and dusk count for 0.4 of night: with a night weight of 0 and a morning weight
            // of 0.5, night = 0.2.
            float night = Mathf.Clamp01(ValheimRemoteEnvironment.NightWeight +
                0.4f * (ValheimRemoteEnvironment.MorningWeight + ValheimRemoteEnvironment.EveningWeight));
            // Blends the configured day and night glow, then swings it by ±14% with a sine whose
            // phase is offset per portal by its id hash.
            float glow = Mathf.Lerp(PortalManagerConfig.ImpressionGlowDay.Value, PortalManagerConfig.ImpressionGlowNight.Value, night) *
                         (1f + GlowPulse * Mathf.Sin((Time.time * 1.1f) + (_sourceId.GetHashCode() * 0.001f)));
            // Fog dims the fill from the observer's distance to the portal.
            Camera? observer = Utils.GetMainCamera();
            // Fog transmittance becomes the fill's alpha; with no main camera the fill stays fully
            // opaque.
            float transmittance = observer == null
                ? 1f
                : CyronorFogVeil.Transmittance(RenderSettings.fogDensity, Vector3.Distance(observer.transform.position, transform.position));
            _fillMaterial.color = new Color(glow * FillGlowTint.r, glow * FillGlowTint.g, glow * FillGlowTint.b, transmittance);
        }

        // Keep the texture's *places* current: surface currents scroll and glints
        // blink over time, not only when the portal re-randomises.
        if (_fillShown && Time.time >= _nextImpressionPaint)
        {
            PaintImpression();
        }
        // The sealed check runs every frame, outside the throttle, so crossing to a sealed side
        // reacts at once.
        Camera? observingCamera = Utils.GetMainCamera();
        bool sealedNow = _manager != null && observingCamera != null &&
                         _manager.IsSideSealed(_sourceId, observingCamera.transform.position);
        if (sealedNow != _sealedHere)
        {
            _sealedHere = sealedNow;
            _nextFillCheck = 0f;
        }
        if (Time.time < _nextFillCheck)
        {
            return;
        }
        // Fill decisions run at most every 0.25 s of game time.
        _nextFillCheck = Time.time + 0.25f;

        // The destination's fog drives the mist, so the fill must notice fog changes
        // of the far world while the player stands still on this side.
        if (_manager != null && _manager.TryGetLinkedPair(_sourceId, out _, out var destination))
        {
            _farFogDensity = ValheimRemoteEnvironment.GetFogDensity(ValheimPortalMath.ToUnity(destination.Pose.Position));
        }

        // An unlinked view never wants the fill, so it is hidden.
        bool wanted = false;
        if (_manager != null && _manager.IsLinked(_sourceId))
        {
            if (!_manager.RendersView(_sourceId) || _sealedHere)
            {
                // An inactive pair, or the observer stands on a sealed side:
                // the impression replaces the view.
                wanted = true;
            }
            else
            {
                Camera? observer = Utils.GetMainCamera();
                if (observer != null)
                {
                    // Hysteresis keeps the switch from flickering at its own edge.
                    float distance = _manager.Configuration.MaxPortalViewDistance - (_fillShown ? FillDistanceHysteresis : 0f);
                    // For example, with a maximum view distance of 60, the fill appears beyond 60
                    // and disappears only when the observer comes closer than 52.
                    wanted = Vector3.Distance(observer.transform.position, transform.position) > distance;
                }
            }
        }
        // An unchanged decision leaves the renderer's enabled state as it was.
        if (wanted == _fillShown)
        {
            return;
        }
        _fillShown = wanted;
        if (wanted)
        {
            // If EnsureFill finds no shader, _fill and _impression stay null; PaintImpression then
            // returns early, and _fillShown stays true without anything being drawn.
            EnsureFill();
            PaintImpression();
        }
        if (_fill != null)
        {
            // Suppression overrides a wanted fill but does not change _fillShown.
            _fill.enabled = wanted && !_impressionSuppressed;
        }
    }

    /// <summary>
    /// Suppression path for the glassless replica and the far cap ring. While
    /// suppressed, the impression stays hidden even when it would be shown.
    /// </summary>
    internal void SetImpressionSuppressed(bool suppressed)
    {
        // A repeated value returns early, so callers may set it every frame.
        if (_impressionSuppressed == suppressed)
        {
            return;
        }
        _impressionSuppressed = suppressed;
        if (_fill != null)
        {
            _fill.enabled = _fillShown && !suppressed;
        }
    }

    private void PaintImpression()
    {
        // The timer is advanced before the early return, so an impression that cannot be painted
        // is retried only after five seconds.
        _nextImpressionPaint = Time.time + ImpressionRepaintSeconds;
        if (_impression == null || _manager == null || !_manager.TryGetLinkedPair(_sourceId, out _, out var partner))
        {
            return;
        }
        // Paints from the partner portal's world position, seeded by the partner's id hash.
        CyronorImpression.Paint(_impression, ValheimPortalMath.ToUnity(partner.Pose.Position), partner.Id.GetHashCode());
    }

    private void EnsureFill()
    {
        if (_fill != null)
        {
            return;
        }

        // A failed lookup leaves the cache null, so each later call searches again.
        _fillShader ??= Shader.Find("UI/Default");
        if (_fillShader == null)
        {
            return;
        }
        _impression = CyronorImpression.Create("CyronorImpression_" + _sourceId);
        _fillMaterial = new Material(_fillShader)
        {
            name = "CyronorFill",
            hideFlags = HideFlags.HideAndDontSave
        };
        _fillMaterial.mainTexture = _impression;
        // Makes the UI shader depth-test against the scene, so geometry in front of the portal
        // hides the fill.
        _fillMaterial.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
        if (_fillMesh is null)
        {
            _fillMesh = CreateFillMesh(_radii);
        }

        var holder = new GameObject("CyronorFill");
        // The holder is parented with its local pose kept, so the fill lies in the aperture plane
        // at the view's origin.
        holder.transform.SetParent(transform, worldPositionStays: false);
        holder.AddComponent<MeshFilter>().sharedMesh = _fillMesh;
        _fill = holder.AddComponent<MeshRenderer>();
        _fill.sharedMaterial = _fillMaterial;
        _fill.shadowCastingMode = ShadowCastingMode.Off;
        _fill.receiveShadows = false;
        // Starts disabled; Update enables it when the fill is wanted and not suppressed.
        _fill.enabled = false;
    }

    /// <summary>
    /// Four radial rings in the aperture plane, fading from the centre colour to the
    /// rim colour, with texture coordinates spanning the opening's extent.
    /// </summary>
    private static Mesh CreateFillMesh(float[] radii)
    {
        // The extents start at 0.01, so a degenerate opening does not divide by zero in the UV
        // mapping below.
        int rays = radii.Length;
        float maxX = 0.01f;
        float maxY = 0.01f;
        for (int ray = 0; ray < rays; ray++)
        {
            float angle = Mathf.PI * 2f * ray / rays;
            maxX = Mathf.Max(maxX, Mathf.Abs(Mathf.Cos(angle) * radii[ray]));
            maxY = Mathf.Max(maxY, Mathf.Abs(Mathf.Sin(angle) * radii[ray]));
        }

        // One centre vertex plus four rings of one vertex per ray.
        var vertices = new Vector3[1 + (rays * 4)];
        var colors = new Color[vertices.Length];
        var uv = new Vector2[vertices.Length];
        vertices[0] = Vector3.zero;
        colors[0] = FillCenter;
        uv[0] = new Vector2(0.5f, 0.5f);
        for (int ring = 0; ring < 4; ring++)
        {
            float scale = (ring + 1) / 4f;
            // Squaring and smoothing hold the centre colour across most of the disc: ring 0 (scale
            // 0.25) gets a weight of about 0.011, and ring 3 gets exactly the rim colour.
            Color color = Color.Lerp(FillCenter, FillRim, Mathf.SmoothStep(0f, 1f, scale * scale));
            for (int ray = 0; ray < rays; ray++)
            {
                float angle = Mathf.PI * 2f * ray / rays;
                var vertex = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (radii[ray] * scale);
                vertices[1 + (ring * rays) + ray] = vertex;
                colors[1 + (ring * rays) + ray] = color;
                // Each axis maps its own extent to 0 to 1, so the texture stretches to the
                // opening's bounding box: with maxX = 2, a vertex at x = 2 gets u = 1.
                uv[1 + (ring * rays) + ray] = new Vector2(vertex.x / (2f * maxX) + 0.5f, vertex.y / (2f * maxY) + 0.5f);
            }
        }

        // One fan triangle per ray, plus two triangles per ray in each of the three bands between
        // rings.
        var triangles = new int[(rays * 3) + (3 * rays * 6)];
        int t = 0;
        for (int ray = 0; ray < rays; ray++)
        {
            // The centre fan joins each ray of the innermost ring to the next one, wrapping the
            // last ray to the first.
            triangles[t++] = 0;
            triangles[t++] = 1 + ray;
            triangles[t++] = 1 + ((ray + 1) % rays);
        }
        for (int ring = 1; ring < 4; ring++)
        {
            int inner = 1 + ((ring - 1) * rays);
            int outer = 1 + (ring * rays);
            for (int ray = 0; ray < rays; ray++)
            {
                int next = (ray + 1) % rays;
                // Each band quad between adjacent rays splits into two triangles with the same
                // winding as the fan.
                triangles[t++] = inner + ray;
                triangles[t++] = outer + ray;
                triangles[t++] = outer + next;
                triangles[t++] = inner + ray;
                triangles[t++] = outer + next;
                triangles[t++] = inner + next;
            }
        }

        var mesh = new Mesh { name = "CyronorFill", vertices = vertices, colors = colors, uv = uv, triangles = triangles };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A stored radius counts as matching when it equals the incoming radius plus RenderMargin
    /// within 0.005: an input of 1.0 matches a stored 1.04.
    /// </summary>
    private bool SameRadii(float[] radii)
    {
        if (radii.Length != _radii.Length)
        {
            return false;
        }
        for (int index = 0; index < radii.Length; index++)
        {
            if (Mathf.Abs(radii[index] + RenderMargin - _radii[index]) > 0.005f)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// An axis-aligned cube of side 2·maxRadius + 0.5, centred on the portal, encloses the opening
    /// whatever its rotation.
    /// </summary>
    public Bounds WorldBounds => new(transform.position, Vector3.one * ((_maxRadius * 2f) + 0.5f));

    /// <summary>
    /// Projects the opening outline into the Observer's clip space.
    /// </summary>
    internal bool Evaluate(Camera observer, Plane[] frustum, Matrix4x4 projection, float maxDistance, float minScreenPixels)
    {
        // Returns false and leaves Metrics partly stale when the view has no mask or no linked
        // pair, is too far, or is outside the frustum; the cheap distance and bounds tests run
        // before any projection.
        if (_maskMesh == null || _manager == null || !_manager.TryGetLinkedPair(_sourceId, out var source, out var destination))
        {
            return false;
        }

        Vector3 observerPosition = observer.transform.position;
        Metrics.Distance = Vector3.Distance(observerPosition, transform.position);
        if (Metrics.Distance > maxDistance ||
            !GeometryUtility.TestPlanesAABB(frustum, WorldBounds))
        {
            return false;
        }
        Metrics.NearCamera = IsWithinNearReach(observer);
        Matrix4x4 view = observer.worldToCameraMatrix;
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        // Counts outline points nearer than the near plane; these cannot be projected reliably.
        int behind = 0;
        float nearClip = observer.nearClipPlane;
        foreach (var point in _outline)
        {
            Vector3 viewPoint = view.MultiplyPoint3x4(transform.TransformPoint(point));
            // Unity view space looks down negative z, so depth is the negated z coordinate.
            float depth = -viewPoint.z;
            if (depth < nearClip)
            {
                behind++;
                continue;
            }
            Vector4 clip = projection * new Vector4(viewPoint.x, viewPoint.y, viewPoint.z, 1f);
            var projected = new Vector2(clip.x / clip.w, clip.y / clip.w);
            min = Vector2.Min(min, projected);
            max = Vector2.Max(max, projected);
        }
        // With every point behind and the camera not near the plane, the portal cannot be seen.
        if (behind == _outline.Length && !Metrics.NearCamera)
        {
            return false;
        }
        // Any clipped point makes the projected rectangle unreliable, so the whole screen is used
        // and the view is treated as near.
        if (behind > 0 || Metrics.NearCamera)
        {
            min = new Vector2(-1f, -1f);
            max = new Vector2(1f, 1f);
            Metrics.NearCamera = true;
        }
        // Rejects a rectangle lying entirely off one screen edge.
        if (max.x <= -1f || max.y <= -1f || min.x >= 1f || min.y >= 1f)
        {
            return false;
        }

        // Half of the larger extent in device coordinates: a rectangle from -0.5 to 0.5 gives 0.5,
        // the full screen gives 1, and the value is capped at 2.
        Metrics.Coverage = Mathf.Min(2f, Mathf.Max(max.x - min.x, max.y - min.y) * 0.5f);
        // Converts the half-extent to pixels: a width of 0.2 on a 1920-pixel screen gives a radius
        // of 192.
        float pixelRadius = Mathf.Max((max.x - min.x) * 0.5f * observer.pixelWidth, (max.y - min.y) * 0.5f * observer.pixelHeight);
        Metrics.BelowMinimumSize = pixelRadius < minScreenPixels && !Metrics.NearCamera;
        // Clamped to the screen, because Render sizes and crops its texture from this rectangle.
        Metrics.RectMin = Vector2.Max(min, new Vector2(-1f, -1f));
        Metrics.RectMax = Vector2.Min(max, new Vector2(1f, 1f));
        LastVisibleFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// The camera counts as near when it lies within 1.5 near-corner distances of the plane and
    /// laterally within the opening's radius plus one corner distance.
    /// </summary>
    private bool IsWithinNearReach(Camera observer)
    {
        Vector3 local = transform.InverseTransformPoint(observer.transform.position);
        float corner = NearCornerDistance(observer);
        float lateral = new Vector2(local.x, local.y).magnitude;
        return Mathf.Abs(local.z) < corner * 1.5f && lateral < _maxRadius + corner;
    }

    /// <summary>
    /// Distance from the camera to a corner of its near plane. With near 0.1, a field of view of
    /// 60° and an aspect of 16:9, the half-height is 0.0577, the half-width is 0.1026, and the
    /// result is about 0.154.
    /// </summary>
    private static float NearCornerDistance(Camera observer)
    {
        float near = observer.nearClipPlane;
        float halfHeight = near * Mathf.Tan(observer.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float halfWidth = halfHeight * observer.aspect;
        return Mathf.Sqrt((halfWidth * halfWidth) + (halfHeight * halfHeight) + (near * near));
    }

    internal void UpdateMaskMatrix(Camera observer)
    {
        // Oblique clipping must not place the near plane in front of the observer.
        // When the camera is essentially inside the aperture, a small clamped margin
        // gives Unity a valid projection while preserving visibility around the point.
        Vector3 local = transform.InverseTransformPoint(observer.transform.position);
        float corner = NearCornerDistance(observer);
        float lateral = new Vector2(local.x, local.y).magnitude;
        // Uses the same near-reach test as IsWithinNearReach. Near the aperture, the prism gets
        // enough depth to contain the near plane; otherwise it stays 0.001 deep.
        float distance = Mathf.Abs(local.z) < corner * 1.5f && lateral < _maxRadius + corner
            ? corner + MinObliqueDistance
            : 0.001f;
        // The prism's rear cap lies at local z = -1, so scaling z by this sign extends it away
        // from the observer's side.
        float side = local.z >= 0f ? 1f : -1f;
        MaskMatrix = transform.localToWorldMatrix *
                     Matrix4x4.Scale(new Vector3(1f, 1f, side * distance));
    }

    /// <summary>
    /// Renders from the Observer's pose carried through the portal pair into a
    /// cropped render texture, without changing the player.
    /// </summary>
    internal bool Render(Camera observer, CyronorRenderManager renderer, Camera camera, Matrix4x4 fullProjection)
    {
        // Returns false without touching the camera when the pair is unlinked; otherwise the
        // outcome depends on texture acquisition and on the render itself.
        if (_manager == null || !_manager.TryGetLinkedPair(_sourceId, out var source, out var destination))
        {
            return false;
        }

        // Pixel size of the screen rectangle chosen by Evaluate.
        var size = new Vector2(
            (Metrics.RectMax.x - Metrics.RectMin.x) * 0.5f * observer.pixelWidth,
            (Metrics.RectMax.y - Metrics.RectMin.y) * 0.5f * observer.pixelHeight);
        // Scale is floored at 0.05 and capped so that neither side exceeds 4096: a 2000×1000
        // rectangle at scale 3 is capped to 2.048.
        float scale = Mathf.Max(0.05f, Schedule.ResolutionScale);
        scale = Mathf.Min(scale, 4096f / Mathf.Max(1f, size.x),
            4096f / Mathf.Max(1f, size.y));
        int width = PortalViewScheduler.QuantizeTextureSize(size.x * scale, 32, 32, 4096);
        int height = PortalViewScheduler.QuantizeTextureSize(size.y * scale, 32, 32, 4096);
        Vector2 center = (Metrics.RectMin + Metrics.RectMax) * 0.5f;
        // Derived back from the quantised pixel size, so the crop matches the texture's real
        // dimensions in device coordinates.
        var halfTexture = new Vector2(width / scale / observer.pixelWidth, height / scale / observer.pixelHeight);
        RenderTexture texture = renderer.AcquireTexture(width, height, observer.allowHDR);
        if (texture == null)
        {
            return false;
        }

        // Both position and rotation of the observer are carried through the source-to-destination
        // transform.
        PortalTransform sourceToDestination = source.GetTransformToPair();
        Quaternion rotation = ValheimPortalMath.ToUnity(sourceToDestination.Rotation);
        Vector3 position = ValheimPortalMath.TransformPoint(sourceToDestination, observer.transform.position);
        Quaternion cameraRotation = rotation * observer.transform.rotation;
        Matrix4x4 cropped = Crop(fullProjection, center, halfTexture);

        // Copies every observer setting first, then overrides only what a remote render needs.
        camera.CopyFrom(observer);
        camera.enabled = false;
        camera.targetTexture = texture;
        camera.useOcclusionCulling = false;
        camera.allowMSAA = false;
        camera.depthTextureMode &= ~DepthTextureMode.MotionVectors;
        camera.transform.SetPositionAndRotation(position, cameraRotation);
        // The matrices are reset, so they are recomputed from the new pose before the cropped
        // projection is assigned.
        camera.ResetWorldToCameraMatrix();
        camera.ResetCullingMatrix();
        camera.ResetProjectionMatrix();
        camera.fieldOfView = observer.fieldOfView;
        camera.aspect = observer.aspect;
        camera.projectionMatrix = cropped;
        camera.cullingMatrix = cropped * camera.worldToCameraMatrix;
        // Captured before the oblique clip changes the projection, so reprojection uses the plain
        // cropped projection.
        Matrix4x4 textureViewProjection = cropped * camera.worldToCameraMatrix;

        PortalPose destinationPose = destination.Pose;
        Vector3 destinationPoint = ValheimPortalMath.ToUnity(destinationPose.Position);
        // The destination's local +Z axis in world space serves as the plate normal for the clip.
        Vector3 destinationNormal = ValheimPortalMath.ToUnity(
            destinationPose.ToWorldDirection(Solvalia.Mathematics.Vector3.UnitZ));
        // Remove visibility behind the destination plate.
        ApplyDestinationClip(camera, destinationPoint, destinationNormal);

        // Portal ids are tagged on the render camera only for this render and cleared in the
        // finally block.
        CyronorRenderCamera? renderCamera = camera.GetComponent<CyronorRenderCamera>();
        if (renderCamera != null)
        {
            renderCamera.SourcePortalId = source.Id;
            renderCamera.DestinationPortalId = destination.Id;
        }

        bool rendered = false;
        // Every BeginRemoteRender is paired with EndRemoteRender in the finally block, even when
        // rendering throws.
        renderer.BeginRemoteRender(source, destination);
        try
        {
            CameraClearFlags requestedClear = observer.clearFlags;
            // Applies only when the observer does not clear on its own: Depth is used if the sky
            // was drawn into the texture, otherwise Skybox.
            if (requestedClear == CameraClearFlags.Depth || requestedClear == CameraClearFlags.Nothing)
            {
                camera.clearFlags = renderer.RenderSky(texture, observer, rotation,
                    (Metrics.RectMin + Metrics.RectMax) * 0.5f, halfTexture)
                    ? CameraClearFlags.Depth
                    : CameraClearFlags.Skybox;
            }
            renderer.RenderIsolated(camera);
            rendered = true;
        }
        catch (Exception exception)
        {
            if (!_renderFailureLogged)
            {
                _renderFailureLogged = true;
                _manager.LogRenderFailure(_sourceId, exception);
            }
        }
        finally
        {
            renderer.EndRemoteRender();
            camera.targetTexture = null;
            if (renderCamera != null)
            {
                renderCamera.SourcePortalId = string.Empty;
                renderCamera.DestinationPortalId = string.Empty;
            }
        }
        // On failure, the new texture is returned and the previous texture and projection stay in
        // place.
        if (!rendered)
        {
            renderer.ReleaseTexture(texture);
            return false;
        }
        // The previous texture is released only after a successful render replaces it.
        ReleaseTexture(renderer);
        _texture = texture;
        TextureViewProjection = textureViewProjection;
        TextureCenter = center;
        TextureHalfSize = halfTexture;
        LastRenderedFrame = Time.frameCount;
        _manager.LogRenderActive(_sourceId, destination.Id, width, height);
        return true;
    }

    /// <summary>
    /// Re-projects the surface vertices through the portal pair into the last
    /// rendered texture and stores the result as the surface mesh's UVs.
    /// </summary>
    internal bool UpdateReprojection()
    {
        // Fails without changing UVs when there is no surface, no texture or no linked pair.
        if (_surfaceMesh == null || _texture == null || _manager == null)
        {
            return false;
        }
        if (!_manager.TryGetLinkedPair(_sourceId, out var source, out var destination))
        {
            return false;
        }
        var sourceToDestination = source.GetTransformToPair();
        Matrix4x4 localToWorld = transform.localToWorldMatrix;
        Matrix4x4 textureProjection = TextureViewProjection;
        for (int index = 0; index < _surfaceVertices.Length; index++)
        {
            Vector3 world = localToWorld.MultiplyPoint3x4(_surfaceVertices[index]);
            Vector3 remote = ValheimPortalMath.TransformPoint(sourceToDestination, world);
            Vector4 clip = textureProjection * new Vector4(remote.x, remote.y, remote.z, 1f);
            // Clamping w avoids division by zero and sign flips for vertices at or behind the
            // remote camera.
            float w = Mathf.Max(0.00001f, clip.w);
            // Maps device coordinates to UVs: an x of -1 gives u = 0 and an x of 1 gives u = 1.
            _surfaceUv[index] = new Vector2(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f);
        }
        _surfaceMesh.uv = _surfaceUv;
        return true;
    }

    /// <summary>
    /// Returns no glass edge while near the camera, or when the edge's own update reports nothing
    /// to draw.
    /// </summary>
    internal CyronorGlassEdge? UpdateGlassEdge(Camera observer, float refraction, float highlight)
    {
        if (_glass == null || Metrics.NearCamera)
        {
            return null;
        }
        return !_glass.Update(transform, observer, refraction, highlight) ? null : _glass;
    }

    internal void ReleaseTexture(CyronorRenderManager renderer)
    {
        if (_texture == null)
        {
            return;
        }
        renderer.ReleaseTexture(_texture);
        _texture = null;
        // Marks the view as holding no texture.
        LastRenderedFrame = -1;
    }

    /// <summary>
    /// Rescales so that the sub-rectangle becomes the full device range. With a centre of 0.5 and a
    /// half-size of 0.25, x = 0.25 maps to -1 and x = 0.75 maps to 1.
    /// </summary>
    internal static Matrix4x4 Crop(Matrix4x4 projection, Vector2 center, Vector2 half)
    {
        var bias = Matrix4x4.identity;
        bias.m00 = 1f / half.x;
        bias.m03 = -center.x / half.x;
        bias.m11 = 1f / half.y;
        bias.m13 = -center.y / half.y;
        return bias * projection;
    }

    /// <summary>
    /// The camera is already transformed into the destination frame. The clip discards
    /// the far side of the portal plane unless the camera is too close to that plane.
    /// </summary>
    internal static void ApplyDestinationClip(Camera camera, Vector3 planePoint, Vector3 planeNormal)
    {
        // Signed distance of the camera from the destination plate along its normal.
        float distance = Vector3.Dot(planeNormal, camera.transform.position - planePoint);
        const float ObliqueMargin = 0.05f;
        // Within max(0.05, near clip) of the plate, no oblique clip is applied, and the projection
        // stays as assigned.
        if (Mathf.Abs(distance) < Mathf.Max(ObliqueMargin, camera.nearClipPlane))
        {
            return;
        }

        // The normal is turned away from the camera, so content beyond the plate is kept.
        Vector3 viewNormal = distance > 0f ? -planeNormal : planeNormal;
        Vector3 offsetClipPoint = planePoint - (viewNormal * ClipPlaneOffset);
        Vector3 viewPoint = camera.worldToCameraMatrix.MultiplyPoint(offsetClipPoint);
        Vector3 normal = camera.worldToCameraMatrix.MultiplyVector(viewNormal).normalized;
        // Plane in view space as (n, -dot(p, n)), the form CalculateObliqueMatrix takes.
        Vector4 clipPlaneView = new Vector4(
            normal.x,
            normal.y,
            normal.z,
            -Vector3.Dot(viewPoint, normal));
        camera.projectionMatrix = camera.CalculateObliqueMatrix(clipPlaneView);
    }

    /// <summary>
    /// A watertight thin prism: front cap, rear cap, and one side quad per ray, all
    /// double-sided for the stencil write pass.
    /// </summary>
    private static Mesh CreatePrismMesh(float[] radii)
    {
        // Layout: vertex 0 is the front centre, vertex 1 the rear centre at z = -1, then the front
        // ring, then the rear ring, with twelve indices per ray. MaskMatrix scales the unit depth.
        int rays = radii.Length;
        var vertices = new Vector3[2 + (rays * 2)];
        vertices[0] = Vector3.zero;
        vertices[1] = new Vector3(0f, 0f, -1f);
        for (int ray = 0; ray < rays; ray++)
        {
            float angle = Mathf.PI * 2f * ray / rays;
            var point = new Vector3(Mathf.Cos(angle) * radii[ray], Mathf.Sin(angle) * radii[ray], 0f);
            vertices[2 + ray] = point;
            vertices[2 + rays + ray] = point + new Vector3(0f, 0f, -1f);
        }

        var triangles = new int[rays * 12];
        int t = 0;
        for (int ray = 0; ray < rays; ray++)
        {
            int next = (ray + 1) % rays;
            int a = 2 + ray;
            int b = 2 + next;
            int c = 2 + rays + ray;
            int d = 2 + rays + next;
            triangles[t++] = 0; triangles[t++] = a; triangles[t++] = b; // visible cap
            triangles[t++] = 1; triangles[t++] = d; triangles[t++] = c; // rear cap
            triangles[t++] = a; triangles[t++] = c; triangles[t++] = d; // side
            triangles[t++] = a; triangles[t++] = d; triangles[t++] = b; // opposite side
        }

        return BuildMesh("CyronorMask", vertices, triangles);
    }

    /// <summary>
    /// The visible half of the prism, densely ruled radially. Ray lines converge to
    /// the exact collar vertices, so its projected silhouette is the same opening
    /// outline as <see cref="CreatePrismMesh"/>'s collar.
    /// </summary>
    private static Mesh CreateSurfaceMesh(float[] radii, out Vector3[] vertices)
    {
        // Same fan-and-band layout as the fill mesh with SurfaceRings rings; the outermost ring at
        // scale 1 coincides with the prism's front ring.
        int rays = radii.Length;
        vertices = new Vector3[1 + (rays * SurfaceRings)];
        vertices[0] = Vector3.zero;
        for (int ring = 0; ring < SurfaceRings; ring++)
        {
            float scale = (ring + 1) / (float)SurfaceRings;
            for (int ray = 0; ray < rays; ray++)
            {
                float angle = Mathf.PI * 2f * ray / rays;
                vertices[1 + (ring * rays) + ray] = new Vector3(
                    Mathf.Cos(angle),
                    Mathf.Sin(angle),
                    0f) * (radii[ray] * scale);
            }
        }

        var triangles = new int[(rays * 3) + (3 * rays * 6)];
        int t = 0;
        for (int ray = 0; ray < rays; ray++)
        {
            triangles[t++] = 0;
            triangles[t++] = 1 + ray;
            triangles[t++] = 1 + ((ray + 1) % rays);
        }
        for (int ring = 1; ring < SurfaceRings; ring++)
        {
            int inner = 1 + ((ring - 1) * rays);
            int outer = 1 + (ring * rays);
            for (int ray = 0; ray < rays; ray++)
            {
                int next = (ray + 1) % rays;
                triangles[t++] = inner + ray;
                triangles[t++] = outer + ray;
                triangles[t++] = outer + next;
                triangles[t++] = inner + ray;
                triangles[t++] = outer + next;
                triangles[t++] = inner + next;
            }
        }

        var mesh = BuildMesh("SolvaliaSurface", vertices, triangles);
        // Marked dynamic because UpdateReprojection rewrites the UVs each time it succeeds.
        mesh.MarkDynamic();
        return mesh;
    }

    private static Mesh BuildMesh(string name, Vector3[] vertices, int[] triangles)
    {
        // Every vertex is opaque white, and the UVs start at zero until reprojection fills them.
        var colors = new Color32[vertices.Length];
        for (int index = 0; index < colors.Length; index++)
        {
            colors[index] = new Color32(255, 255, 255, 255);
        }
        var mesh = new Mesh
        {
            name = name,
            vertices = vertices,
            colors32 = colors,
            uv = new Vector2[vertices.Length],
            triangles = triangles
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    private void OnDestroy()
    {
        // Without the render manager, the held texture is released directly as a temporary render
        // texture.
        CyronorRenderManager? renderer = SolvaliaPlugin.Renderer;
        if (renderer != null)
        {
            ReleaseTexture(renderer);
        }
        else if (_texture != null)
        {
            RenderTexture.ReleaseTemporary(_texture);
        }
        _texture = null;
        if (_maskMesh != null)
        {
            Destroy(_maskMesh);
        }
        if (_surfaceMesh != null)
        {
            Destroy(_surfaceMesh);
        }
        _glass?.Destroy();
        if (_fillMesh != null)
        {
            Destroy(_fillMesh);
        }
        if (_fillMaterial != null)
        {
            Destroy(_fillMaterial);
        }
        if (_impression != null)
        {
            Destroy(_impression);
        }
    }
}

/// <summary>What a view measured of itself this frame, for selection and scheduling.</summary>
internal struct PortalViewMetrics
{
    /// <summary>
    /// Distance is measured in world units from the observer to the portal centre; Coverage ranges
    /// from 0 to 2; RectMin and RectMax are screen-clamped device coordinates.
    /// </summary>
    public float Distance;
    public bool NearCamera;
    public float Coverage;
    public bool BelowMinimumSize;
    public Vector2 RectMin;
    public Vector2 RectMax;
}

