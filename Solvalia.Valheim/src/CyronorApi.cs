using System;
using Solvalia.Core;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    ///     One completed traversal through a linked portal pair.
    /// </summary>
    public readonly struct CyronorTraversal
    {
        /// <summary>
        /// Internal, so only this assembly creates traversals.
        /// </summary>
        internal CyronorTraversal(GameObject traveller, string sourcePortalId, string destinationPortalId,
            Matrix4x4 pointMap, Quaternion rotation, int exitSide)
        {
            Traveller = traveller;
            SourcePortalId = sourcePortalId;
            DestinationPortalId = destinationPortalId;
            PointMap = pointMap;
            Rotation = rotation;
            ExitSide = exitSide;
        }

        /// <summary>The object that went through.</summary>
        public GameObject Traveller { get; }

        /// <summary>Cyronor instance left by this traversal.</summary>
        public string SourcePortalId { get; }

        /// <summary>Linked instance entered by the traversal.</summary>
        public string DestinationPortalId { get; }

        /// <summary>Maps source-side points to the destination side.</summary>
        public Matrix4x4 PointMap { get; }

        /// <summary>Source-to-destination rotation.</summary>
        public Quaternion Rotation { get; }

        /// <summary>The side of the gate the traveller exited through.</summary>
        public int ExitSide { get; }

        public Vector3 TransformPoint(Vector3 point)
        {
            // Uses only the affine part of the matrix.
            return PointMap.MultiplyPoint3x4(point);
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            // Rotates only; directions get no translation.
            return Rotation * direction;
        }

        public Quaternion TransformRotation(Quaternion rotation)
        {
            return Rotation * rotation;
        }
    }

    /// <summary>
    ///     Public API for other mods to query portals, cast through them, and be notified when
    ///     something goes through.
    /// </summary>
    public static class CyronorApi
    {
        /// <summary>True when gameObject is part of a Cyronor portal.</summary>
        public static bool IsCyronor(GameObject gameObject)
        {
            // Also true for child objects of a gate.
            return gameObject != null && gameObject.GetComponentInParent<Cyronor>() != null;
        }

        /// <summary>
        ///     Registers an object as a portal traveller.
        /// </summary>
        public static void RegisterTraveller(GameObject gameObject)
        {
            if (gameObject == null)
            {
                throw new ArgumentNullException(nameof(gameObject));
            }

            // A null object is rejected before anything is attached.
            CyronorTraveller.Attach(gameObject, false).Registered = true;
        }

        /// <summary>
        ///     A physics cast that may pass through portals; also returns the hit point and normal
        ///     mapped to world space.
        /// </summary>
        public static bool Raycast(
            Vector3 origin,
            Vector3 direction,
            float maxDistance,
            int layerMask,
            out RaycastHit hit,
            out Vector3 worldPoint,
            out Vector3 worldNormal,
            float radius = 0f,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            bool hitSomething = PortalPhysicsQuery.Cast(
                origin,
                direction,
                radius,
                out hit,
                maxDistance,
                layerMask,
                triggers,
                false,
                out PortalReachMap map,
                true);
            // On a miss both outputs are zero, and hit should not be used.
            worldPoint = hitSomething ? map.WorldPoint(hit.point) : Vector3.zero;
            worldNormal = hitSomething ? map.WorldDirection(hit.normal) : Vector3.zero;
            return hitSomething;
        }

        /// <summary>
        ///     Fired after each traversal. A failing handler is logged and does not stop the others.
        /// </summary>
        public static event Action<CyronorTraversal> Traversed;

        internal static void RaiseTraversed(in CyronorTraversal traversal)
        {
            // Copied to a local so subscribers added or removed during the raise do not change
            // this pass.
            Action<CyronorTraversal> raise = Traversed;
            if (raise == null)
            {
                return;
            }

            // Each handler is called separately, so one exception neither skips the rest nor
            // reaches the caller. Only its message is logged.
            foreach (Action<CyronorTraversal> handler in raise.GetInvocationList())
            {
                try
                {
                    handler(traversal);
                }
                catch (Exception ex)
                {
                    SolvaliaPlugin.LogWarning("Traversed handler failed: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// A component on a traveller that may veto a crossing, move its own body, or hear of it afterwards.
    /// </summary>
    public interface ICyronorTravellerHandler
    {
        bool CanTraverse(CyronorTraversal traversal);
        bool HandlesOwnTransform { get; }
        void OnTraversed(CyronorTraversal traversal);
    }
}
