/*
 * Detects a traveller passing through a portal between two positions and maps its state to the far
 * side. TryFindCrossing tests the movement segment against a traversable portal and records the
 * hit and the raw displacement. StateAtCrossing interpolates the previous and current states at
 * the hit fraction. ApplyCrossing then transforms that state through the portal, nudges it past
 * the exit plane along the mapped travel direction and advances it by the remaining time. The
 * registry keeps travellers keyed by id with ordinal comparison.
 */
using System;
using Solvalia.Core;
using Solvalia.Mathematics;

namespace Solvalia.Physics
{
    public readonly struct PortalCrossing
    {
        public PortalCrossing(Portal portal, PortalHit hit, Vector3 travelDirection)
        {
            Portal = portal;
            Hit = hit;
            TravelDirection = travelDirection;
        }

        public Portal Portal { get; }
        public PortalHit Hit { get; }
        public Vector3 TravelDirection { get; }
        public float Fraction => Hit.Fraction;
        public int SourceSide => Hit.SourceSide;
    }

    public static class PortalCrossingSolver
    {
        public static bool TryFindCrossing(Portal portal, Vector3 previousPosition, Vector3 currentPosition, out PortalCrossing crossing)
        {
            if (portal.IsTraversable && portal.SegmentIntersects(previousPosition, currentPosition, out PortalHit hit))
            {
                // The travel direction is the unnormalized displacement; ApplyCrossing normalizes
                // it only after transforming it.
                crossing = new PortalCrossing(portal, hit, currentPosition - previousPosition);
                return true;
            }
            crossing = default;
            return false;
        }

        public static PortalTravellerState ApplyCrossing(PortalTravellerState stateAtCrossing, PortalCrossing crossing,
            PortalTransform transform, float remainingSeconds, float planeEpsilon)
        {
            if (remainingSeconds < 0f) throw new ArgumentOutOfRangeException(nameof(remainingSeconds));
            if (planeEpsilon < 0f) throw new ArgumentOutOfRangeException(nameof(planeEpsilon));
            PortalTravellerState mapped = transform.TransformState(stateAtCrossing);
            Vector3 exitDirection = transform.TransformDirection(crossing.TravelDirection);

            // A displacement shorter than about 3.2e-4 cannot be normalized reliably, so the plane
            // nudge is skipped and only the velocity step applies.
            if (exitDirection.LengthSquared() > 1e-7f)
            {
                exitDirection = Vector3.Normalize(exitDirection);
                mapped.Position += exitDirection * planeEpsilon;
            }

            // With zero remaining seconds the position stays at the nudged exit point.
            mapped.Position += mapped.Velocity * remainingSeconds;
            return mapped;
        }

        public static PortalTravellerState StateAtCrossing(PortalTravellerState previous, PortalTravellerState current,
            PortalCrossing crossing)
        {
            // The fraction is clamped to [0, 1]. Example: a fraction of .25 between positions 0
            // and 4 gives 1; rotation is slerped and velocities are lerped at the same t.
            float t = Math.Max(0f, Math.Min(1f, crossing.Fraction));
            return new PortalTravellerState(Vector3.Lerp(previous.Position, current.Position, t),
                Quaternion.Slerp(previous.Rotation, current.Rotation, t),
                Vector3.Lerp(previous.Velocity, current.Velocity, t),
                Vector3.Lerp(previous.AngularVelocity, current.AngularVelocity, t));
        }
    }

    public sealed class PortalTravellerRegistry
    {
        private readonly System.Collections.Generic.Dictionary<string, IPortalTraveller> _travellers = new System.Collections.Generic.Dictionary<string, IPortalTraveller>(System.StringComparer.Ordinal);
        public bool Register(IPortalTraveller traveller)
        {
            // A duplicate id returns false and keeps the first registration.
            if (_travellers.ContainsKey(traveller.TravellerId)) return false;
            _travellers.Add(traveller.TravellerId, traveller);
            return true;
        }
        public bool Unregister(string travellerId) => _travellers.Remove(travellerId);
        public bool TryGet(string travellerId, out IPortalTraveller traveller) => _travellers.TryGetValue(travellerId, out traveller);
    }
}
