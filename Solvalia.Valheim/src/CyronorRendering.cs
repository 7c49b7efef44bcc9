using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    ///     A per-portal render camera, tagged with its recursion depth and the portals it looks between.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CyronorRenderCamera : MonoBehaviour
    {
        public int RecursionDepth;
        public bool IsSkyCamera;
        public string SourcePortalId = string.Empty;
        public string DestinationPortalId = string.Empty;
    }

    /// <summary>
    ///     Marker component on the portal opening surface, with its mesh and owning portal id.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CyronorRenderSurface : MonoBehaviour
    {
        public Mesh OpeningMesh;
        public string PortalId = string.Empty;
    }

    /// <summary>
    ///     Portal render hooks for other mods. Every End pairs with its Begin.
    /// </summary>
    public static class CyronorRendering
    {
        private static readonly HashSet<Camera> Cameras = new HashSet<Camera>();

        /// <summary>Name prefix of the portal's render cameras.</summary>
        public const string CameraNamePrefix = "CyronorCamera";

        /// <summary>True for a registered portal render camera.</summary>
        public static bool IsPortalCamera(Camera camera)
        {
            return camera != null && Cameras.Contains(camera);
        }

        /// <summary>True between Begin and End of a portal camera render.</summary>
        public static bool IsRenderingPortal { get; private set; }

        public static Camera CurrentPortalCamera { get; private set; }

        public static bool IsPortalSurface(GameObject gameObject)
        {
            // Also matches children of the surface object, not only the object carrying the
            // component.
            return gameObject != null && gameObject.GetComponentInParent<CyronorRenderSurface>() != null;
        }

        /// <summary>Fires before the portal camera renders; receives the camera.</summary>
        public static event Action<Camera> BeforePortalCameraRender;

        /// <summary>Fires once the portal camera has finished; receives the camera.</summary>
        public static event Action<Camera> AfterPortalCameraRender;

        internal static void RegisterCamera(Camera camera)
        {
            // Adding twice is a no-op, so one Unregister always removes the camera.
            Cameras.Add(camera);
        }

        internal static void UnregisterCamera(Camera camera)
        {
            Cameras.Remove(camera);
        }

        internal static void Begin(Camera camera)
        {
            // State is set before any handler runs, so handlers see IsRenderingPortal true and
            // CurrentPortalCamera equal to their argument.
            IsRenderingPortal = true;
            CurrentPortalCamera = camera;
            // Copying the delegate to a local means a handler unsubscribing during the loop cannot
            // change the list being raised.
            Action<Camera> raise = BeforePortalCameraRender;
            if (raise == null)
            {
                return;
            }

            // Each handler runs on its own so one throwing handler neither stops the others nor
            // lets the exception escape into the render.
            foreach (Action<Camera> handler in raise.GetInvocationList())
            {
                try
                {
                    handler(camera);
                }
                catch (Exception ex)
                {
                    SolvaliaPlugin.LogWarning("BeforePortalCameraRender handler failed: " + ex.Message);
                }
            }
        }

        internal static void End(Camera camera)
        {
            // The finally clears the state even if the logging call throws.
            try
            {
                Action<Camera> raise = AfterPortalCameraRender;
                if (raise != null)
                {
                    foreach (Action<Camera> handler in raise.GetInvocationList())
                    {
                        try
                        {
                            handler(camera);
                        }
                        catch (Exception ex)
                        {
                            SolvaliaPlugin.LogWarning("AfterPortalCameraRender handler failed: " + ex.Message);
                        }
                    }
                }
            }
            finally
            {
                // Cleared unconditionally and without a depth count, so a nested Begin is not
                // restored by its End.
                IsRenderingPortal = false;
                CurrentPortalCamera = null;
            }
        }
    }
}
