/*
 * Casts a ray that can continue through linked portal pairs. Each pass finds the nearest
 * traversable portal and the nearest world surface within the remaining distance. A surface at or
 * before the portal ends the cast. Otherwise the ray is re-emitted from the transformed hit point
 * in the transformed direction, just past the exit plane, and the leg is added to the path. The
 * result records why the cast stopped, the portal path and the surface hit, with its distance
 * summed across all legs.
 */
using System;
using System.Collections.Generic;
using Solvalia.Core;
using Solvalia.Mathematics;

namespace Solvalia.Physics
{
    public readonly struct PortalRayHit
    {
        public PortalRayHit(Vector3 point, Vector3 normal, float distance, string colliderId = "")
        {
            Point = point;
            Normal = normal;
            Distance = distance;
            ColliderId = colliderId ?? string.Empty;
        }

        public Vector3 Point { get; }
        public Vector3 Normal { get; }
        public float Distance { get; }
        public string ColliderId { get; }
    }

    public sealed class PortalRaycastResult
    {
        public bool Hit { get; internal set; }
        public PortalRayHit SurfaceHit { get; internal set; }
        /// <summary>
        /// Cast replaces this default with a path sized to max(1, maxPortalTraversals).
        /// </summary>
        public PortalPath Path { get; internal set; } = new PortalPath(8);
        public PortalRaycastTermination Termination { get; internal set; }
    }

    public static class PortalRaycast
    {
        public static PortalRaycastResult Cast(IPortalRaycastWorld world, PortalRay ray, float maxDistance,
            int maxPortalTraversals = 8, float planeEpsilon = .02f)
        {
            if (maxDistance < 0f) throw new ArgumentOutOfRangeException(nameof(maxDistance));
            if (maxPortalTraversals < 0) throw new ArgumentOutOfRangeException(nameof(maxPortalTraversals));

            PortalRaycastResult result = new PortalRaycastResult
            {
                Path = new PortalPath(Math.Max(1, maxPortalTraversals))
            };
            PortalRay currentRay = ray;
            float remaining = maxDistance;
            float accumulated = 0f;

            // The loop runs maxPortalTraversals + 1 passes so the leg after the last allowed
            // traversal can still hit a surface; a portal met on that final pass ends with
            // MaximumPortalTraversals.
            for (int pass = 0; pass <= maxPortalTraversals; pass++)
            {
                float portalDistance = FindNearestPortalDistance(world.Portals, currentRay, remaining, out Portal nearestPortal,
                    out PortalHit portalHit);
                bool surfaceHit = world.TryRaycast(currentRay, remaining, out PortalRayHit surface);

                // Ties go to the surface, so geometry lying on a portal plane blocks the portal.
                if (surfaceHit && (nearestPortal == null || surface.Distance <= portalDistance))
                {
                    result.Hit = true;
                    result.SurfaceHit = new PortalRayHit(surface.Point, surface.Normal,
                        accumulated + surface.Distance, surface.ColliderId);
                    result.Termination = PortalRaycastTermination.Hit;
                    // Only the final leg's distance is added here, because earlier legs were added
                    // when each portal was appended.
                    result.Path.AddLogicalDistance(surface.Distance);
                    return result;
                }

                if (nearestPortal == null)
                {
                    result.Termination = PortalRaycastTermination.NoHit;
                    return result;
                }

                // A portal without a pair stops the cast rather than letting it continue through
                // nothing.
                if (!nearestPortal.IsTraversable || nearestPortal.Pair == null)
                {
                    result.Termination = PortalRaycastTermination.InvalidPortal;
                    return result;
                }

                if (pass == maxPortalTraversals)
                {
                    result.Termination = PortalRaycastTermination.MaximumPortalTraversals;
                    return result;
                }

                // The hit fraction is along a segment of length remaining, so with remaining 100
                // and fraction .3 this leg is 30.
                float traversed = portalHit.Fraction * remaining;
                if (!result.Path.TryAppend(nearestPortal, nearestPortal.Pair, traversed))
                {
                    result.Termination = PortalRaycastTermination.InvalidPortal;
                    return result;
                }

                PortalTransform transform = nearestPortal.GetTransformToPair();
                Vector3 exitPoint = transform.TransformPoint(portalHit.Point);
                Vector3 exitDirection = Vector3.Normalize(transform.TransformDirection(currentRay.Direction));
                currentRay = new PortalRay(exitPoint + exitDirection * planeEpsilon, exitDirection);
                remaining -= traversed;
                // The epsilon offset is charged to both totals. Example: maxDistance 100, portal
                // at 30 and epsilon .02 leave 69.98 remaining; a surface 10 beyond the exit then
                // reports 40.02.
                remaining -= planeEpsilon;
                accumulated += traversed + planeEpsilon;

                if (remaining <= 0f)
                {
                    result.Termination = PortalRaycastTermination.NoHit;
                    return result;
                }
            }

            result.Termination = PortalRaycastTermination.MaximumPortalTraversals;
            return result;
        }

        private static float FindNearestPortalDistance(IEnumerable<Portal> portals, PortalRay ray, float maxDistance,
            out Portal nearestPortal, out PortalHit nearestHit)
        {
            nearestPortal = null;
            nearestHit = default;
            float nearest = float.PositiveInfinity;
            // Portals are tested against the segment from the origin to the point at maxDistance,
            // so the fraction scales by maxDistance. Infinity is returned when no portal is hit.
            Vector3 end = ray.GetPoint(maxDistance);

            foreach (Portal portal in portals)
            {
                if (!portal.IsTraversable || !portal.SegmentIntersects(ray.Origin, end, out PortalHit hit))
                    continue;

                float distance = hit.Fraction * maxDistance;
                if (distance < nearest)
                {
                    nearest = distance;
                    nearestPortal = portal;
                    nearestHit = hit;
                }
            }

            return nearest;
        }
    }
}
