/*
 * Captures still pictures of what lies beyond each linked gate, keeps them in memory and on disk,
 * and draws them into the main camera's frame in place of a live view. Update polls every half
 * second. Once the player has stayed near a gate long enough for its zone to load, it renders one
 * side at a time through a borrowed portal camera, reads the colour back as 8-bit, raycasts a
 * coarse depth grid, then stores and saves the result. Get and FinishLoads bring saved pictures
 * back on later visits, uploading one per frame. Each frame, OnPreCullCamera picks the visible
 * windows that have a picture for the side the viewer faces and suppresses their fallbacks.
 * OnPreRenderCamera then records stencil-masked draws of those pictures into a command buffer
 * attached to the main camera, and every cache is discarded when the world changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Solvalia.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solvalia.Valheim
{
    internal sealed class CyronorFrozenViews : MonoBehaviour
    {
        /// <summary>
        /// Must be called before any capture or compositing happens; until then both Update and
        /// OnPreCullCamera return early because the manager is null.
        /// </summary>
        internal void Initialize(CyronorManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Checked by both the capture poll and compositing, so turning the option off stops new
        /// captures and, on the next pre-cull, removes the buffer and lifts all suppression.
        /// </summary>
        private static bool Enabled => PortalManagerConfig.IsEnabled && PortalManagerConfig.EnableFrozenViews.Value;
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Side 1 looks along the gate's forward axis and -1 against it; the order sets which face
        /// Update tries first.
        /// </summary>
        private static readonly int[] Sides = { 1, -1 };
        // Layers the capture's depth is measured against.
        private static readonly string[] DepthLayerNames =
        {
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "piece_nonsolid",
            "terrain",
            "vehicle"
        };
        // Characters, items and UI are left out of the capture.
        private static readonly string[] HiddenLayerNames =
        {
            "character",
            "character_net",
            "character_ghost",
            "character_noenv",
            "player",
            "ragdoll",
            "item",
            "UI"
        };
        /// <summary>
        /// Stencil reference value for a window's mask; the frozen picture draws only where the
        /// stencil equals it.
        /// </summary>
        private const int StencilBit = 8;
        /// <summary>
        /// Metres between player and gate within which captures are taken; leaving this range ends
        /// the visit and resets its per-side bookkeeping.
        /// </summary>
        private const float CaptureRange = 40f;
        /// <summary>
        /// Seconds the player must stay in range before a capture, counted from the first poll that
        /// saw them there.
        /// </summary>
        private const float SettleSeconds = 5f;
        /// <summary>
        /// A stored picture younger than this is not retaken on a new visit.
        /// </summary>
        private const float RefreshSeconds = 60f;
        /// <summary>
        /// After a failed capture the poll pauses this long instead of the usual half second.
        /// </summary>
        private const float FailureBackoffSeconds = 30f;
        /// <summary>
        /// Length of each depth ray and the largest depth a grid point may hold; a ray that finds
        /// nothing is given this value.
        /// </summary>
        private const float SkyDepth = 400f;
        /// <summary>
        /// Bounds on LightRatio; for example, a scene now ten times darker than at capture gives
        /// 0.1, which is clamped to 0.15.
        /// </summary>
        private const float MinLightRatio = 0.15f;
        private const float MaxLightRatio = 1.5f;
        /// <summary>
        /// Header values written first in each cache file; Decode rejects any file whose header
        /// differs from these and from the current snapshot layout.
        /// </summary>
        private const int FileMagic = 0x56464752;
        private const int FileVersion = 1;
        /// <summary>
        /// In-memory pictures keyed by Key(gate, side); each snapshot that is replaced or discarded
        /// is destroyed to free its texture and mesh.
        /// </summary>
        private readonly Dictionary<string, SolvaliaSnapshot> _snapshots = new Dictionary<string, SolvaliaSnapshot>(System.StringComparer.Ordinal);
        /// <summary>
        /// Pending background file reads; a result of null means no file existed.
        /// </summary>
        private readonly Dictionary<string, Task<byte[]>> _loading = new Dictionary<string, Task<byte[]>>(System.StringComparer.Ordinal);
        /// <summary>
        /// Keys already looked up on disk or captured in this world, so each key is read from disk
        /// at most once per world.
        /// </summary>
        private readonly HashSet<string> _checkedDisk = new HashSet<string>(System.StringComparer.Ordinal);
        // When each approach became valid, so a window is captured only once
        // the world around its gate has finished streaming.
        private readonly Dictionary<string, float> _nearSince = new Dictionary<string, float>(System.StringComparer.Ordinal);
        /// <summary>
        /// Sides already attempted during the current stay in range, whether captured, still fresh
        /// or failed, so each side is tried once per visit.
        /// </summary>
        private readonly HashSet<string> _takenThisVisit = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Windows to draw this frame, rebuilt by OnPreCullCamera and consumed by
        /// OnPreRenderCamera.
        /// </summary>
        private readonly List<(CyronorView view, SolvaliaSnapshot picture, int side)> _composites = new List<(CyronorView, SolvaliaSnapshot, int)>();
        /// <summary>
        /// Views whose fallback this component has turned off, kept so they can all be restored
        /// together.
        /// </summary>
        private readonly List<CyronorView> _suppressed = new List<CyronorView>();
        /// <summary>
        /// One property block per composite index, grown as needed and reused across frames.
        /// </summary>
        private readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();
        private readonly List<MaterialPropertyBlock> _fogBlocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Gate renderers switched off for the current capture; the finally block in Capture turns
        /// them back on.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// Reused storage for the main camera's six frustum planes.
        /// </summary>
        private readonly Plane[] _frustum = new Plane[6];
        private CyronorManager? _manager;
        /// <summary>
        /// Time before which Update does not poll; pushed forward 0.5 s per poll, or 30 s after a
        /// failure.
        /// </summary>
        private float _nextCaptureCheck;
        /// <summary>
        /// Ensures the unavailability warning is logged only once per component.
        /// </summary>
        private bool _unavailableLogged;
        /// <summary>
        /// World UID string the caches belong to; empty means no world, which SameWorld reports as
        /// not ready.
        /// </summary>
        private string _worldKey = string.Empty;

        private Camera? _attached;
        private CommandBuffer? _buffer;
        private Mesh? _quad;
        private Material? _clearMaterial;
        private Material? _maskMaterial;
        private Material? _unmaskMaterial;
        private Material? _frozenMaterial;
        private Material? _depthMaterial;
        private Material? _fogMaterial;
        private Texture2D? _readback;
        /// <summary>
        /// The camera callbacks fire for every camera, so each handler filters for the one it
        /// needs.
        /// </summary>
        private void OnEnable()
        {
            Camera.onPreCull += OnPreCullCamera;
            Camera.onPreRender += OnPreRenderCamera;
        }

        /// <summary>
        /// Removing the buffer and lifting suppression here leaves the scene drawing its normal
        /// fallbacks while this component is disabled.
        /// </summary>
        private void OnDisable()
        {
            Camera.onPreCull -= OnPreCullCamera;
            Camera.onPreRender -= OnPreRenderCamera;
            Detach();
            ReleaseSuppression();
        }

        private void Update()
        {
            // Runs even when disabled or between polls, so finished disk reads are uploaded
            // promptly.
            FinishLoads();
            if (!Enabled || _manager == null || Time.time < _nextCaptureCheck) return;
            _nextCaptureCheck = Time.time + 0.5f;
            // Also clears every cache when the world has changed since the last call.
            if (!SameWorld()) return;

            Player player = Player.m_localPlayer;
            Camera camera = Utils.GetMainCamera();
            // Any break in the player's presence resets the visit, so captures wait for a fresh
            // settle period afterwards.
            if (player == null || camera == null || player.IsTeleporting() || player.IsDead() || ZoneSystem.instance == null)
            {
                _nearSince.Clear();
                _takenThisVisit.Clear();
                return;
            }

            foreach (Cyronor gateway in Cyronor.Instances)
            {
                if (gateway == null) continue;
                string id = gateway.Id;
                // Only the first portal of a linked pair is captured; the second is ignored here.
                if (!_manager.TryGetLinkedPair(id, out Portal? gate, out Portal _))
                {
                    continue;
                }

                Vector3 position = ValheimPortalMath.ToUnity(gate!.Pose.Position);
                if (Vector3.Distance(player.transform.position, position) > CaptureRange)
                {
                    // Leaving range forgets the arrival time and both sides, so a return counts as
                    // a new visit.
                    if (_nearSince.Remove(id))
                    {
                        foreach (int side in Sides)
                            _takenThisVisit.Remove(Key(id, side));
                    }
                    continue;
                }
                // The first poll in range only records the arrival time; a capture can start only
                // on a later poll.
                if (!_nearSince.TryGetValue(id, out float arrived))
                {
                    _nearSince[id] = Time.time;
                    continue;
                }
                // Example: arriving at t=100 allows a capture from the first poll at or after
                // t=105, provided the gate's zone is loaded.
                if (Time.time - arrived < SettleSeconds || !ZoneSystem.instance.IsZoneLoaded(position))
                {
                    continue;
                }

                // Both faces of a gate are captured, not just the one faced on
                // arrival. One capture is taken per pass; the other face follows
                // on a later pass.
                foreach (int side in Sides)
                {
                    string key = Key(id, side);
                    // Marked as taken before the freshness check, so a side with a recent picture
                    // is also skipped for the rest of the visit.
                    if (!_takenThisVisit.Add(key))
                        continue;
                    _snapshots.TryGetValue(key, out SolvaliaSnapshot? existing);
                    if (existing != null && Time.time - existing.CapturedAt < RefreshSeconds)
                    {
                        continue;
                    }
                    // The poll returns after one capture attempt whatever the outcome, spreading
                    // the render cost; a failure also delays the next poll by 30 s.
                    if (!Capture(camera, gate!, side)) _nextCaptureCheck = Time.time + FailureBackoffSeconds;
                    return;
                }
            }
        }

        /// <summary>
        /// Renders one side of a gate into a temporary half-float target with the renderer's first
        /// portal camera, converts it to 8-bit, measures depths from the same pose, then stores and
        /// saves the result. Returns false when the render or readback fails, leaving any older
        /// picture for that side in place.
        /// </summary>
        private bool Capture(Camera observer, Portal gate, int side)
        {
            CyronorRenderManager? renderer = SolvaliaPlugin.Renderer;
            // Both the render target and the readback texture use half floats, so both formats
            // must be supported.
            if (renderer == null || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) || !SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf))
            {
                LogUnavailable("half-float render targets are not supported");
                return false;
            }

            Quaternion rotation = ValheimPortalMath.ToUnity(gate.Pose.Rotation);
            Vector3 point = ValheimPortalMath.ToUnity(gate.Pose.Position);
            Vector3 gaze = rotation * Vector3.forward;
            // Up stays the gate's up for both sides; for side -1 the camera looks against the
            // gate's forward axis.
            Quaternion look = Quaternion.LookRotation(gaze * side, rotation * Vector3.up);
            // The camera stands 2.5 m back from the glass, on the side it
            // looks out of.
            Vector3 eye = point - gaze * (side * SolvaliaSnapshot.EyeBack);

            const int width = SolvaliaSnapshot.Width;
            const int height = SolvaliaSnapshot.Height;
            // A 24-bit depth buffer is requested so the render has depth; the target goes back to
            // the pool right after readback.
            RenderTexture target = RenderTexture.GetTemporary(new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGBHalf, 24)
            {
                useMipMap = false,
                autoGenerateMips = false,
                msaaSamples = 1,
                sRGB = false
            });
            Camera camera = renderer.GetPortalCamera(0);
            bool rendered = false;
            try
            {
                // Takes the player's camera settings first, then overrides pose, projection and
                // target for the capture.
                camera.CopyFrom(observer);
                // A disabled camera renders only when RenderIsolated drives it, not in the regular
                // camera loop.
                camera.enabled = false;
                camera.targetTexture = target;
                camera.useOcclusionCulling = false;
                camera.allowMSAA = false;
                camera.depthTextureMode &= ~DepthTextureMode.MotionVectors;
                // Characters, dropped items and UI are not baked into a still
                // picture.
                camera.cullingMask &= ~LayerMask.GetMask(HiddenLayerNames);
                camera.transform.SetPositionAndRotation(eye, look);
                // The resets drop any custom matrices copied from the observer, so the new pose,
                // field of view and aspect take effect.
                camera.ResetWorldToCameraMatrix();
                camera.ResetCullingMatrix();
                camera.ResetProjectionMatrix();
                camera.fieldOfView = SolvaliaSnapshot.FieldOfView;
                camera.aspect = (float)width / height;
                // Cull with this camera's own projection.
                camera.cullingMatrix = camera.projectionMatrix * camera.worldToCameraMatrix;
                CyronorView.ApplyDestinationClip(camera, point, gaze);
                // Hides this gate's own renderers so its frame is not baked into its picture.
                HideGate(gate.Id);

                // Where the player sees sky, the sky is drawn into the picture
                // first; if that fails, only depth is cleared.
                CameraClearFlags viewClearFlags = observer.clearFlags;
                // Other clear modes copied from the observer are left as CopyFrom set them.
                if (viewClearFlags == CameraClearFlags.Skybox || viewClearFlags == CameraClearFlags.SolidColor)
                {
                    camera.clearFlags = renderer.RenderSky(target, look, SolvaliaSnapshot.FieldOfView, (float)width / height) ? CameraClearFlags.Skybox : CameraClearFlags.Depth;
                }

                renderer.RenderIsolated(camera);
                rendered = true;
            }
            catch (System.Exception exception)
            {
                LogUnavailable("the capture render failed: " + exception.Message);
            }
            finally
            {
                // Runs even when the render throws, so the gate never stays hidden.
                foreach (Renderer hidden in _hidden)
                {
                    if (hidden != null) hidden.forceRenderingOff = false;
                }
                _hidden.Clear();
                camera.targetTexture = null;
            }

            // Readback happens after the finally block has restored the gate and detached the
            // target, while the temporary texture is still held.
            byte[]? pixels = rendered ? ReadColour(target) : null;
            RenderTexture.ReleaseTemporary(target);
            if (pixels == null) return false;

            // Read while everything is still posed as captured, so the saved
            // surface cannot drift out of sync with the colour it belongs with.
            float[] depths = MeasureDepths(gate.Id, eye, look, point);
            // The capture light is fill plus 0.6 of direct light at the gate, the same measure
            // UpdateLight later divides by.
            ValheimRemoteEnvironment.GetLighting(point, out _, out Color fillLight, out Color directLight);
            SolvaliaSnapshot snapshot = Create(pixels, depths, Luminance(fillLight + directLight * 0.6f));
            snapshot.CapturedAt = Time.time;
            // Store destroys any older snapshot for the key before replacing it.
            Store(Key(gate.Id, side), snapshot);
            // The save runs in the background, so Capture returns before the file exists.
            Save(Key(gate.Id, side), pixels, depths, snapshot.CaptureLight);
            SolvaliaPlugin.LogDebug($"Cyronor {gate.Id}: frozen view of side {side} captured.");
            return true;
        }

        /// <summary>
        /// Searches only the first live gateway with a matching id. Renderers already forced off
        /// are skipped, so the restore in Capture does not turn on ones hidden for another reason.
        /// </summary>
        private void HideGate(string id)
        {
            foreach (Cyronor gateway in Cyronor.Instances)
            {
                if (gateway == null || gateway.Id != id) continue;
                foreach (Renderer? renderer in gateway.GetComponentsInChildren<Renderer>())
                {
                    if (renderer == null || renderer.forceRenderingOff) continue;
                    renderer.forceRenderingOff = true;
                    _hidden.Add(renderer);
                }
                return;
            }
        }

        /// <summary>
        /// Returns the picture as packed RGBA bytes with alpha fixed at 255, or null when the
        /// readback throws; the previously active render target is always restored.
        /// </summary>
        private byte[]? ReadColour(RenderTexture target)
        {
            RenderTexture? previous = RenderTexture.active;
            try
            {
                // Half floats are not directly readable as bytes, so the picture
                // is resolved to 8-bit colour first, through a gamma table.
                if (_readback == null)
                {
                    // Created once and reused, marked linear so the half-float values are read
                    // back without colour conversion.
                    _readback = new Texture2D(SolvaliaSnapshot.Width, SolvaliaSnapshot.Height, TextureFormat.RGBAHalf, false, true)
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                }
                RenderTexture.active = target;
                _readback.ReadPixels(new Rect(0, 0, SolvaliaSnapshot.Width, SolvaliaSnapshot.Height), 0, 0, false);
                Color[] values = _readback.GetPixels();
                byte[] lut = GammaLut();
                byte[] rgba = new byte[values.Length * 4];
                // Example: with the 4096-entry table, a channel equal to HdrScale maps to index
                // 4095 and byte 255; anything brighter clamps there, and anything negative clamps
                // to index 0.
                float steps = (lut.Length - 1) / SolvaliaSnapshot.HdrScale;
                for (int i = 0; i < values.Length; i++)
                {
                    Color c = values[i];
                    rgba[i * 4] = lut[Mathf.Clamp((int)(c.r * steps), 0, lut.Length - 1)];
                    rgba[i * 4 + 1] = lut[Mathf.Clamp((int)(c.g * steps), 0, lut.Length - 1)];
                    rgba[i * 4 + 2] = lut[Mathf.Clamp((int)(c.b * steps), 0, lut.Length - 1)];
                    rgba[i * 4 + 3] = 255;
                }
                return rgba;
            }
            catch (System.Exception exception)
            {
                LogUnavailable("the capture could not be read back: " + exception.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
            }
        }

        // Maps the captured range, a third of its value per step of the table,
        // to 8-bit colour.
        private byte[] GammaLut()
        {
            // Built on first use and cached in _gammaLut for the component's lifetime.
            if (_gammaLut != null) return _gammaLut;
            // A linear project renders linear values, which are gamma-encoded
            // for the 8-bit picture.
            bool linearColorSpace = QualitySettings.activeColorSpace == ColorSpace.Linear;
            _gammaLut = new byte[4096];
            for (int i = 0; i < _gammaLut.Length; i++)
            {
                // Example: entry 0 holds 0 and entry 4095 holds 255; in a linear project the
                // entries in between are raised by the gamma curve before rounding.
                float value = (float)i / (_gammaLut.Length - 1);
                _gammaLut[i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(linearColorSpace ? Mathf.LinearToGammaSpace(value) : value) * 255f);
            }
            return _gammaLut;
        }

        private byte[]? _gammaLut;

        // -- Measured surface -----------------------------------------------

        private float[] MeasureDepths(string gateId, Vector3 eye, Quaternion look, Vector3 center)
        {
            // One depth per grid point, stored row by row at index j * GridWidth + i, in the order
            // BuildMesh receives it.
            float[] depths = new float[SolvaliaSnapshot.GridWidth * SolvaliaSnapshot.GridHeight];

            int mask = LayerMask.GetMask(DepthLayerNames);
            // Up to eight hits per ray are examined, and the nearest one not belonging to the gate
            // is kept.
            RaycastHit[] buffer = new RaycastHit[8];
            Transform? self = null;
            // Finds the gate's transform so hits on its own colliders can be excluded; if several
            // instances share the id, the last one wins.
            foreach (Cyronor gateway in Cyronor.Instances)
            {
                if (gateway != null && gateway.Id == gateId) self = gateway.transform;
            }
            // Falls back to a metre below the gate when its floor is unknown.
            float floorY = _manager != null && _manager.TryGetFloor(gateId, out Vector3 basis) ? basis.y : center.y - 1f;
            // Without a zone system the water distance works out as positive infinity, which never
            // lowers a depth.
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.NegativeInfinity;
            for (int j = 0; j < SolvaliaSnapshot.GridHeight; j++)
            {
                for (int i = 0; i < SolvaliaSnapshot.GridWidth; i++)
                {
                    // Grid indices are divided by 47 and 35, so index 0 maps to 0 and index 47 or
                    // 35 maps to 1 along each axis.
                    Vector3 rayLocal = SolvaliaSnapshot.LocalRay(i / 47f, j / 35f);
                    Vector3 ray = look * rayLocal;
                    // Each ray starts where it leaves the projector's sphere,
                    // 2.5 m out from the camera.
                    float crossing = SolvaliaSnapshot.EyeBack / rayLocal.z;
                    Vector3 origin = eye + ray * crossing;
                    float depth = float.PositiveInfinity;
                    // A ray that starts under the ground skips the physics sweep.
                    bool buried = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(origin) > origin.y + 0.05f;
                    if (!buried)
                    {
                        int hits = UnityEngine.Physics.RaycastNonAlloc(origin, ray, buffer, SkyDepth, mask, QueryTriggerInteraction.Ignore);
                        for (int k = 0; k < hits; k++)
                        {
                            bool own = self != null && buffer[k].collider.transform.IsChildOf(self);
                            // Each depth adds the start offset to the hit distance, so it is
                            // measured from the eye rather than from the ray origin.
                            if (!own) depth = Mathf.Min(depth, crossing + buffer[k].distance);
                        }
                    }
                    // The threshold ignores level or nearly level rays, whose floor and water
                    // distances would be huge or infinite.
                    if (ray.y < -0.01f)
                    {
                        // A downward ray that hit nothing ends on the gate's
                        // floor plane.
                        if (float.IsPositiveInfinity(depth) && eye.y > floorY)
                            depth = (floorY - eye.y) / ray.y;
                        // A look below the horizon also stops at the water's
                        // surface.
                        if (eye.y > waterY) depth = Mathf.Min(depth, (waterY - eye.y) / ray.y);
                    }
                    // A buried ray keeps infinity and so ends at sky depth.
                    if (float.IsPositiveInfinity(depth) || float.IsNaN(depth)) depth = SkyDepth;
                    // The lower clamp keeps every point at least 5 cm beyond the ray's start.
                    depths[j * SolvaliaSnapshot.GridWidth + i] = Mathf.Clamp(depth, crossing + 0.05f, SkyDepth);
                }
            }
            return depths;
        }

        /// <summary>
        /// Uploads the pixels with mipmaps, then drops the CPU copy, so the texture can no longer
        /// be read from script.
        /// </summary>
        private static SolvaliaSnapshot Create(byte[] pixels, float[] depths, float light)
        {
            Texture2D texture = NewTexture();
            texture.SetPixelData(pixels, 0);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return new SolvaliaSnapshot
            {
                Texture = texture,
                Mesh = SolvaliaSnapshot.BuildMesh(depths),
                CaptureLight = light
            };
        }

        private static Texture2D NewTexture()
        {
            // Marked non-linear so the gamma-encoded bytes are decoded to linear when sampled.
            Texture2D texture = new Texture2D(SolvaliaSnapshot.Width, SolvaliaSnapshot.Height, TextureFormat.RGBA32, mipChain: true, linear: false)
            {
                name = "CyronorFrozenView",
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 2,
                hideFlags = HideFlags.HideAndDontSave
            };
            return texture;
        }

        private void Store(string key, SolvaliaSnapshot snapshot)
        {
            // The old snapshot is destroyed before it is overwritten, freeing its texture and
            // mesh.
            if (_snapshots.TryGetValue(key, out SolvaliaSnapshot? previous)) previous.Destroy();
            _snapshots[key] = snapshot;
            // Marking the key as checked stops Get from starting a disk read that could only find
            // an older copy.
            _checkedDisk.Add(key);
        }

        /// <summary>
        /// Uses standard luma weights; the 0.01 floor keeps the division in UpdateLight finite when
        /// a capture is taken in darkness.
        /// </summary>
        private static float Luminance(Color color) => Mathf.Max(0.01f, 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b);
        /// <summary>
        /// Example: gate "a" on side 1 gives "a|front", and on side -1 gives "a|back".
        /// </summary>
        private static string Key(string gateId, int side) => gateId + (side > 0 ? "|front" : "|back");

        // -- Disk cache -----------------------------------------------------

        private string PathFor(string key)
        {
            // Keyed by the world too, so frozen views are never presented on
            // another world that happens to share gate ids.
            return Path.Combine(BepInEx.Paths.CachePath, "Solvalia", "FrozenViews", _worldKey, key.Replace(':', '_').Replace('|', '_') + ".bin");
        }

        /// <summary>
        /// Reports whether a world is loaded. On a change of world UID it destroys every snapshot
        /// and forgets pending loads, disk checks and visits, so nothing from the old world is
        /// shown or uploaded.
        /// </summary>
        private bool SameWorld()
        {
            string key = ZNet.instance == null ? string.Empty : ZNet.instance.GetWorldUID().ToString();
            // An unchanged key returns without touching the caches; an empty key means no world
            // and reports false.
            if (key == _worldKey) return key.Length > 0;
            // A leftover snapshot from the previous world would show the wrong
            // scenery.
            foreach (SolvaliaSnapshot snapshot in _snapshots.Values) snapshot.Destroy();
            _snapshots.Clear();
            // Dropping pending loads means a read still running for the old world is never
            // decoded.
            _loading.Clear();
            _checkedDisk.Clear();
            _nearSince.Clear();
            _takenThisVisit.Clear();
            _worldKey = key;
            return key.Length > 0;
        }

        /// <summary>
        /// Encoding and file writes happen on a thread-pool task, so the main thread does not wait
        /// for them; failures are only logged.
        /// </summary>
        private void Save(string key, byte[] pixels, float[] depths, float light)
        {
            // Example: key "a|front" becomes the file a_front.bin in the current world's folder.
            string path = PathFor(key);
            _ = Task.Run(() =>
            {
                try
                {
                    byte[] png = UnityEngine.ImageConversion.EncodeArrayToPNG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, SolvaliaSnapshot.Width, SolvaliaSnapshot.Height);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Written in full before it becomes the file, so a close
                    // mid-save cannot leave a half-written window that the
                    // next session would try to read.
                    string temp = path + ".tmp";
                    using (BinaryWriter writer = new BinaryWriter(File.Create(temp)))
                    {
                        // Field order is the file format; Decode reads the same fields in the same
                        // order, and the layout values let it reject files made with different
                        // snapshot settings.
                        writer.Write(FileMagic);
                        writer.Write(FileVersion);
                        writer.Write(SolvaliaSnapshot.Width);
                        writer.Write(SolvaliaSnapshot.Height);
                        writer.Write(SolvaliaSnapshot.GridWidth);
                        writer.Write(SolvaliaSnapshot.GridHeight);
                        writer.Write(SolvaliaSnapshot.EyeBack);
                        writer.Write(SolvaliaSnapshot.FieldOfView);
                        writer.Write(SolvaliaSnapshot.HdrScale);
                        writer.Write(light);
                        foreach (float depth in depths)
                            writer.Write(depth);
                        writer.Write(png.Length);
                        writer.Write(png);
                    }
                    // The finished temp file replaces any earlier file for the key.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(temp, path);
                }
                catch (System.Exception exception)
                {
                    // A capture that cannot be cached still serves this session.
                    SolvaliaPlugin.LogWarning("Could not save a Cyronor frozen view to " + path + ": " + exception.Message);
                }
            });
        }

        /// <summary>
        /// Returns the in-memory picture or null. The first miss for a key in this world starts a
        /// background read of its file, which FinishLoads turns into a snapshot on a later frame.
        /// </summary>
        private SolvaliaSnapshot? Get(string key)
        {
            if (_snapshots.TryGetValue(key, out SolvaliaSnapshot? snapshot)) return snapshot;
            if (_checkedDisk.Add(key))
            {
                string path = PathFor(key);
                _loading[key] = Task.Run(() =>
                {
                    // A missing file completes the task with null, which FinishLoads treats as
                    // nothing to load.
                    if (!File.Exists(path)) return (byte[]?)null;
                    return File.ReadAllBytes(path);
                });
            }
            return null;
        }

        /// <summary>
        /// Takes the first completed read it finds and removes it from the pending set. It decodes
        /// the result unless the read failed, found no file, or a capture has already stored that
        /// key.
        /// </summary>
        private void FinishLoads()
        {
            // At most one cached view is uploaded per frame.
            string? ready = null;
            foreach (KeyValuePair<string, Task<byte[]>> load in _loading)
            {
                if (load.Value.IsCompleted)
                {
                    ready = load.Key;
                    break;
                }
            }
            if (ready == null) return;
            Task<byte[]> task = _loading[ready];
            _loading.Remove(ready);
            // A faulted read is dropped without logging, and the key stays in _checkedDisk, so it
            // is not retried until the world changes.
            if (task.Status != TaskStatus.RanToCompletion || task.Result == null || _snapshots.ContainsKey(ready)) return;
            try
            {
                // Decode throws on a truncated file; that is logged as a warning, and the key is
                // not retried.
                SolvaliaSnapshot? snapshot = Decode(task.Result);
                if (snapshot != null) _snapshots[ready] = snapshot;
            }
            catch (System.Exception exception)
            {
                SolvaliaPlugin.LogWarning("Could not read the Cyronor frozen view " + ready + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds a snapshot from a cache file, returning null when the header differs from the
        /// current layout or the PNG fails to load; the texture is loaded non-readable, like a
        /// fresh capture.
        /// </summary>
        private static SolvaliaSnapshot? Decode(byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadInt32() != FileMagic
                    || reader.ReadInt32() != FileVersion
                    || reader.ReadInt32() != SolvaliaSnapshot.Width
                    || reader.ReadInt32() != SolvaliaSnapshot.Height
                    || reader.ReadInt32() != SolvaliaSnapshot.GridWidth
                    || reader.ReadInt32() != SolvaliaSnapshot.GridHeight
                    || !Mathf.Approximately(reader.ReadSingle(), SolvaliaSnapshot.EyeBack)
                    || !Mathf.Approximately(reader.ReadSingle(), SolvaliaSnapshot.FieldOfView)
                    || !Mathf.Approximately(reader.ReadSingle(), SolvaliaSnapshot.HdrScale))
                {
                    return null;
                }
                // The capture light comes from the file, so UpdateLight compares the present light
                // with the light at the original capture.
                float light = reader.ReadSingle();
                float[] depths = new float[SolvaliaSnapshot.GridWidth * SolvaliaSnapshot.GridHeight];
                for (int i = 0; i < depths.Length; i++) depths[i] = reader.ReadSingle();
                byte[] png = reader.ReadBytes(reader.ReadInt32());
                Texture2D texture = NewTexture();
                // LoadImage sizes the texture to the PNG it decodes; on failure the empty texture
                // is destroyed.
                if (!UnityEngine.ImageConversion.LoadImage(texture, png, markNonReadable: true))
                {
                    Object.Destroy(texture);
                    return null;
                }
                return new SolvaliaSnapshot
                {
                    Texture = texture,
                    Mesh = SolvaliaSnapshot.BuildMesh(depths),
                    CaptureLight = light
                };
            }
        }

        // --------------------------------------------------------------------
        // Compositing
        // --------------------------------------------------------------------

        private void OnPreCullCamera(Camera camera)
        {
            // Only the main camera is handled; portal cameras and any other camera return at once.
            if (CyronorRendering.IsPortalCamera(camera)) return;
            Camera main = Utils.GetMainCamera();
            if (camera != main || main == null) return;

            _composites.Clear();
            // When compositing cannot run, all fallbacks are restored and the buffer is removed,
            // so no window stays suppressed with nothing drawn over it.
            if (!Enabled || _manager == null || !SameWorld() || !HasStencil(main) || !EnsureResources())
            {
                ReleaseSuppression();
                Detach();
                return;
            }

            Attach(main);
            GeometryUtility.CalculateFrustumPlanes(main, _frustum);
            Vector3 viewer = main.transform.position;
            // Every view gets SetSuppressed each frame, so a view that leaves the frustum or loses
            // its picture has its fallback turned back on.
            foreach (CyronorView view in _manager.Views)
            {
                if (view == null) continue;
                SolvaliaSnapshot? picture = null;
                // A side with no frozen picture keeps its fallback, so a view
                // waiting on a capture never shows a hole in the world.
                if (view.isActiveAndEnabled && view.FillShown
                    && _manager.TryGetLinkedPair(view.SourceId, out _, out Portal? exit)
                    && GeometryUtility.TestPlanesAABB(_frustum, view.WorldBounds))
                {
                    // The sign of the viewer's local z picks the side: a viewer on or in front of
                    // the view's plane uses side 1.
                    int side = view.transform.InverseTransformPoint(viewer).z >= 0f ? 1 : -1;
                    // Looked up under the exit portal's id; a miss may start a disk read, and the
                    // window keeps its fallback this frame.
                    picture = Get(Key(exit!.Id, side));
                    if (picture != null)
                    {
                        UpdateLight(picture, ValheimPortalMath.ToUnity(exit.Pose.Position));
                        _composites.Add((view, picture, side));
                    }
                }
                SetSuppressed(view, picture != null);
            }
            // Painter's order: farthest first.
            _composites.Sort((left, right) =>
            {
                return (right.view.transform.position - viewer).sqrMagnitude.CompareTo((left.view.transform.position - viewer).sqrMagnitude);
            });
        }

        /// <summary>
        /// Re-records the command buffer for the attached main camera just before it renders, from
        /// the list built in pre-cull.
        /// </summary>
        private void OnPreRenderCamera(Camera camera)
        {
            if (camera != _attached || _buffer == null) return;
            CommandBuffer commands = _buffer;
            CyronorRayTracingInterop.KeepAfterRayTracingCopy(camera, CameraEvent.BeforeForwardAlpha, commands);
            // Cleared every frame, so with no composites the buffer stays attached but draws
            // nothing.
            commands.Clear();
            if (_composites.Count == 0 || _quad == null) return;

            Matrix4x4 viewMatrix = camera.worldToCameraMatrix;
            Matrix4x4 projection = camera.projectionMatrix;
            // Multiplying by HdrScale undoes the division made when readback packed the range into
            // the 8-bit table.
            float exposure = PortalManagerConfig.CompositeExposure.Value * SolvaliaSnapshot.HdrScale;
            bool depth = PortalManagerConfig.WritePortalDepth.Value && _depthMaterial != null;
            // A full-screen pass resets the stencil before the windows are
            // masked.
            commands.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
            // With identity matrices, the quad's corners at plus and minus 1 are the clip-space
            // corners, so it covers the whole screen.
            commands.DrawMesh(_quad!, Matrix4x4.identity, _clearMaterial!, 0, 0);
            // The camera's own matrices are restored for the window draws.
            commands.SetViewProjectionMatrices(viewMatrix, projection);

            while (_blocks.Count < _composites.Count) _blocks.Add(new MaterialPropertyBlock());
            while (_fogBlocks.Count < _composites.Count) _fogBlocks.Add(new MaterialPropertyBlock());
            for (int i = 0; i < _composites.Count; i++)
            {
                (CyronorView view, SolvaliaSnapshot picture, int side) = _composites[i];
                if (view == null || view.MaskMesh == null || view.SurfaceMesh == null) continue;
                MaterialPropertyBlock block = _blocks[i];
                block.Clear();
                block.SetTexture(MainTexId, picture.Texture);
                // Example: a LightRatio of 0.5 draws the picture at half the configured exposure.
                float brightness = exposure * picture.LightRatio;
                block.SetVector(ColorId, new Vector4(brightness, brightness, brightness, 1f));

                Matrix4x4 matrix = Matrix4x4.TRS(view.transform.position, view.transform.rotation,
                    side > 0 ? new Vector3(-1f, 1f, -1f) : Vector3.one);
                view.UpdateMaskMatrix(camera);
                // For each window, the mask sets the stencil to StencilBit where the window's mask
                // is visible, and the picture draws only where the stencil equals it. The unmask
                // then zeroes the stencil so the next window starts clear.
                commands.DrawMesh(view.MaskMesh, view.MaskMatrix, _maskMaterial!, 0, 0);
                commands.DrawMesh(picture.Mesh, matrix, _frozenMaterial!, 0, 0, block);
                commands.DrawMesh(view.MaskMesh, view.MaskMatrix, _unmaskMaterial!, 0, 0);
                if (_fogMaterial != null)
                    CyronorFogVeil.Draw(commands, view, camera.transform.position, _fogMaterial, _fogBlocks[i]);
                // Writes the window surface into depth after its picture, when depth writing is
                // enabled and the depth material exists.
                if (depth) commands.DrawMesh(view.SurfaceMesh, view.transform.localToWorldMatrix, _depthMaterial!, 0, 0);
            }
            CyronorRayTracingInterop.CaptureCompositedFrame(commands);
        }

        // A snapshot keeps the light it was captured in, so it is scaled by how
        // much the light at the exit has changed since.
        private static void UpdateLight(SolvaliaSnapshot snapshot, Vector3 exit)
        {
            // Recomputed at most every two seconds per snapshot.
            if (Time.time < snapshot.NextLightCheck) return;
            snapshot.NextLightCheck = Time.time + 2f;
            ValheimRemoteEnvironment.GetLighting(exit, out _, out Color fillLight, out Color directLight);
            // Example: a capture light of 0.8 and a current light of 0.4 give a ratio of 0.5; a
            // current light of 2.0 would give 2.5, clamped to 1.5.
            snapshot.LightRatio = Mathf.Clamp(Luminance(fillLight + directLight * 0.6f) / snapshot.CaptureLight, MinLightRatio, MaxLightRatio);
        }

        // -- Fallback coordination ------------------------------------------

        /// <summary>
        /// While a frozen view covers a window, the view's own fallback is
        /// suppressed.
        /// </summary>
        private void SetSuppressed(CyronorView view, bool suppressed)
        {
            // The list mirrors the views this component has suppressed, without duplicates.
            view.SetImpressionSuppressed(suppressed);
            if (suppressed && !_suppressed.Contains(view)) _suppressed.Add(view);
            else if (!suppressed) _suppressed.Remove(view);
        }

        /// <summary>
        /// Turns every tracked fallback back on, skipping views destroyed since they were
        /// suppressed.
        /// </summary>
        private void ReleaseSuppression()
        {
            foreach (CyronorView? view in _suppressed)
            {
                if (view != null) view.SetImpressionSuppressed(false);
            }
            _suppressed.Clear();
        }

        /// <summary>
        /// A null target means the camera draws to the screen, which is taken to have a stencil; an
        /// offscreen target must have a stencil-capable depth format.
        /// </summary>
        private static bool HasStencil(Camera camera)
        {
            RenderTexture? target = camera.targetTexture;
            return target == null || UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsStencilFormat(target.depthStencilFormat);
        }

        /// <summary>
        /// Moves the single command buffer to a new main camera, creating the buffer on first use.
        /// </summary>
        private void Attach(Camera observer)
        {
            if (_attached == observer) return;
            Detach();
            _buffer ??= new CommandBuffer { name = "Solvalia Frozen Views" };
            observer.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _buffer);
            _attached = observer;
        }

        private void Detach()
        {
            if (_attached != null && _buffer != null) _attached.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _buffer);
            _attached = null;
        }

        /// <summary>
        /// _frozenMaterial marks that the resources have been built. A missing UI/Default shader
        /// leaves it null, so the build is retried on later frames.
        /// </summary>
        private bool EnsureResources()
        {
            if (_frozenMaterial != null) return true;
            Shader? shader = Shader.Find("UI/Default");
            if (shader == null || !shader.isSupported)
            {
                LogUnavailable("the UI/Default shader is not available");
                return false;
            }
            const int Bit = StencilBit;
            _clearMaterial = CyronorRenderManager.CreateStencilMaterial(
                shader, "CyronorFrozenClear", CompareFunction.Always, 0, StencilOp.Zero, 0, CompareFunction.Always);
            _maskMaterial = CyronorRenderManager.CreateStencilMaterial(
                shader, "CyronorFrozenMask", CompareFunction.Always, Bit, StencilOp.Replace, 0, CompareFunction.LessEqual);
            _unmaskMaterial = CyronorRenderManager.CreateStencilMaterial(
                shader, "CyronorFrozenUnmask", CompareFunction.Always, 0, StencilOp.Zero, 0, CompareFunction.LessEqual);
            _frozenMaterial = CyronorRenderManager.CreateStencilMaterial(
                shader, "CyronorFrozenView", CompareFunction.Equal, Bit, StencilOp.Keep, 15, CompareFunction.Always);
            _fogMaterial = CyronorFogVeil.CreateMaterial(shader, "CyronorFrozenFogVeil");

            // Writes the glass into the depth buffer without touching colour.
            Shader? colored = Shader.Find("Hidden/Internal-Colored");
            // Without this shader, _depthMaterial stays null and depth writing is skipped while
            // compositing still works.
            if (colored != null && colored.isSupported)
            {
                _depthMaterial = new Material(colored)
                {
                    name = "CyronorFrozenDepth",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Zero and One blending keeps the destination colour unchanged while depth is
                // still written.
                _depthMaterial.SetInt("_SrcBlend", (int)BlendMode.Zero);
                _depthMaterial.SetInt("_DstBlend", (int)BlendMode.One);
                _depthMaterial.SetInt("_ZWrite", 1);
                _depthMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                _depthMaterial.SetInt("_Cull", (int)CullMode.Off);
            }

            // Four corners spanning -1 to 1 in x and y, joined by two triangles.
            _quad = new Mesh { name = "CyronorFrozenClearQuad", hideFlags = HideFlags.HideAndDontSave };
            _quad.vertices = new Vector3[]
            {
                new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f)
            };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _quad.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            return true;
        }

        /// <summary>
        /// Only the first reason is logged; later failures of any kind stay silent for the
        /// component's lifetime.
        /// </summary>
        private void LogUnavailable(string reason)
        {
            if (_unavailableLogged) return;
            _unavailableLogged = true;
            SolvaliaPlugin.LogWarning("Cyronor frozen views are unavailable: " + reason + ".");
        }

        /// <summary>
        /// Frees the GPU resources this component created; Object.Destroy removes them at the end
        /// of the frame.
        /// </summary>
        private void OnDestroy()
        {
            Detach();
            _buffer?.Release();
            foreach (SolvaliaSnapshot snapshot in _snapshots.Values) snapshot.Destroy();
            _snapshots.Clear();
            foreach (Material? material in new[] { _clearMaterial, _maskMaterial, _unmaskMaterial, _frozenMaterial, _depthMaterial, _fogMaterial })
            {
                if (material != null) Object.Destroy(material);
            }
            if (_quad != null) Object.Destroy(_quad);
            if (_readback != null) Object.Destroy(_readback);
        }
    }
}
