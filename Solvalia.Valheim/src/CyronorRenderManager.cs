/*
 * Composites rendered portal views onto the gameplay camera through one command buffer. In the
 * observer's pre-cull callback it evaluates each non-null view, orders the candidates, renders up
 * to a clamped budget of them with pooled hidden cameras, and keeps recently rendered textures for
 * the rest. The pre-render callback then rebuilds the buffer, which stencils or reprojects each
 * texture, adds fog, optional depth and glass edges. Proxy moves of straddling travellers are
 * undone after the camera renders and again before each Update and FixedUpdate. Materials and the
 * quad are built on first use and destroyed only in OnDestroy.
 */
using System;
using System.Collections.Generic;
using Solvalia.Configuration;
using Solvalia.Core;
using Solvalia.Rendering;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Solvalia.Valheim;

public sealed class CyronorRenderManager : MonoBehaviour
{
    /// <summary>
    /// Used as the stencil reference and as both the read and write mask of every stencil material,
    /// so portal masking touches only this one bit and leaves other stencil bits alone.
    /// </summary>
    private const int StencilBit = 8;
    /// <summary>
    /// Lower bound on how many frames an older texture may still be composited when it is not
    /// rendered again; the real window is the larger of this and twice the view's frame interval.
    /// </summary>
    private const int MaxStaleFrames = 8;
    /// <summary>
    /// A view that fails evaluation gives back its texture once more than this many frames have
    /// passed since it was last visible.
    /// </summary>
    private const int ReleaseAfterInvisibleFrames = 30;
    /// <summary>
    /// Buffer name searched for in EnsureCommandBufferOrder; the composite buffer is kept directly
    /// in front of a buffer with this name.
    /// </summary>
    private const string PostProcessingBufferName = "Post-processing";

    private CyronorManager? _manager;
    private Camera? _attached;
    /// <summary>
    /// Compared with StageEvent in Attach, so a change of the configured stage moves the buffer to
    /// the new event.
    /// </summary>
    private CameraEvent _attachedEvent;
    private CommandBuffer? _buffer;
    private Mesh? _quad;
    private Material? _clearMaterial;
    private Material? _maskMaterial;
    private Material? _compositeMaterial;
    private Material? _surfaceMaterial;
    private Material? _depthMaterial;
    private Material? _fogMaterial;
    internal static readonly bool GlassEdgeReady = false;
    private Material? _glassLensMaterial;
    private Material? _glassHighlightMaterial;
    private Material? _glassAlphaMaterial;
    private RenderTexture? _glassFrame;
    private readonly List<CyronorGlassEdge> _glassEdges = new();
    private bool _depthShaderMissingLogged;
    /// <summary>
    /// True while portal cameras render inside OnPreCullCamera; all three camera callbacks return
    /// early while it is set, so nested renders do not recurse or rebuild the composite.
    /// </summary>
    private bool _rendering;
    private bool _unavailableLogged;
    private bool _noStencilLogged;

    private readonly List<CyronorView> _candidates = new();
    /// <summary>
    /// Views to draw this frame. Real is true only for views rendered this frame, which may use the
    /// stencil path; false marks reuse of an older texture through surface reprojection.
    /// </summary>
    private readonly List<(CyronorView View, bool Real)> _composites = new();
    /// <summary>
    /// Pooled by composite index and only ever grown, so slot i belongs to the i-th composite of
    /// the current frame.
    /// </summary>
    private readonly List<MaterialPropertyBlock> _blocks = new();
    private readonly List<MaterialPropertyBlock> _fogBlocks = new();
    private readonly List<CyronorView> _allViews = new();
    /// <summary>
    /// Scratch array for the rate budgeting step; it is replaced by one twice the candidate count
    /// when too small, so it is not reallocated every frame.
    /// </summary>
    private PortalViewSchedule[] _schedules = new PortalViewSchedule[8];
    private readonly List<Camera> _portalCameras = new();
    private Camera? _skyCamera;
    private readonly CyronorProxySet _remoteProxies = new();
    /// <summary>
    /// Only renderers that were visible before are recorded here, so EndRemoteRender turns back on
    /// just what HideExitFrame turned off.
    /// </summary>
    private readonly List<Renderer> _hiddenExitRenderers = new();
    private readonly CyronorProxySet _mainProxies = new();
    /// <summary>
    /// Incremented per successful AcquireTexture and decremented per non-null ReleaseTexture.
    /// </summary>
    private int _outstandingTextures;

    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    internal void Initialize(CyronorManager manager)
    {
        _manager = manager;
    }

    internal int OutstandingTextures => _outstandingTextures;

    /// <summary>
    /// These events fire for every camera in the scene, so each handler filters for the attached
    /// observer itself.
    /// </summary>
    private void OnEnable()
    {
        Camera.onPreCull += OnPreCullCamera;
        Camera.onPreRender += OnPreRenderCamera;
        Camera.onPostRender += OnPostRenderCamera;
    }

    /// <summary>
    /// Besides unsubscribing, detaching and restoring proxies keeps no buffer on the camera and no
    /// transform moved while disabled.
    /// </summary>
    private void OnDisable()
    {
        Camera.onPreCull -= OnPreCullCamera;
        Camera.onPreRender -= OnPreRenderCamera;
        Camera.onPostRender -= OnPostRenderCamera;
        Detach();
        RestoreBeforeSimulation();
    }

    /// <summary>
    /// Falls back to Camera.main when Utils.GetMainCamera yields null or a destroyed camera.
    /// </summary>
    private static Camera? GetObserver()
    {
        Camera main = Utils.GetMainCamera();
        return main != null ? main : Camera.main;
    }

    private void OnPreCullCamera(Camera camera)
    {
        // Skips callbacks raised by nested portal renders and any that arrive before Initialize.
        if (_rendering || _manager == null)
        {
            return;
        }

        // Shutdown runs only while still attached, so a disabled setting costs one teardown and
        // nothing afterwards.
        if (!SolvaliaPlugin.IsPortalRenderingEnabled)
        {
            if (_attached != null)
            {
                Shutdown();
            }

            return;
        }

        if (CyronorRendering.IsPortalCamera(camera))
        {
            return;
        }

        Camera? observer = GetObserver();
        if (camera != observer || observer == null)
        {
            return;
        }

        // If the shader is missing, nothing is attached this frame and the lookup is tried again
        // next frame; the failure is logged once.
        if (!EnsureResources())
        {
            return;
        }

        Attach(observer);
        // Cleared before rendering so the pre-render recording sees only this frame's list.
        _composites.Clear();
        Vector3? remoteCenter = _manager.GetPrimaryRemoteCenter(observer.transform.position);
        ValheimRemoteTerrain.SetRemoteCenter(remoteCenter);
        ValheimRemoteGrass.Center = remoteCenter;

        PortalConfiguration configuration = _manager.Configuration;
        Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(observer);
        // Used for evaluation and for view rendering; it is rebuilt from field of view, aspect and
        // clip planes, so any custom projection set on the observer is not reflected here.
        Matrix4x4 projection = Matrix4x4.Perspective(observer.fieldOfView, observer.aspect, observer.nearClipPlane, observer.farClipPlane);
        int frame = Time.frameCount;

        _candidates.Clear();
        _allViews.Clear();
        // The loop runs over this copy rather than the manager's collection while views render or
        // release textures.
        _allViews.AddRange(_manager.Views);
        foreach (CyronorView view in _allViews)
        {
            if (view == null)
            {
                continue;
            }

            // Evaluate is tried last, only for active, rendered and unsealed views; a passing view
            // then gets a schedule from its coverage, nearness and size.
            if (view.isActiveAndEnabled && _manager.RendersView(view.SourceId) &&
                !_manager.IsSideSealed(view.SourceId, observer.transform.position) &&
                view.Evaluate(observer, frustum, projection, configuration.MaxPortalViewDistance, configuration.MinPortalScreenPixels))
            {
                view.Schedule = PortalViewScheduler.Select(
                    view.Metrics.Coverage,
                    view.Metrics.NearCamera,
                    PortalManagerConfig.AdaptiveQuality.Value,
                    configuration.PortalRenderScale,
                    view.Metrics.BelowMinimumSize);
                _candidates.Add(view);
            }
            else if (view.Texture != null && frame - view.LastVisibleFrame > ReleaseAfterInvisibleFrames)
            {
                view.ReleaseTexture(this);
            }
        }

        // Near-camera views come first, then larger screen coverage; this order decides which
        // views get the render budget.
        _candidates.Sort(delegate (CyronorView left, CyronorView right)
        {
            if (left.Metrics.NearCamera != right.Metrics.NearCamera)
            {
                return left.Metrics.NearCamera ? -1 : 1;
            }

            return right.Metrics.Coverage.CompareTo(left.Metrics.Coverage);
        });

        // A limit of 0 renders no view this frame, so only retained older textures can be
        // composited.
        int renderLimit = Mathf.Clamp(configuration.MaxPortalRenderPassesPerFrame, 0, 16);
        // With 9 candidates and room for 8, a new array of 18 is made; old contents need not be
        // copied because every used slot is filled right after.
        if (_schedules.Length < _candidates.Count)
        {
            _schedules = new PortalViewSchedule[_candidates.Count * 2];
        }
        for (int i = 0; i < _candidates.Count; i++)
        {
            _schedules[i] = _candidates[i].Schedule;
        }
        // Schedules are copied out, adjusted as one set against the budget, and written back to
        // their views.
        PortalViewScheduler.RaiseRatesWithinBudget(_schedules, _candidates.Count, renderLimit);
        for (int i = 0; i < _candidates.Count; i++)
        {
            _candidates[i].Schedule = _schedules[i];
        }

        // All top-level views render through the same depth-0 camera, one after another.
        Camera portalCamera = GetPortalCamera(0);
        int rendered = 0;
        // The flag is reset in finally; an exception left it set would make every later camera
        // callback return early.
        _rendering = true;
        try
        {
            foreach (CyronorView view in _candidates)
            {
                // A view without a texture is always due; a due view that exceeds the budget or
                // whose Render fails falls to the reuse branch.
                bool renderDue = view.Texture == null || PortalViewScheduler.IsDue(frame, view.LastRenderedFrame, view.Schedule.FrameInterval);
                if (renderDue && rendered < renderLimit && view.Render(observer, this, portalCamera, projection))
                {
                    rendered++;
                    _composites.Add((view, true));
                }
                else
                {
                    // With a frame interval of 6, retention is max(8, 12) = 12, so a texture
                    // rendered at frame 100 may be reused up to frame 112. Near-camera views are
                    // never composited from an older texture.
                    int retention = Mathf.Max(MaxStaleFrames, view.Schedule.FrameInterval * 2);
                    if (view.Texture != null && !view.Metrics.NearCamera && frame - view.LastRenderedFrame <= retention)
                    {
                        _composites.Add((view, false));
                    }
                }
            }
        }
        finally
        {
            _rendering = false;
        }

        // Farthest first, so nearer openings are drawn later and end up on top.
        _composites.Sort(((CyronorView View, bool Real) left, (CyronorView View, bool Real) right)
            => right.View.Metrics.Distance.CompareTo(left.View.Metrics.Distance));

        // Remote renders point the terrain at their destination, so it is pointed back at the
        // observer once they are done.
        ValheimRemoteTerrain.ShowFor(observer.transform.position);

        // Proxies are moved after the portal renders and undone in OnPostRenderCamera, so only the
        // main camera's pass sees them.
        BeginMainCameraProxies(observer, frustum);
    }

    private void OnPreRenderCamera(Camera camera)
    {
        if (_rendering || camera != _attached || _buffer == null)
        {
            return;
        }

        // Ordering is checked every frame before recording, since other buffers may have been
        // added to the same event since the last frame.
        EnsureCommandBufferOrder(camera);
        RecordComposite(camera);
    }

    private void OnPostRenderCamera(Camera camera)
    {
        if (_rendering || camera != _attached)
        {
            return;
        }

        // Puts moved main-camera proxies back once the observer has finished drawing.
        _mainProxies.RestoreAll();
    }

    internal Camera GetPortalCamera(int depth)
    {
        // Creates cameras for every missing depth up to the requested one, and replaces any slot
        // whose camera was destroyed.
        while (_portalCameras.Count <= depth)
        {
            _portalCameras.Add(CreateCamera($"CyronorCamera_Depth{_portalCameras.Count}", _portalCameras.Count, false));
        }

        Camera? camera = _portalCameras[depth];
        if (camera == null)
        {
            _portalCameras[depth] = camera = CreateCamera($"CyronorCamera_Depth{depth}", depth, false);
        }

        return camera;
    }

    /// <summary>
    /// The camera is disabled so it renders only through explicit Render calls; registering it lets
    /// OnPreCullCamera recognise and skip it, and the marker carries depth and sky role.
    /// </summary>
    private Camera CreateCamera(string name, int depth, bool sky)
    {
        GameObject child = new GameObject(name);
        child.hideFlags = HideFlags.HideAndDontSave;
        child.transform.SetParent(transform, false);

        Camera camera = child.AddComponent<Camera>();
        camera.enabled = false;
        CyronorRenderCamera marker = child.AddComponent<CyronorRenderCamera>();
        marker.RecursionDepth = depth;
        marker.IsSkyCamera = sky;
        CyronorRendering.RegisterCamera(camera);
        return camera;
    }

    internal RenderTexture? AcquireTexture(int width, int height, bool hdr)
    {
        // Prefers the packed 11-11-10 float format, then half float, then 8-bit ARGB; each texture
        // gets a 24-bit depth buffer.
        RenderTextureFormat colorFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
            ? RenderTextureFormat.RGB111110Float
            : SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                ? RenderTextureFormat.ARGBHalf
                : RenderTextureFormat.ARGB32;

        RenderTextureDescriptor descriptor = new RenderTextureDescriptor(width, height, colorFormat, 24)
        {
            useMipMap = false,
            autoGenerateMips = false,
            msaaSamples = 1,
            sRGB = colorFormat == RenderTextureFormat.ARGB32 &&
                   QualitySettings.activeColorSpace == ColorSpace.Linear
        };

        RenderTexture target = RenderTexture.GetTemporary(descriptor);
        if (target == null)
        {
            // A failed allocation returns null without changing the outstanding count.
            return null;
        }

        target.name = "CyronorRT";
        target.filterMode = FilterMode.Bilinear;
        target.wrapMode = TextureWrapMode.Clamp;
        _outstandingTextures++;
        return target;
    }

    internal void ReleaseTexture(RenderTexture? texture)
    {
        if (texture == null)
        {
            return;
        }

        RenderTexture.ReleaseTemporary(texture);
        // Clamped so a release without a matching acquire cannot take the count below zero.
        _outstandingTextures = Mathf.Max(0, _outstandingTextures - 1);
    }

    /// <summary>
    /// End and the timing record run in finally, so isolation is undone and the render time is
    /// logged even when Render throws.
    /// </summary>
    internal void RenderIsolated(Camera camera)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        CyronorRenderIsolation.Begin(camera);
        try
        {
            camera.Render();
        }
        finally
        {
            CyronorRenderIsolation.End(camera);
            PortalStreamingStats.AddViewRender(camera, System.Diagnostics.Stopwatch.GetTimestamp() - start);
        }
    }

    /// <summary>
    /// This overload turns the game's sky camera by the given rotation and crops to a
    /// sub-rectangle; the other uses the rotation as is over the full frame, with center zero and
    /// half one.
    /// </summary>
    internal bool RenderSky(RenderTexture target, Camera observer, Quaternion turn, Vector2 center, Vector2 half)
    {
        return RenderSky(target, turn, true, observer.fieldOfView, observer.aspect, center, half);
    }

    internal bool RenderSky(RenderTexture target, Quaternion rotation, float fieldOfView, float aspect)
    {
        return RenderSky(target, rotation, false, fieldOfView, aspect, Vector2.zero, Vector2.one);
    }

    /// <summary>
    /// Returns false when the game has no sky camera. CopyFrom overwrites the settings of the
    /// private sky camera, so enabled and the target are set after it. The projection is cropped
    /// and the culling matrix set from it, so culling matches what lands in the texture.
    /// </summary>
    private bool RenderSky(RenderTexture target, Quaternion rotation, bool turnSky, float fieldOfView, float aspect, Vector2 center, Vector2 half)
    {
        GameCamera? reference = GameCamera.instance;
        Camera? source = reference == null ? null : reference.m_skyCamera;
        if (source == null)
        {
            return false;
        }

        if (_skyCamera == null)
        {
            _skyCamera = CreateCamera("CyronorCamera_Sky", 0, true);
        }

        Camera sky = _skyCamera;
        sky.CopyFrom(source);
        sky.enabled = false;
        sky.targetTexture = target;
        sky.allowMSAA = false;
        sky.transform.SetPositionAndRotation(source.transform.position, turnSky ? rotation * source.transform.rotation : rotation);
        sky.ResetWorldToCameraMatrix();
        sky.ResetCullingMatrix();
        sky.ResetProjectionMatrix();
        sky.fieldOfView = fieldOfView;
        sky.aspect = aspect;
        Matrix4x4 skyProjection = CyronorView.Crop(Matrix4x4.Perspective(fieldOfView, aspect, sky.nearClipPlane, sky.farClipPlane), center, half);
        sky.projectionMatrix = skyProjection;
        sky.cullingMatrix = skyProjection * sky.worldToCameraMatrix;
        // A clear mode that leaves old color would keep whatever the target held, so it becomes a
        // solid fog-colored clear.
        if (sky.clearFlags == CameraClearFlags.Depth || sky.clearFlags == CameraClearFlags.Nothing)
        {
            sky.clearFlags = CameraClearFlags.SolidColor;
            sky.backgroundColor = RenderSettings.fogColor;
        }

        try
        {
            RenderIsolated(sky);
        }
        finally
        {
            // The target is dropped in finally so the sky camera keeps no reference to a texture
            // that may be returned to the pool.
            sky.targetTexture = null;
        }

        return true;
    }

    /// <summary>
    /// Must be paired with EndRemoteRender: this applies the destination environment and terrain,
    /// moves straddle proxies and hides the exit portal's renderers. End restores all but the
    /// terrain, which OnPreCullCamera points back at the observer after all views.
    /// </summary>
    internal void BeginRemoteRender(Portal source, Portal destination)
    {
        Vector3 destinationPosition = ValheimPortalMath.ToUnity(destination.Pose.Position);
        ValheimRemoteEnvironment.Apply(destinationPosition);
        ValheimRemoteTerrain.ShowFor(destinationPosition);
        BeginStraddleProxies(source);
        HideExitFrame(destination.Id);
    }

    internal void EndRemoteRender()
    {
        foreach (Renderer renderer in _hiddenExitRenderers)
        {
            if (renderer != null)
            {
                renderer.forceRenderingOff = false;
            }
        }

        _hiddenExitRenderers.Clear();
        _remoteProxies.RestoreAll();
        ValheimRemoteEnvironment.Restore();
    }
    private void HideExitFrame(string destinationId)
    {
        // Only the first instance with the destination id is hidden; the loop stops there.
        foreach (Cyronor? candidate in Cyronor.Instances)
        {
            if (candidate == null || candidate.Id != destinationId)
            {
                continue;
            }

            foreach (Renderer renderer in candidate.GetComponentsInChildren<Renderer>())
            {
                if (renderer != null && !renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    _hiddenExitRenderers.Add(renderer);
                }
            }

            break;
        }
    }
    private void BeginStraddleProxies(Portal source)
    {
        // Nothing moves unless the source is traversable and straddling is enabled in the config.
        if (_manager == null || !source.IsTraversable || !PortalManagerConfig.EnableVisualStraddling.Value)
        {
            return;
        }

        PortalTransform transform = source.GetTransformToPair();
        Quaternion rotation = ValheimPortalMath.ToUnity(transform.Rotation);
        Player? player = Player.m_localPlayer;
        // The local player has no traveller bounds here and uses its capsule collider; players are
        // skipped in the traveller loop, so the player is moved at most once.
        if (player != null && TryGetBounds(player.gameObject, null, out Bounds playerBounds) &&
            CyronorManager.IsStraddling(source, playerBounds))
        {
            _remoteProxies.Move(player.transform, ValheimPortalMath.TransformPoint(transform, player.transform.position), rotation * player.transform.rotation);
        }

        foreach (CyronorTraveller? candidate in CyronorTraveller.Active)
        {
            if (candidate == null || candidate.Character is Player)
            {
                continue;
            }

            if (TryGetBounds(candidate.gameObject, candidate, out Bounds bounds) &&
                CyronorManager.IsStraddling(source, bounds))
            {
                Transform item = candidate.transform;
                _remoteProxies.Move(item, ValheimPortalMath.TransformPoint(transform, item.position), rotation * item.rotation);
            }
        }
    }

    /// <summary>
    /// During a camera handoff only the player is mapped, with the handoff's point mapping and
    /// rotation, and traveller proxies are skipped.
    /// </summary>
    private void BeginMainCameraProxies(Camera observer, Plane[] frustum)
    {
        if (_manager == null)
        {
            return;
        }

        Player? player = Player.m_localPlayer;
        PortalHandoff handoff = _manager.CameraHandoff;

        if (player != null && handoff.Active)
        {
            _mainProxies.Move(player.transform, handoff.MapPoint(player.transform.position), handoff.Rotation * player.transform.rotation);
        }

        if (handoff.Active || !PortalManagerConfig.EnableVisualStraddling.Value)
        {
            return;
        }

        foreach (CyronorTraveller? candidate in CyronorTraveller.Active)
        {
            if (candidate == null || candidate.Character is Player || candidate.LastDestinationPortalId == null)
            {
                continue;
            }

            if (!_manager.TryGetPortal(candidate.LastDestinationPortalId, out Portal? destination) || destination == null || !destination.IsTraversable)
            {
                continue;
            }

            if (!TryGetBounds(candidate.gameObject, candidate, out Bounds bounds) || !CyronorManager.IsStraddling(destination, bounds))
            {
                continue;
            }

            // Only travellers inside the view frustum and closer than 64 units get a proxy.
            if (!GeometryUtility.TestPlanesAABB(frustum, bounds) || Vector3.Distance(observer.transform.position, bounds.center) >= 64f)
            {
                continue;
            }

            if (candidate.LastSourcePortalId == null || !_manager.TryGetPortal(candidate.LastSourcePortalId, out Portal? source) || source == null)
            {
                continue;
            }

            // This transform maps from the destination pose back to the source pose, so the
            // traveller is also placed on the side it came from.
            PortalTransform transform = new(destination.Id, source.Id, destination.Pose, source.Pose);
            Quaternion rotation = ValheimPortalMath.ToUnity(transform.Rotation);
            Transform item = candidate.transform;
            _mainProxies.Move(item, ValheimPortalMath.TransformPoint(transform, item.position), rotation * item.rotation);
        }
    }

    /// <summary>
    /// Traveller bounds take precedence; without a traveller the capsule collider bounds are used,
    /// and with neither the result is false with default bounds.
    /// </summary>
    private static bool TryGetBounds(GameObject gameObject, CyronorTraveller? traveller, out Bounds bounds)
    {
        if (traveller != null)
        {
            return traveller.TryGetBounds(out bounds);
        }

        CapsuleCollider? capsule = gameObject.GetComponent<CapsuleCollider>();
        if (capsule != null)
        {
            bounds = capsule.bounds;
            return true;
        }

        bounds = default;
        return false;
    }

    /// <summary>
    /// Called from Update, FixedUpdate, OnDisable and Shutdown, so moved transforms are back in
    /// place before game logic and physics run.
    /// </summary>
    internal void RestoreBeforeSimulation()
    {
        _mainProxies.RestoreAll();
        _remoteProxies.RestoreAll();
    }

    private void Update()
    {
        RestoreBeforeSimulation();
    }

    private void FixedUpdate()
    {
        RestoreBeforeSimulation();
    }

    private void RecordComposite(Camera observer)
    {
        CommandBuffer buffer = _buffer!;
        // Cleared on every record, so the buffer holds only this frame's commands and stays empty
        // when nothing is composited.
        buffer.Clear();
        if (_composites.Count == 0 || _quad == null)
        {
            return;
        }

        _glassEdges.Clear();
        bool glassEnabled = GlassEdgeReady && PortalManagerConfig.EnableGlassEdge.Value;
        float glassRefraction = glassEnabled ? PortalManagerConfig.GlassRefraction.Value : 0f;
        float glassHighlight = glassEnabled ? PortalManagerConfig.GlassHighlight.Value : 0f;

        bool stenciled = HasStencil(observer);
        if (!stenciled && !_noStencilLogged)
        {
            _noStencilLogged = true;
            _manager?.LogRenderUnavailable("the gameplay camera target has no stencil buffer; using the surface composite");
        }

        Matrix4x4 worldToCamera = observer.worldToCameraMatrix;
        Matrix4x4 projection = observer.projectionMatrix;

        float exposure = PortalManagerConfig.CompositeExposure.Value;
        Vector4 exposureColor = new Vector4(exposure, exposure, exposure, 1f);
        // Depth is written only when enabled in the config and the depth shader could be loaded.
        bool writeDepth = PortalManagerConfig.WritePortalDepth.Value && _depthMaterial != null;

        // Clearing resets the stencil, which would discard earlier portals;
        // only clear when a real portal is stenciled this frame.
        bool needsClear = false;
        foreach ((CyronorView View, bool Real) pass in _composites)
        {
            if (pass.Real && stenciled)
            {
                needsClear = true;
                break;
            }
        }

        if (needsClear)
        {
            // Identity matrices make the quad's corners the clip-space corners, so the clear
            // covers the whole screen.
            buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
            buffer.DrawMesh(_quad, Matrix4x4.identity, _clearMaterial, 0, 0);
        }

        // Each composite index gets its own block because the buffer keeps references to them
        // until it executes.
        while (_blocks.Count < _composites.Count)
        {
            _blocks.Add(new MaterialPropertyBlock());
        }
        while (_fogBlocks.Count < _composites.Count)
        {
            _fogBlocks.Add(new MaterialPropertyBlock());
        }

        for (int i = 0; i < _composites.Count; i++)
        {
            (CyronorView View, bool Real) pass = _composites[i];
            CyronorView view = pass.View;
            bool real = pass.Real;

            // Skipped entries leave their pooled block unused this frame.
            if (view == null || view.Texture == null || view.MaskMesh == null || view.SurfaceMesh == null)
            {
                continue;
            }

            MaterialPropertyBlock block = _blocks[i];
            block.Clear();
            block.SetTexture(MainTexId, view.Texture);
            block.SetVector(ColorId, exposureColor);

            if (real && stenciled)
            {
                // Stencil the opening, then cover exactly that region.
                view.UpdateMaskMatrix(observer);
                buffer.SetViewProjectionMatrices(worldToCamera, projection);
                buffer.DrawMesh(view.MaskMesh, view.MaskMatrix, _maskMaterial, 0, 0);

                // Maps the quad from -1..1 onto the opening's rectangle in clip space; with center
                // (0.2, 0) and half size (0.3, 0.5) it covers x from -0.1 to 0.5 and y from -0.5
                // to 0.5. The composite material draws only where the mask set the stencil bit and
                // then zeroes it.
                Matrix4x4 maskToClip = Matrix4x4.TRS(
                    new Vector3(view.TextureCenter.x, view.TextureCenter.y, 0f),
                    Quaternion.identity,
                    new Vector3(view.TextureHalfSize.x, view.TextureHalfSize.y, 1f));
                buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
                buffer.DrawMesh(_quad, maskToClip, _compositeMaterial, 0, 0, block);
            }
            else
            {
                // A view whose reprojection cannot be updated is skipped entirely, with no fog,
                // depth or glass edge.
                if (!view.UpdateReprojection())
                {
                    continue;
                }

                buffer.SetViewProjectionMatrices(worldToCamera, projection);
                buffer.DrawMesh(view.SurfaceMesh, view.transform.localToWorldMatrix, _surfaceMaterial, 0, 0, block);
            }

            // The stencil path left identity matrices set; fog, depth and glass are drawn in world
            // space.
            buffer.SetViewProjectionMatrices(worldToCamera, projection);

            if (_fogMaterial != null)
            {
                CyronorFogVeil.Draw(buffer, view, observer.transform.position, _fogMaterial, _fogBlocks[i]);
            }

            if (writeDepth)
            {
                // The depth material blends Zero and One, so this draw keeps the color and only
                // writes the opening's depth.
                buffer.DrawMesh(view.SurfaceMesh, view.transform.localToWorldMatrix, _depthMaterial, 0, 0);
            }

            CyronorGlassEdge? glassEdge = view.UpdateGlassEdge(observer, glassRefraction, glassHighlight);
            if (glassEdge != null)
            {
                _glassEdges.Add(glassEdge);
            }
        }

        buffer.SetViewProjectionMatrices(worldToCamera, projection);
        DrawGlassEdges(buffer, observer, worldToCamera, projection, glassRefraction > 0f, glassHighlight > 0f);

        // The composited frame is captured only when compositing runs before forward transparents.
        if (_attachedEvent == CameraEvent.BeforeForwardAlpha)
        {
            CyronorRayTracingInterop.CaptureCompositedFrame(buffer);
        }
    }

    /// <summary>
    /// For lenses the camera target is copied into the glass frame; Blit leaves the frame bound, so
    /// the alpha-only white quad writes full alpha into that copy before the camera target is bound
    /// again and the lens bands sample it.
    /// </summary>
    private void DrawGlassEdges(CommandBuffer buffer, Camera observer, Matrix4x4 view, Matrix4x4 projection,
        bool lenses, bool highlights)
    {
        if (_glassEdges.Count == 0 || _glassLensMaterial == null || _glassHighlightMaterial == null
            || _glassAlphaMaterial == null || _quad == null)
        {
            return;
        }

        if (lenses)
        {
            RenderTexture? frame = EnsureGlassFrame(observer);
            if (frame != null)
            {
                buffer.Blit(BuiltinRenderTextureType.CameraTarget, frame);

                buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
                buffer.DrawMesh(_quad, Matrix4x4.identity, _glassAlphaMaterial, 0, 0);

                buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                buffer.SetViewProjectionMatrices(view, projection);
                foreach (CyronorGlassEdge band in _glassEdges)
                {
                    buffer.DrawMesh(band.Lens, Matrix4x4.identity, _glassLensMaterial, 0, 0);
                }
            }
        }

        if (highlights)
        {
            foreach (CyronorGlassEdge band in _glassEdges)
            {
                buffer.DrawMesh(band.Highlight, Matrix4x4.identity, _glassHighlightMaterial, 0, 0);
            }
        }
    }

    /// <summary>
    /// Returns null for a zero-sized camera. The frame is reused while size and format match, and
    /// otherwise recreated and bound as the lens material's texture.
    /// </summary>
    private RenderTexture? EnsureGlassFrame(Camera observer)
    {
        int width = observer.pixelWidth;
        int height = observer.pixelHeight;
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        RenderTextureFormat format = observer.allowHDR && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
            ? RenderTextureFormat.ARGBHalf
            : RenderTextureFormat.ARGB32;
        if (_glassFrame != null && _glassFrame.width == width && _glassFrame.height == height && _glassFrame.format == format)
        {
            return _glassFrame;
        }

        ReleaseGlassFrame();
        _glassFrame = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Default)
        {
            name = "CyronorGlassFrame",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        _glassFrame.Create();
        _glassLensMaterial!.mainTexture = _glassFrame;
        return _glassFrame;
    }

    /// <summary>
    /// Unbinds the texture from the lens material before releasing and destroying it, so the
    /// material holds no destroyed texture.
    /// </summary>
    private void ReleaseGlassFrame()
    {
        if (_glassFrame == null)
        {
            return;
        }

        if (_glassLensMaterial != null)
        {
            _glassLensMaterial.mainTexture = null;
        }

        _glassFrame.Release();
        Destroy(_glassFrame);
        _glassFrame = null;
    }
    /// <summary>
    /// A null target means rendering to the screen, which is treated as having a stencil buffer.
    /// </summary>
    private static bool HasStencil(Camera camera)
    {
        RenderTexture? target = camera.targetTexture;
        return target == null || GraphicsFormatUtility.IsStencilFormat(target.depthStencilFormat);
    }

    /// <summary>
    /// Any stage value not matched here maps to BeforeForwardAlpha.
    /// </summary>
    private static CameraEvent StageEvent() => PortalManagerConfig.CompositeStage.Value switch
    {
        CyronorCompositeStage.AfterTransparent => CameraEvent.AfterForwardAlpha,
        CyronorCompositeStage.BeforePostProcessing => CameraEvent.BeforeImageEffects,
        _ => CameraEvent.BeforeForwardAlpha
    };

    private void Attach(Camera observer)
    {
        CameraEvent wanted = StageEvent();
        if (_attached == observer && _attachedEvent == wanted)
        {
            return;
        }

        Detach();
        // One buffer is created once and moved between cameras and events as the observer or stage
        // changes.
        _buffer ??= new CommandBuffer { name = "Solvalia Composite" };
        observer.AddCommandBuffer(wanted, _buffer);
        _attached = observer;
        _attachedEvent = wanted;
    }

    /// <summary>
    /// AddCommandBuffer appends, so order is set by removing and adding again. With [A, Post, Own,
    /// B]: Own is removed, Post and B are removed, Own is added, then Post and B, giving [A, Own,
    /// Post, B]. The post-processing buffer is searched for only at BeforeImageEffects.
    /// </summary>
    private void EnsureCommandBufferOrder(Camera camera)
    {
        CommandBuffer[] buffers = camera.GetCommandBuffers(_attachedEvent);
        int ownIndex = Array.IndexOf(buffers, _buffer);
        int postIndex = -1;

        if (_attachedEvent == CameraEvent.BeforeImageEffects)
        {
            for (int i = 0; i < buffers.Length; i++)
            {
                if (!ReferenceEquals(buffers[i], _buffer) && buffers[i].name == PostProcessingBufferName)
                {
                    postIndex = i;
                    break;
                }
            }
        }

        // Without a post-processing buffer, keeping ours last is enough.
        if (postIndex < 0)
        {
            if (ownIndex == buffers.Length - 1)
            {
                return;
            }

            camera.RemoveCommandBuffer(_attachedEvent, _buffer!);
            camera.AddCommandBuffer(_attachedEvent, _buffer!);
            return;
        }

        // Already directly in front of post-processing, so nothing is moved.
        if (ownIndex == postIndex - 1)
        {
            return;
        }

        camera.RemoveCommandBuffer(_attachedEvent, _buffer!);
        for (int i = postIndex; i < buffers.Length; i++)
        {
            if (!ReferenceEquals(buffers[i], _buffer))
            {
                camera.RemoveCommandBuffer(_attachedEvent, buffers[i]);
            }
        }

        camera.AddCommandBuffer(_attachedEvent, _buffer!);
        for (int i = postIndex; i < buffers.Length; i++)
        {
            if (!ReferenceEquals(buffers[i], _buffer))
            {
                camera.AddCommandBuffer(_attachedEvent, buffers[i]);
            }
        }
    }

    private void Detach()
    {
        if (_attached != null && _buffer != null)
        {
            _attached.RemoveCommandBuffer(_attachedEvent, _buffer);
        }

        _attached = null;
        // Main proxies belong to the attached camera's pass, so they are undone with the detach.
        _mainProxies.RestoreAll();
    }

    internal void RefreshConfiguration()
    {
        // Only acts when portal rendering was turned off; enabling it is handled by the next
        // pre-cull.
        if (SolvaliaPlugin.IsPortalRenderingEnabled)
        {
            return;
        }

        Shutdown();
    }

    /// <summary>
    /// Frees every view texture and the glass frame, detaches the buffer and restores proxies,
    /// environment, terrain and grass. Materials, quad and cameras are kept, so rendering can start
    /// again without rebuilding them.
    /// </summary>
    internal void Shutdown()
    {
        _candidates.Clear();
        _composites.Clear();
        if (_manager != null)
        {
            foreach (CyronorView? view in _manager.Views)
            {
                if (view != null)
                {
                    view.ReleaseTexture(this);
                }
            }
        }

        Detach();
        RestoreBeforeSimulation();
        ValheimRemoteEnvironment.Restore();
        ValheimRemoteTerrain.Disable();
        ValheimRemoteGrass.Center = null;
        ReleaseGlassFrame();
    }

    private bool EnsureResources()
    {
        // The composite material serves as the marker that resources exist.
        if (_compositeMaterial != null)
        {
            return true;
        }

        Shader? shader = Shader.Find("UI/Default");
        if (shader == null || !shader.isSupported)
        {
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                _manager?.LogRenderUnavailable("the UI/Default shader is not available");
            }

            return false;
        }

        // Clear writes zero to the bit without color; mask sets the bit where the opening passes
        // the depth test, again without color; composite draws all channels only where the bit is
        // set and zeroes it.
        _clearMaterial = CreateStencilMaterial(shader, "SolvaliaStencilClear", CompareFunction.Always, 0, StencilOp.Zero, 0, CompareFunction.Always);
        _maskMaterial = CreateStencilMaterial(shader, "SolvaliaStencilMask", CompareFunction.Always, StencilBit, StencilOp.Replace, 0, CompareFunction.LessEqual);
        _compositeMaterial = CreateStencilMaterial(shader, "CyronorComposite", CompareFunction.Equal, StencilBit, StencilOp.Zero, 15, CompareFunction.Always);
        // The surface path has no opening stencil: the texture already contains
        // the exact opening, and depth selects its silhouette.
        _surfaceMaterial = CreateStencilMaterial(shader, "SolvaliaSurfaceComposite", CompareFunction.Always, 0, StencilOp.Keep, 15, CompareFunction.LessEqual);
        _fogMaterial = CyronorFogVeil.CreateMaterial(shader, "CyronorFogVeil");
        _glassLensMaterial = CreateStencilMaterial(shader, "CyronorGlassLens", CompareFunction.Always, 0, StencilOp.Keep, 15, CompareFunction.LessEqual);
        _glassLensMaterial.SetColor(ColorId, CyronorGlassEdge.Tint);
        _glassHighlightMaterial = CreateStencilMaterial(shader, "CyronorGlassHighlight", CompareFunction.Always, 0, StencilOp.Keep, 15, CompareFunction.LessEqual);
        _glassHighlightMaterial.mainTexture = Texture2D.whiteTexture;
        // Color mask 1 writes only alpha, and the white texture makes that alpha 1.
        _glassAlphaMaterial = CreateStencilMaterial(shader, "CyronorGlassAlpha", CompareFunction.Always, 0, StencilOp.Keep, 1, CompareFunction.Always);
        _glassAlphaMaterial.mainTexture = Texture2D.whiteTexture;

        Shader? colored = Shader.Find("Hidden/Internal-Colored");
        if (colored != null && colored.isSupported)
        {
            // Blending Zero and One leaves color untouched while ZWrite records depth; culling is
            // off so either face of the opening writes.
            _depthMaterial = new Material(colored)
            {
                name = "CyronorDepth",
                hideFlags = HideFlags.HideAndDontSave
            };
            _depthMaterial.SetInt("_SrcBlend", (int)BlendMode.Zero);
            _depthMaterial.SetInt("_DstBlend", (int)BlendMode.One);
            _depthMaterial.SetInt("_ZWrite", 1);
            _depthMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            _depthMaterial.SetInt("_Cull", (int)CullMode.Off);
        }
        else if (!_depthShaderMissingLogged)
        {
            _depthShaderMissingLogged = true;
            _manager?.LogRenderUnavailable("Hidden/Internal-Colored is not available; portal openings will not write depth");
        }

        // Vertices sit at the clip-space corners so identity view and projection cover the screen;
        // the large bounds keep the mesh from being treated as off-screen.
        _quad = new Mesh
        {
            name = "CyronorFullscreenQuad",
            vertices = new[]
            {
                new Vector3(-1f, -1f, 0f),
                new Vector3(1f, -1f, 0f),
                new Vector3(1f, 1f, 0f),
                new Vector3(-1f, 1f, 0f)
            },
            uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f)
            },
            colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) },
            triangles = new[] { 0, 1, 2, 0, 2, 3 },
            bounds = new Bounds(Vector3.zero, Vector3.one * 100000f)
        };

        return true;
    }

    /// <summary>
    /// Sets the UI/Default stencil, color mask and depth test properties; read and write masks are
    /// always StencilBit, so every material built here affects only that bit.
    /// </summary>
    internal static Material CreateStencilMaterial(
        Shader shader,
        string name,
        CompareFunction stencilComp,
        int stencilRef,
        StencilOp stencilOp,
        int colorMask,
        CompareFunction zTest)
    {
        Material material = new Material(shader)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave
        };
        material.SetColor(ColorId, Color.white);
        material.SetFloat("_StencilComp", (float)stencilComp);
        material.SetFloat("_Stencil", stencilRef);
        material.SetFloat("_StencilOp", (float)stencilOp);
        material.SetFloat("_StencilReadMask", StencilBit);
        material.SetFloat("_StencilWriteMask", StencilBit);
        material.SetFloat("_ColorMask", colorMask);
        material.SetInt("unity_GUIZTestMode", (int)zTest);
        return material;
    }

    /// <summary>
    /// Shutdown runs first so textures and state are returned before the buffer, cameras, quad and
    /// materials are destroyed; cameras are unregistered before their objects go.
    /// </summary>
    private void OnDestroy()
    {
        Shutdown();
        _buffer?.Release();
        foreach (Camera? camera in _portalCameras)
        {
            if (camera != null)
            {
                CyronorRendering.UnregisterCamera(camera);
                Destroy(camera.gameObject);
            }
        }

        _portalCameras.Clear();

        if (_skyCamera != null)
        {
            CyronorRendering.UnregisterCamera(_skyCamera);
            Destroy(_skyCamera.gameObject);
        }

        if (_quad != null)
        {
            Destroy(_quad);
        }

        if (_clearMaterial != null)
        {
            Destroy(_clearMaterial);
        }

        if (_maskMaterial != null)
        {
            Destroy(_maskMaterial);
        }

        if (_compositeMaterial != null)
        {
            Destroy(_compositeMaterial);
        }

        if (_surfaceMaterial != null)
        {
            Destroy(_surfaceMaterial);
        }

        if (_depthMaterial != null)
        {
            Destroy(_depthMaterial);
        }

        if (_fogMaterial != null)
        {
            Destroy(_fogMaterial);
        }

        if (_glassLensMaterial != null)
        {
            Destroy(_glassLensMaterial);
        }

        if (_glassHighlightMaterial != null)
        {
            Destroy(_glassHighlightMaterial);
        }

        if (_glassAlphaMaterial != null)
        {
            Destroy(_glassAlphaMaterial);
        }
    }
}
