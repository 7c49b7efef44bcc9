/*
 * Computes how far a sound still reaches after passing through a portal to its pair. The portal
 * overload derives the distances from the portal poses and defers to the scalar overload. That
 * overload subtracts the distance to the entrance, applies the multiplier and the loss over the
 * link length, caps the result at MaxRange and drops anything below MinimumRange. Hears then tests
 * a listener's distance from the exit against that result.
 */
using System;
using Solvalia.Core;
using Solvalia.Mathematics;

namespace Solvalia.Physics
{
    public readonly struct PortalHearingSettings
    {
        public PortalHearingSettings(float multiplier, float maxRange, float metresLostPer100,
            float minimumRange = .5f, bool followsDirection = true)
        { Multiplier = multiplier; MaxRange = maxRange; MetresLostPer100 = metresLostPer100; MinimumRange = minimumRange; FollowsDirection = followsDirection; }
        public float Multiplier { get; }
        public float MaxRange { get; }
        public float MetresLostPer100 { get; }
        public float MinimumRange { get; }
        public bool FollowsDirection { get; }
    }
    public static class PortalAcoustics
    {
        public static float RangeThrough(Portal entrance, Vector3 origin, float range, in PortalHearingSettings settings)
        {
            // A missing pair or a non-positive range yields zero, and so does a one-way link when
            // the settings follow direction.
            Portal exit = entrance.Pair; if (exit == null || range <= 0f || (settings.FollowsDirection && !entrance.AllowsTraversalToPair)) return 0f;
            float linkLength = (exit.Pose.Position - entrance.Pose.Position).Length();
            return RangeThrough(range, (origin - entrance.Pose.Position).Length(), linkLength, settings);
        }
        public static float RangeThrough(float range, float toEntrance, float linkLength, in PortalHearingSettings settings)
        {
            float value = range - toEntrance; if (value <= 0f) return 0f;
            // Example: range 30 and entrance 10 away leaves 20; with multiplier 1 and 2 metres
            // lost per 100 over a 200 m link this gives 20 - 4 = 16.
            value *= Math.Max(0f, settings.Multiplier); value -= Math.Max(0f, settings.MetresLostPer100) * linkLength / 100f;
            value = Math.Min(value, settings.MaxRange);
            return value >= settings.MinimumRange ? value : 0f;
        }
        /// <summary>
        /// The listener must be within both hearRange and MaxRange, and strictly nearer than the
        /// range left after the portal.
        /// </summary>
        public static bool Hears(float toExit, float hearRange, float rangeThrough, in PortalHearingSettings settings)
            => rangeThrough > 0f && toExit <= Math.Min(hearRange, settings.MaxRange) && toExit < rangeThrough;
    }
}
