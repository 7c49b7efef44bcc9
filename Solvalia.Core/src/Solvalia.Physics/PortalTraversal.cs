/*
 * Keeps a traveller from bouncing straight back through the portal it just exited, and pushes
 * mapped points clear of an exit plane. Arm records the destination portal and which side of its
 * local Z plane the reference point is on. Refresh clears the guard when the portal no longer
 * matches or the point is at least the clearance out on that side. ShouldDefer reports a crossing
 * of the guarded portal from its exit side while the point is still within the clearance of the
 * plane. ExitCorrection returns the push along the destination normal that puts a point epsilon
 * onto the wanted side.
 */
using System;
using Solvalia.Core;
using Solvalia.Mathematics;

namespace Solvalia.Physics
{
    public struct PortalTraversalGuard
    {
        public string PortalId { get; private set; }
        public int ExitSide { get; private set; }
        public bool IsActive => PortalId != null;

        public void Arm(Portal destination, Vector3 referencePoint)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            float side = destination.Pose.ToLocalPoint(referencePoint).Z;
            PortalId = destination.Id;
            // A point exactly on the plane counts as the positive side.
            ExitSide = side >= 0f ? 1 : -1;
        }

        public void Refresh(Portal guardedPortal, Vector3 referencePoint, float clearance)
        {
            if (PortalId == null) return;
            if (guardedPortal == null || !string.Equals(guardedPortal.Id, PortalId, StringComparison.Ordinal))
            {
                Clear(); return;
            }
            // The exit side may be -1, so multiplying makes the test a distance on the exit side.
            if (guardedPortal.Pose.ToLocalPoint(referencePoint).Z * ExitSide >= clearance)
                Clear();
        }

        public bool ShouldDefer(PortalCrossing crossing, Vector3 currentPoint, float clearance)
        {
            if (PortalId == null || crossing.Portal == null) return false;
            if (!string.Equals(crossing.Portal.Id, PortalId, StringComparison.Ordinal)) return false;
            if (crossing.SourceSide != ExitSide) return false;
            return Math.Abs(crossing.Portal.Pose.ToLocalPoint(currentPoint).Z) < clearance;
        }

        public void Clear()
        {
            PortalId = null;
            ExitSide = 0;
        }
    }

    public static class PortalTraversal
    {
        public static int ExitSide(PortalCrossing crossing) => crossing.SourceSide < 0 ? -1 : 1;

        public static Vector3 ExitCorrection(Portal destination, Vector3 mappedReferencePoint,
            int exitSide, float epsilon)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            float desiredSign = exitSide >= 0 ? 1f : -1f;
            float signedDistance = destination.Pose.ToLocalPoint(mappedReferencePoint).Z * desiredSign;
            if (signedDistance >= epsilon) return Vector3.Zero;
            // Example: exitSide 1, epsilon .05 and a local Z of .01 give a push of .04 along the
            // destination's world +Z.
            return destination.Pose.ToWorldDirection(Vector3.UnitZ) * (desiredSign * (epsilon - signedDistance));
        }
    }
}
