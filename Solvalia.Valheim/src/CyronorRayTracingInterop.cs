using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Helpers that let the Cyronor's rendering cooperate with a ray-tracing
    /// portal effect: frame capture, command-buffer ordering and no-light proxies.
    /// </summary>
    internal static class CyronorRayTracingInterop
    {
        /// <summary>
        /// Must match the ray-tracing copy buffer's name exactly, or the reordering below never
        /// happens.
        /// </summary>
        private const string RayTracingCopyBuffer = "VRT copy pre-transparent frame";
        private static readonly int PortalFrameId = Shader.PropertyToID("_VrtPortalFrame");

        /// <summary>
        /// Blits the camera target into the global portal frame render texture,
        /// if that texture exists and has been created.
        /// </summary>
        internal static void CaptureCompositedFrame(CommandBuffer buffer)
        {
            // Records nothing when no portal frame is bound globally or it is not created yet.
            if (Shader.GetGlobalTexture(PortalFrameId) is not RenderTexture frame || !frame.IsCreated())
            {
                return;
            }
            buffer.Blit(BuiltinRenderTextureType.CameraTarget, frame);
            // Later commands in the buffer draw to the camera again instead of into the portal
            // frame.
            buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }

        // If the ray-tracing copy buffer sits after our own buffer on this
        // camera event, our buffer is removed and re-added so it runs after
        // the copy.
        internal static void KeepAfterRayTracingCopy(Camera camera, CameraEvent stage, CommandBuffer own)
        {
            CommandBuffer[] buffers = camera.GetCommandBuffers(stage);
            int ownIndex = Array.IndexOf(buffers, own);
            // Does nothing when our buffer is not attached at this stage.
            if (ownIndex < 0)
            {
                return;
            }
            // A copy buffer that already runs before ours needs no change.
            for (int i = ownIndex + 1; i < buffers.Length; i++)
            {
                if (buffers[i].name != RayTracingCopyBuffer)
                {
                    continue;
                }
                camera.RemoveCommandBuffer(stage, own);
                // AddCommandBuffer appends at the end, so ours now runs after the copy and after
                // every other buffer at this stage.
                camera.AddCommandBuffer(stage, own);
                return;
            }
        }

        internal static void MarkNoLightProxy(Renderer? renderer)
        {
            // Tag the renderer's object once with the no-light proxy marker.
            if (renderer != null && renderer.GetComponent<VrtNoLightProxy>() == null)
            {
                renderer.gameObject.AddComponent<VrtNoLightProxy>();
            }
        }
    }
}
