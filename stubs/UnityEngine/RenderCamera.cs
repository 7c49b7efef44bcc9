// Stand-in for Unity's UnityEngine.Camera (the engine is not available here): computes its view, projection and culling matrices like Unity (OpenGL convention, camera looks down -z in view space); Render raises the render callbacks and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public sealed partial class Camera : Behaviour
    {
        /// <summary>
        /// When no targetTexture is set, pixelWidth and pixelHeight fall back to this fixed 1920 by
        /// 1080, whereas Unity reports the real screen size scaled by the camera's viewport rect.
        /// </summary>
        public const int ScreenWidth = 1920, ScreenHeight = 1080;
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        Matrix4x4? _projection, _worldToCamera, _culling;
        float? _aspect;
        /// <summary>
        /// Command buffers are only stored per event here, and Render never executes them, unlike
        /// Unity, which runs each buffer at its camera event while rendering.
        /// </summary>
        readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public static Camera current { get; private set; }
        public static Camera main
        {
            get
            {
                Camera best = null;
                foreach (var camera in Object.FindObjectsOfType<Camera>())
                    if (camera.isActiveAndEnabled && camera.gameObject.CompareTag("MainCamera") && (best == null || camera.depth < best.depth)) best = camera;
                return best;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : ScreenWidth;
        public int pixelHeight => targetTexture != null ? targetTexture.height : ScreenHeight;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float depth { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }
        public void ResetProjectionMatrix() => _projection = null;

        public Matrix4x4 worldToCameraMatrix
        {
            get => _worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => _worldToCamera = value;
        }
        public void ResetWorldToCameraMatrix() => _worldToCamera = null;

        public Matrix4x4 cullingMatrix
        {
            get => _culling ?? projectionMatrix * worldToCameraMatrix;
            set => _culling = value;
        }
        public void ResetCullingMatrix() => _culling = null;

        // The projection with its near plane replaced by the given view-space plane (Lengyel's oblique clipping, as Unity does).
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 p = projectionMatrix;
            Vector4 q = p.inverse * new Vector4(Mathf.Sign(clipPlane.x), Mathf.Sign(clipPlane.y), 1f, 1f);
            float dot = clipPlane.x * q.x + clipPlane.y * q.y + clipPlane.z * q.z + clipPlane.w * q.w;
            float s = 2f / dot;
            p.m20 = clipPlane.x * s - p.m30;
            p.m21 = clipPlane.y * s - p.m31;
            p.m22 = clipPlane.z * s - p.m32;
            p.m23 = clipPlane.w * s - p.m33;
            return p;
        }

        public void CopyFrom(Camera other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            _aspect = other._aspect;
            _projection = other._projection;
            _worldToCamera = other._worldToCamera;
            _culling = other._culling;
            targetTexture = other.targetTexture;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            depth = other.depth;
            depthTextureMode = other.depthTextureMode;
            renderingPath = other.renderingPath;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => b == buffer);
        }

        public void RemoveAllCommandBuffers() => _buffers.Clear();
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        // Culls and draws nothing; raises the callbacks with Camera.current set to this camera.
        public void Render()
        {
            Camera previous = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                onPreRender?.Invoke(this);
                onPostRender?.Invoke(this);
            }
            finally { current = previous; }
        }

        // Stand-in only: what the engine does once a frame, rendering each enabled camera on an active object in depth order.
        public static void RenderAllCameras()
        {
            var cameras = Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList();
            foreach (var camera in cameras)
                if (camera != null && camera.isActiveAndEnabled) camera.Render();
        }
    }

    public static partial class EngineLoop
    {
        // Clears the render statics on EngineLoop.Reset, so the next host starts from a new scene.
        static partial void ResetRenderState()
        {
            Camera.onPreCull = null;
            Camera.onPreRender = null;
            Camera.onPostRender = null;
            Shader.ResetGlobals();
            RenderTexture.ResetTemporaries();
            RenderSettings.ResetSettings();
            QualitySettings.activeColorSpace = ColorSpace.Linear;
        }
    }
}
